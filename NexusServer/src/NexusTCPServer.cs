/*
 * Accepts TCP clients in a background loop, raises MessageReceived with each chunk of text a
 * client sends, and writes broadcast messages to the clients connected at that moment. The accept
 * loop, the per-client readers and BroadcastMessage all share the client list, so every access
 * takes its lock. Start must be called before any client can connect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

public class NexusTCPServer
{
	private TcpListener listener;
	private List<TcpClient> connectedClients = new List<TcpClient>();
	public event EventHandler<string>? MessageReceived;

	public NexusTCPServer(IPAddress ipAddress, int port)
	{
		listener = new TcpListener(ipAddress, port);
	}

	public void BroadcastMessage(string message)
	{
		Console.WriteLine("Sent: {0}", message);
		Console.WriteLine();
		TcpClient[] clients;
		// Copying under the lock lets slow writes run without holding it, and a failed client
		// doesn't stop the rest.
		lock (connectedClients) clients = connectedClients.ToArray();
		foreach (var client in clients)
		{
			try
			{
				byte[] messageBytes = Encoding.ASCII.GetBytes(message);
				client.GetStream().Write(messageBytes, 0, messageBytes.Length);
			}
			catch (Exception ex)
			{
				// Handle exceptions during broadcasting to individual clients
				Console.WriteLine($"Error broadcasting to {client.Client.RemoteEndPoint}: {ex}");
			}
		}
	}

	public void Start()
	{
		listener.Start();
		AcceptClientsAsync();
	}

	private async Task AcceptClientsAsync()
	{
		try
		{
			while (true)
			{
				var client = await listener.AcceptTcpClientAsync();
				Console.WriteLine($"Client connected: {client.Client.RemoteEndPoint}");
				lock (connectedClients) connectedClients.Add(client);
				HandleClientAsync(client);
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Error: {ex}");
		}
	}

	private async Task HandleClientAsync(TcpClient client)
	{
		try
		{
			NetworkStream stream = client.GetStream();
			byte[] buffer = new byte[1024];
			int bytesRead;

			// TCP keeps no message boundaries, so one event may hold part of a message or several;
			// zero bytes means the client closed.
			while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
			{
				string receivedData = Encoding.ASCII.GetString(buffer, 0, bytesRead);
				MessageReceived?.Invoke(this, receivedData);
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Error handling client: {ex}");
		}
		finally
		{
			lock (connectedClients) connectedClients.Remove(client);
			client.Close();
			Console.WriteLine($"Client disconnected: {client.Client?.RemoteEndPoint}");
		}
	}
}
