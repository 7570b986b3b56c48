/*
 * Exercises the socket-based communicators against real loopback sockets, with plain TcpListener,
 * TcpClient and UdpClient objects acting as the far end. Next turns an event into a task that
 * completes with the first value raised, or fails after Timeout, so each test subscribes before it
 * triggers what it waits for. FreePort finds a port that both TCP and UDP can bind.
 * SerialCommunicatorTests and DataFlowTests reuse Next through a static import. Connectors, the
 * composite and filtered wrappers, and the relay and routing services are driven over the same
 * loopback links.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Communicators;
using SoldeNia.Core.Desktop.Services;
using SymeBex;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Services;

namespace DravaFen.Tests.Communicators
{
    // TCP, UDP and the communicators built on them, all on the loopback interface.
    public class NetworkCommunicatorTests
    {
        /// <summary>
        /// Bounds every awaited event and read, so a message that never comes fails the test after
        /// five seconds instead of hanging it.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        internal static Task<T> Next<T>(Action<EventHandler<T>> subscribe)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
            // communicator's thread while it is still raising the event.
            var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is never detached, and TrySetResult ignores every raise after the first,
            // so later events leave the task unchanged.
            subscribe((_, e) => next.TrySetResult(e));
            // WaitAsync throws TimeoutException if nothing is raised in time; the subscription
            // stays in place either way.
            return next.Task.WaitAsync(Timeout);
        }

        // Below the ephemeral ports: a client that retries a closed port could otherwise be given
        // that same port as its own and connect to itself.
        internal static int FreePort()
        {
            // Starts at a random port from 20000 to 31999 and walks upward with no upper bound
            // until a port binds.
            for (var port = Random.Shared.Next(20000, 32000); ; port++)
            {
                try
                {
                    // A port is returned only if a TCP listener and then a UDP socket can both
                    // bind it; either bind failing throws SocketException, and the next port is
                    // tried.
                    var tcp = new TcpListener(IPAddress.Loopback, port);
                    tcp.Start();
                    tcp.Stop();
                    // The listener is stopped before the UDP bind and the UDP socket is disposed
                    // on return, so the port is unbound again when the caller gets it.
                    using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                    return port;
                }
                catch (SocketException) { }
            }
        }

        private static EthernetAddress Loopback(int port) => new(IPAddress.Loopback, port);

        /// <summary>
        /// The strings sent here are ASCII, so text.Length equals the UTF-8 byte count.
        /// </summary>
        private static Task Send(UdpClient peer, string text, int port) => peer.SendAsync(Encoding.UTF8.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Loopback, port));

        [Fact]
        public async Task TcpClientReceivesSendsAndSeesTheServerLeave()
        {
            // Port 0 lets the system choose, and the chosen port is read back from LocalEndpoint
            // when connecting.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Append is added to what SendAsync writes, as the read below shows; received data is
            // raised without it.
            var tcp = new SoldeNiaObservableTCPClient { Append = "\r\n" };
            // Subscribing before the connect means the first DataReceived cannot be missed.
            var received = Next<string>(h => tcp.DataReceived += h);

            Assert.True(await tcp.ConnectAsync(Loopback(((IPEndPoint)server.LocalEndpoint).Port)));
            using var peer = await server.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            await stream.WriteAsync(Encoding.UTF8.GetBytes("$GPGGA,1"));
            Assert.Equal("$GPGGA,1", await received);

            await tcp.SendAsync("ping");
            var buffer = new byte[16];
            // Sixteen bytes hold "ping\r\n", and the check assumes one read returns the whole
            // message.
            var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(Timeout);
            Assert.Equal("ping\r\n", Encoding.UTF8.GetString(buffer, 0, read));

            // Closing the server's end must make the client raise IsConnectedChanged with false.
            var dropped = Next<bool>(h => tcp.IsConnectedChanged += h);
            peer.Close();
            Assert.False(await dropped);
            server.Stop();
        }

        [Fact]
        public async Task UdpLinksReceiveAndSendToTheirAddressOrBackToTheSender()
        {
            // Bound to a port so that a reply sent to the last sender has somewhere to arrive.
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            // Pointed at its own port, a link hears what it sends.
            var port = FreePort();
            var udp = new SoldeNiaObservableUDP { Append = "!" };
            Assert.True(await udp.ConnectAsync(Loopback(port)));
            var received = Next<string>(h => udp.DataReceived += h);
            await Send(peer, "a", port);
            Assert.Equal("a", await received);
            // Each Next task completes only once, so every expected message needs a fresh one.
            received = Next<string>(h => udp.DataReceived += h);
            await udp.SendAsync("b");
            // The link's own send comes back with "!" appended, while the peer's "a" arrived
            // without one.
            Assert.Equal("b!", await received);
            await udp.DisconnectAsync();

            // Made with a port alone, it answers whoever sent last.
            var answering = new SubCUDP(FreePort());
            Assert.True(await answering.ConnectAsync());
            var asked = Next<string>(h => answering.DataReceived += h);
            await Send(peer, "status", ((EthernetAddress)answering.Address).Port);
            Assert.Equal("status", await asked);
            await answering.SendAsync("ok");
            // The reply reaches the peer's own socket, which shows the send went to the last
            // sender.
            Assert.Equal("ok", Encoding.UTF8.GetString((await peer.ReceiveAsync().WaitAsync(Timeout)).Buffer));
            await answering.DisconnectAsync();

            // The broadcast listener hears datagrams sent straight to its port as well. (The
            // broadcaster is not tried: its datagrams would leave this machine.)
            var listener = new SubCUDPBroadcastListener { Port = FreePort() };
            Assert.True(await listener.ConnectAsync());
            var heard = Next<string>(h => listener.DataReceived += h);
            await Send(peer, "$SDDBT,12.3", listener.Port);
            Assert.Equal("$SDDBT,12.3", await heard);
            await listener.DisconnectAsync();
        }

        [Fact]
        public async Task TcpListenerReportsThePeerThatConnects()
        {
            var port = FreePort();
            // ConnectAsync is never called here; the peer connects right after construction and is
            // accepted.
            var listener = new SubCTCP(port);
            var notified = Next<NotifyEventArgs>(h => listener.Notify += h);
            using var peer = new TcpClient();
            await peer.ConnectAsync(IPAddress.Loopback, port);
            // Only the prefix is checked, since the peer's port varies.
            Assert.StartsWith($"TCP Connected to {IPAddress.Loopback}:", (await notified).Message);
            // The listener tells of the peer just before it marks itself connected.
            for (var i = 0; i < 100 && !listener.IsConnected; i++)
                await Task.Delay(10);
            Assert.True(listener.IsConnected);
        }

        [Fact]
        public async Task CompositeFansOutAndFilteredPassesOnlyMatches()
        {
            // Each child gets its own free port and, like the UDP link above, hears its own sends.
            var a = new SubCUDP { Address = Loopback(FreePort()) };
            var b = new SubCUDP { Address = Loopback(FreePort()) };
            // The composite's Append ";" reaches what each child sends.
            var composite = new CompositeCommunicator(a, b) { Append = ";" };
            var senders = new ConcurrentQueue<(object sender, string data)>();
            composite.DataReceived += (s, e) => senders.Enqueue((s, e));

            Assert.True(await composite.ConnectAsync());
            Assert.True(composite.IsConnected);
            await composite.SendAsync("x");
            // Waits up to 50 × 100 ms for both echoes.
            for (var i = 0; i < 50 && senders.Count < 2; i++)
                await Task.Delay(100);
            Assert.Equal(new[] { "x;", "x;" }, senders.Select(s => s.data));
            // The two echoes come with two different sender objects, so a handler can tell which
            // link spoke.
            Assert.Equal(2, senders.Select(s => s.sender).Distinct().Count());
            // The composite stays connected while any one link is.
            await a.DisconnectAsync();
            Assert.True(composite.IsConnected);
            await composite.DisconnectAsync();

            // The matcher filters what the link raises; changing it takes effect at once.
            var udp = new SubCUDP { Address = Loopback(FreePort()) };
            var matcher = new Matcher { HeaderToMatch = "$GPGGA", Format = "{1}" };
            var filtered = new FilteredCommunicator(udp, matcher, null, 1);
            var changed = false;
            filtered.MatcherChanged += (_, _) => changed = true;
            // MatcherChanged is raised synchronously, as the assertion right after shows.
            matcher.Format = "{2}";
            Assert.True(changed);
            await udp.ConnectAsync();
            // Subscribed on the link itself: the filtering shows in what udp raises.
            var received = Next<string>(h => udp.DataReceived += h);
            await udp.SendAsync("$GPRMC,1,S");
            await udp.SendAsync("$GPGGA,7,N");
            // "$GPRMC,1,S" has the wrong header and is dropped; in "$GPGGA,7,N" field {2} is "N",
            // so only "N" is raised.
            Assert.Equal("N", await received);
            await udp.DisconnectAsync();
        }

        [Fact]
        public async Task ConnectorsRetryUntilTheServerAnswersAndAfterADrop()
        {
            var port = FreePort();
            // No server listens on this port yet, so the first attempts fail.
            var tcp = new SoldeNiaObservableTCPClient { Address = Loopback(port) };
            var connector = new AutoConnector(TimeSpan.FromMilliseconds(100));
            var up = Next<bool>(h => connector.IsConnectedChanged += h);
            // Start returns without waiting for a connection.
            await connector.Start(tcp);
            Assert.False(tcp.IsConnected);
            var server = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            // Once the server starts, a retry 100 ms later succeeds and the connector raises true.
            Assert.True(await up);
            Assert.True(tcp.IsConnected);
            var first = await server.AcceptTcpClientAsync();
            // Stopped so it does not also reconnect while the ServerConnector is tried.
            connector.Stop();

            // The server connector follows the link: when the server drops it, it connects again.
            var down = Next<bool>(h => tcp.IsConnectedChanged += h);
            await new ServerConnector(TimeSpan.FromMilliseconds(100)).Start(tcp);
            first.Close();
            Assert.False(await down);
            // A second accept within Timeout shows the link connected again after the drop.
            using var again = await server.AcceptTcpClientAsync().WaitAsync(Timeout);
            await tcp.DisconnectAsync();
            server.Stop();
        }

        [Fact]
        public async Task RelayFeedsRoutingAndLastReceived()
        {
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var source = new SubCUDP { Address = Loopback(FreePort()) };
            var destination = new SubCUDP { Address = Loopback(FreePort()) };
            await source.ConnectAsync();
            await destination.ConnectAsync();

            // The relay collects data from the sources added to it; routing forwards source's data
            // to destination, which echoes it back to itself.
            var relay = new DataRelayService();
            relay.Add(source);
            new DataRoutingService(relay).Add(destination, source);
            // InlineDispatcher applies LastReceived updates in place, so they can be read at once.
            var last = new LastReceivedService(relay, new InlineDispatcher());
            // The relay's notification comes after its DataReceived handlers have run.
            var noticed = Next<NotifyEventArgs>(h => relay.Notify += h);
            var routed = Next<string>(h => destination.DataReceived += h);

            await Send(peer, "depth=12", ((EthernetAddress)source.Address).Port);
            Assert.Equal("depth=12", await routed);
            Assert.Equal(MessageTypes.Data, (await noticed).MessageType);
            Assert.Equal("depth=12", last.LastReceived[source]);
            await source.DisconnectAsync();
            await destination.DisconnectAsync();
        }
    }
}
