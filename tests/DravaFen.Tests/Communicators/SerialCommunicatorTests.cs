/*
 * Runs two serial communicators over a pseudo-terminal pair made by socat, so what one writes the
 * other reads. The test returns early and passes, with a note in the output, when socat cannot be
 * started. Next comes from NetworkCommunicatorTests and waits for each event, and cleanup in
 * finally runs whether or not the checks pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Communicators;
using SymeBex.Communicators.DataTypes;
using Xunit.Abstractions;
using static DravaFen.Tests.Communicators.NetworkCommunicatorTests;

namespace DravaFen.Tests.Communicators
{
    // Two serial communicators talk through a pseudo-terminal pair that socat makes.
    public class SerialCommunicatorTests
    {
        private readonly ITestOutputHelper output;

        public SerialCommunicatorTests(ITestOutputHelper output) => this.output = output;

        [Fact]
        public async Task SerialLinksTalkAndTheTeensyLinkFramesLongLines()
        {
            // Holds the two links socat creates, so parallel runs do not share paths.
            var dir = Directory.CreateTempSubdirectory().FullName;
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
            Process socat;
            try
            {
                // raw and echo=0 keep the terminal from altering or echoing the bytes written.
                socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                output.WriteLine("socat is not installed: the serial test did not run.");
                return;
            }

            try
            {
                // socat creates the links after it starts, so this polls up to 50 × 100 ms for
                // both.
                for (var i = 0; i < 50 && !(File.Exists(a) && File.Exists(b)); i++)
                    await Task.Delay(100);

                var teensy = new SoldeNiaTeensySerial(new SerialAppender("")) { Port = a, BaudRate = 115200 };
                var plain = new SoldeNiaObservableSerial { Port = b, BaudRate = 115200 };
                Assert.True(await teensy.ConnectAsync());
                Assert.True(await plain.ConnectAsync());

                // Received text becomes one message once the line goes quiet.
                var received = Next<string>(h => plain.DataReceived += h);
                await teensy.SendAsync(new string('x', 70));
                Assert.Equal($"\u0001\u0002{new string('x', 64)}\u0003\u0002xxxxxx\u0003\u0004", await received);

                // A carriage return is appended by default.
                received = Next<string>(h => teensy.DataReceived += h);
                await plain.SendAsync("$PING");
                // plain sets no Append, so "\r" is its default.
                Assert.Equal("$PING\r", await received);

                await teensy.DisconnectAsync();
                await plain.DisconnectAsync();
                Assert.False(plain.IsConnected);
            }
            finally
            {
                // Kills socat and deletes the links even when an assertion above has failed.
                socat.Kill();
                socat.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
