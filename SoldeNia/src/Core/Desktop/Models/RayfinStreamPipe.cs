/*
 * Relays a device video stream from an ADB process's standard output into a uniquely named pipe
 * for one client. The constructor stores the target and quality and starts CreateStream in the
 * background. After a one-second delay, CreateStream starts the process, opens the pipe server,
 * raises PipeReady and blocks until a client connects. It then starts a loop that copies output to
 * the pipe. StopStream cancels the token, closes the pipe and kills the process, which ends the
 * copy loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Net;
using SoldeNia.Core.Desktop.Communicators;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Models;

public class RayfinStreamPipe
{
    private const string      DefaultADBDirectory = @"C:\SoldeNia Rayfin Control\SoldeNiaSoftwareUpdate\adb.exe";
    /// <summary>
    /// Output is copied in chunks of this many bytes.
    /// </summary>
    private static readonly int          BufferSize        = 512;
    /// <summary>
    /// The presets range from 160x90 at 256000 up to 1920x1080 at 10000000.
    /// </summary>
    public static readonly  StreamQuality HighQuality       = new StreamQuality(new Size(1920, 1080), 10000000);
    public static readonly  StreamQuality LowQuality        = new StreamQuality(new Size(640, 360), 1000000);
    public static readonly  StreamQuality MediumQuality     = new StreamQuality(new Size(1280, 720), 5000000);
    public static readonly  StreamQuality VeryLowQuality    = new StreamQuality(new Size(160, 90), 256*1000);
    private readonly     string               AdbDir;
    private readonly     CancellationTokenSource source;
    private readonly     StreamQuality           streamQuality;
    private readonly     IPAddress               target;
    private FileStream?                          baseStream;
    private Process?                             adb;
    private NamedPipeServerStream?               server;
    private CancellationToken                    token;
    private StreamWriter?                        writer;
    /// <summary>
    /// The IP-only constructor uses 1280x720 at 5000000, the same as MediumQuality, not the
    /// 1920x1080 defaults of the full constructor.
    /// </summary>
    public RayfinStreamPipe(IPAddress ip) : this(ip, DefaultADBDirectory, 1280, 720, 5000000) { }
    public RayfinStreamPipe(IPAddress ip, StreamQuality quality) : this(ip, DefaultADBDirectory, quality.Resolution.Width, quality.Resolution.Height, quality.Bitrate) { }
    public RayfinStreamPipe(IPAddress ip, StreamQuality quality, string AdbDirectory) : this(ip, AdbDirectory, quality.Resolution.Width, quality.Resolution.Height, quality.Bitrate) { }
    public RayfinStreamPipe(IPAddress ip, string AdbDirectory = DefaultADBDirectory, int width = 1920, int height = 1080, int bitrate = 10000000)
    {
        target        = ip;
        // The GUID suffix gives each instance its own pipe name.
        PipeName      = $"SoldeNiaImaging_Rayfin_{Guid.NewGuid()}";
        AdbDir        = AdbDirectory;
        source        = new CancellationTokenSource();
        token         = source.Token;
        streamQuality = new StreamQuality(new Size(width, height), bitrate);
        // The constructor returns before the pipe exists. PipeReady comes only after the delay in
        // CreateStream, so handlers attached right after construction still receive it.
        _             = Task.Run((Action)CreateStream);
    }
    public event EventHandler? PipeReady;
    public string PipeName { get; private set; }
    public StreamQuality StreamQuality => streamQuality;
    public void          StopStream()
    {
        // Cancelling first lets the copy loop stop at its next check. Closing the server makes
        // blocked pipe calls fail with exceptions that the loops catch.
        source?.Cancel();
        server?.Close();
        // Kill throws if the process has already exited or cannot be stopped. Both cases are
        // swallowed so that Dispose still runs.
        try { adb?.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        adb?.Dispose();
    }
    private void         ConfigurePipe()
    {
        // A single server instance allows exactly one client.
        server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
        // The event is raised before the wait starts, on the background thread, so a client can
        // connect to the name as soon as it hears of it.
        PipeReady?.Invoke(this, EventArgs.Empty);
        try
        {
            // This blocks until a client connects. If the server is closed first, the exception is
            // caught and writer stays unset.
            server.WaitForConnection();
            writer = new StreamWriter(server) { AutoFlush = true };
        }
        catch (ObjectDisposedException) { }
        catch (IOException) { }
    }
    /// <summary>
    /// The order matters. The feed must exist before the pipe is offered, and the copy loop needs
    /// both baseStream and writer.
    /// </summary>
    private async void CreateStream()
    {
        await Task.Delay(1000);
        StartFeed();
        ConfigurePipe();
        Stream();
    }
    private void StartFeed()
    {
        adb = new Process();
        // Hands the new Process and the chosen size and bitrate to ADB.StartStream. Because of the
        // "as" cast, baseStream is null if standard output is not a FileStream.
        Communicators.ADB.StartStream(adb, target, StreamQuality.Resolution.Width, StreamQuality.Resolution.Height, StreamQuality.Bitrate);
        baseStream = adb.StandardOutput.BaseStream as FileStream;
    }
    private void Stream()
    {
        // The inner loop copies until Read returns 0. The outer loop then retries until
        // cancellation, and an IO or disposed-object exception ends it. The token passed to
        // Task.Run only stops the task from starting if cancellation has already happened.
        Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    byte[] buffer = new byte[BufferSize];
                    int    bytesRead;
                    while ((bytesRead = baseStream!.Read(buffer, 0, buffer.Length)) > 0)
                        writer!.BaseStream.Write(buffer, 0, bytesRead);
                }
                catch (IOException) { break; }
                catch (ObjectDisposedException) { break; }
            }
        }, token);
    }
}
