/*
 * Runs a SignalR hub in-process on a loopback port and connects real client HubConnections to it,
 * checking how the client-side services and controllers answer messages pushed from the server.
 * Each hub method records its name and arguments in a queue shared with the test. InitializeAsync
 * starts a fresh web app for every test instance, and DisposeAsync tears it down. Send pushes a
 * server message to one connection through IHubContext. Called polls the queue until the expected
 * client call shows up or ten seconds pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using DravaFen.Features.Channels;
using DravaFen.Features.ClientIO;
using DravaFen.Features.DataRouting;
using DravaFen.Features.DataSync;
using DravaFen.Features.Hub;
using DravaFen.Features.Identity;
using DravaFen.Features.Location;
using DravaFen.Features.Profiles;
using DravaFen.Models;
using DravaFen.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Features.Identity;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Services;
using ClientChannel = SoldeNia.Core.Features.Client.Channel;
using Profile = SoldeNia.Core.Features.Client.Profile;

namespace DravaFen.Tests.Data
{
    // The client hub connection and the handlers of its messages, against a stand-in hub on
    // 127.0.0.1 that records what clients call and sends what the remote hub would send.
    public class HubTests : IAsyncLifetime
    {
        /// <summary>
        /// Upper bound for the polling in Called; at 50 ms a round, that is at most 200 rounds
        /// before a TimeoutException.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Registered as a singleton, so every hub instance receives this same queue through its
        /// constructor, even though SignalR creates a new hub per invocation. It is concurrent
        /// because hub methods run on server threads while the test reads it.
        /// </summary>
        private readonly ConcurrentQueue<(string Method, object[] Args)> calls = new();
        private WebApplication app;

        /// <summary>
        /// Each method is named after a server method the client invokes, and it enqueues the call
        /// so the tests can assert on what the client sent.
        /// </summary>
        public class StandInHub(ConcurrentQueue<(string Method, object[] Args)> calls) : Hub
        {
            private void Record(string method, params object[] args) => calls.Enqueue((method, args));
            public void RegisterIdentity(Dictionary<string, string> identity) => Record(nameof(RegisterIdentity), identity);
            /// <summary>
            /// Answers from the recorded RegisterIdentity calls, so an identity is visible only
            /// after its registration has been enqueued. The cast relies on Record having stored
            /// the dictionary as the first argument.
            /// </summary>
            public IEnumerable<Dictionary<string, string>> GetIdentities() => calls.Where(c => c.Method == nameof(RegisterIdentity)).Select(c => (Dictionary<string, string>)c.Args[0]).ToList();
            public void PostAsync(string connectionId, string method, JsonElement payload) => Record(nameof(PostAsync), connectionId, method, payload);
            /// <summary>
            /// Copies the ids into an array so the recorded argument can be compared with a string
            /// array in Assert.Equal.
            /// </summary>
            public void GetAsync(IEnumerable<string> connectionIds, string request) => Record(nameof(GetAsync), connectionIds.ToArray(), request);

            /// <summary>
            /// Streams two channels per requested id, named "&lt;id&gt; 0" and "&lt;id&gt; 1". For
            /// ids a and b the reader yields a 0, a 1, b 0, b 1 in request order, which the peer
            /// test expects.
            /// </summary>
            public ChannelReader<KeyValuePair<string, IEnumerable<ClientChannel>>> GetStreamAsync(IEnumerable<string> connectionIds, string request, int timeout)
            {
                var answers = Channel.CreateUnbounded<KeyValuePair<string, IEnumerable<ClientChannel>>>();
                foreach (var id in connectionIds)
                    answers.Writer.TryWrite(new(id, new[] { new ClientChannel(0) { Name = id + " 0" }, new ClientChannel(1) { Name = id + " 1" } }));
                // Completing the writer ends the stream once the buffered items are read; without
                // it the client would keep waiting for more.
                answers.Writer.Complete();
                return answers.Reader;
            }
        }

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the operating system pick a free port; the bound address is read back
            // from app.Urls in Connection.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Makes the queue available for constructor injection into StandInHub.
            builder.Services.AddSingleton(calls);
            builder.Services.AddSignalR();
            app = builder.Build();
            app.MapHub<StandInHub>("/ClientHub");
            // Returns once the server is listening, so connections created in the tests can reach
            // it.
            await app.StartAsync();
        }

        public async Task DisposeAsync() => await app.DisposeAsync();

        /// <summary>
        /// Builds a new, unstarted connection on each call to the first bound URL. Reconnects use
        /// ForeverRetryPolicy, whose fixed delay the second test checks.
        /// </summary>
        private HubConnection Connection() =>
            new HubConnectionBuilder().WithUrl(app.Urls.First() + "/ClientHub").WithAutomaticReconnect(new ForeverRetryPolicy()).Build();

        /// <summary>
        /// Sends a server-to-client message to exactly one connection by its id. The connection
        /// must already be started so that ConnectionId is set.
        /// </summary>
        private Task Send(HubConnection to, string method, params object[] args) =>
            app.Services.GetRequiredService<IHubContext<StandInHub>>().Clients.Client(to.ConnectionId).SendCoreAsync(method, args);

        // The arguments of the count-th call of the method (the first by default).
        private async Task<object[]> Called(string method, int count = 1, string reply = null)
        {
            // Waited counts only the delays, so the real wait can run slightly past Timeout.
            for (var waited = TimeSpan.Zero; waited < Timeout; waited += TimeSpan.FromMilliseconds(50))
            {
                // For PostAsync, reply filters on the second argument, the method name sent to the
                // peer. Count picks the n-th match, so count 2 skips the first RegisterIdentity.
                var found = calls.Where(c => c.Method == method && (reply == null || (string)c.Args[1] == reply)).Skip(count - 1).FirstOrDefault();
                // No match yields the default tuple, whose Args is null; that is how "not yet" is
                // told apart from a found call.
                if (found.Args != null) return found.Args;
                await Task.Delay(50);
            }
            throw new TimeoutException(method);
        }

        [Fact]
        public async Task ConnectionAnswersIdentityRequestsAndTalksToPeers()
        {
            var connection = Connection();
            var service = new ClientHubConnectionService(connection);
            var changes = new List<bool>();
            service.IsConnectedChanged += (_, e) => changes.Add(e);
            await service.StartAsync();
            // A second StartAsync on a started connection must not raise IsConnectedChanged again,
            // so exactly one true is expected.
            await service.StartAsync();
            Assert.Equal(new[] { true }, changes);

            // Taken before the controller exists, so the reported StartTime must fall between this
            // moment (less one second of slack) and the assertion.
            var before = DateTime.UtcNow;
            // The tuple supplies the Version and GroupId that the identity reports when the hub
            // sends GetIdentity.
            _ = new IdentityController(connection, ("1.2.3", "group-7"));
            await Send(connection, "GetIdentity");
            var identity = (Dictionary<string, string>)(await Called("RegisterIdentity"))[0];
            Assert.Equal((connection.ConnectionId, Environment.MachineName, "1.2.3", "group-7", "DVR+O", SKUService.ShowStreaming.ToString()),
                (identity["ConnectionId"], identity["ComputerName"], identity["Version"], identity["GroupId"], identity["Type"], identity["CanStream"]));
            Assert.InRange(DateTime.Parse(identity["StartTime"]).ToUniversalTime(), before.AddSeconds(-1), DateTime.UtcNow);

            // The data routing link registers only while it has a presentation.
            var data = Connection();
            await data.StartAsync();
            // Empty means no presentation yet, so the first GetIdentity must not register this
            // link.
            var presentation = string.Empty;
            _ = new DataIdentityController(data, () => presentation);
            await Send(data, "GetIdentity");
            // Gives the first request time to be handled, so the later count shows it registered
            // nothing rather than that it had not run yet.
            await Task.Delay(500);
            // The lambda reads the variable on every request, so this change affects only the next
            // GetIdentity.
            presentation = "42";
            await Send(data, "GetIdentity");
            // Count 2 is used because the main connection's registration was the first one.
            var routing = (Dictionary<string, string>)(await Called("RegisterIdentity", 2))[0];
            Assert.Equal(("DataRouting", "42", data.ConnectionId), (routing["Type"], routing["Presentation"], routing["ConnectionId"]));
            // The pause lets any late registration arrive; exactly two means the
            // empty-presentation request added none.
            await Task.Delay(200);
            Assert.Equal(2, calls.Count(c => c.Method == "RegisterIdentity"));

            var hubService = new HubService(connection);
            // GetIdentitiesBy filters what the hub's GetIdentities returns by the given key and
            // value; only the data link has Type DataRouting.
            Assert.Equal(data.ConnectionId, Assert.Single(await hubService.GetIdentitiesBy("Type", "DataRouting"))["ConnectionId"]);
            Assert.Empty(await hubService.GetIdentitiesBy("Type", "CloudDVR"));
            Assert.Equal(connection.ConnectionId, Assert.Single(await new IdentityService(hubService).GetIdentitiesByGroupId("group-7"))["ConnectionId"]);
            // The payload reaches the hub as JSON with camel-case names, so the channel's index is
            // read back as "index".
            await hubService.Post("peer-1", "Channels", new[] { new ClientChannel(3) });
            var post = await Called("PostAsync");
            Assert.Equal(("peer-1", "Channels", 3), ((string)post[0], (string)post[1], ((JsonElement)post[2])[0].GetProperty("index").GetInt32()));
            await hubService.Get(new[] { "dvr-1" }, "StopRecording");
            Assert.Equal(new object[] { new[] { "dvr-1" }, "StopRecording" }, await Called("GetAsync"));

            // Peers' channels come back as one list; with the hub closed there are none.
            var peers = new PeerService(connection);
            // Both peers' streamed channels come back merged in stream order.
            Assert.Equal(new[] { "a 0", "a 1", "b 0", "b 1" }, (await peers.GetChannelsAsync(new[] { "a", "b" })).Select(c => c.Name));
            await connection.StopAsync();
            // The false change can arrive after StopAsync returns, so this polls for up to five
            // seconds.
            for (var i = 0; i < 100 && changes.Count < 2; i++) await Task.Delay(50);
            Assert.Equal(new[] { true, false }, changes);
            Assert.Empty(await peers.GetChannelsAsync(new[] { "a" }));
            await data.DisposeAsync();
        }

        [Fact]
        public async Task RoutedDataArrivesAfterTheDelayAndReconnectingNeverGivesUp()
        {
            var connection = Connection();
            await connection.StartAsync();
            // With Delay 300 the message is raised about 300 ms after it arrives; the check below
            // allows 50 ms of slack.
            var receiving = new SignalRReceivingService(connection) { Delay = 300 };
            // Both awaitables subscribe before the message is sent, so neither event can be raised
            // before a handler is attached.
            var received = Communicators.NetworkCommunicatorTests.Next<string>(h => receiving.Received += h);
            var dataReceived = Communicators.NetworkCommunicatorTests.Next<string>(h => receiving.DataReceived += h);
            var sent = DateTime.UtcNow;
            await Send(connection, "Receive", "{\"Data\":\"DEPTH 12\"}");
            Assert.Equal("{\"Data\":\"DEPTH 12\"}", await received);
            Assert.True(DateTime.UtcNow - sent >= TimeSpan.FromMilliseconds(250));
            Assert.Equal("{\"Data\":\"DEPTH 12\"}", await dataReceived);
            await connection.DisposeAsync();

            // However often it has failed, the policy waits five seconds and tries again.
            var policy = new ForeverRetryPolicy();
            // After 10,000 retries and a whole day, the delay is still five seconds and never
            // null; a null from a SignalR retry policy would stop reconnecting.
            Assert.Equal(TimeSpan.FromSeconds(5), policy.NextRetryDelay(new RetryContext { PreviousRetryCount = 10_000, ElapsedTime = TimeSpan.FromDays(1) }));
        }

        /// <summary>
        /// Reports a single window, handle 42 titled "Survey log", so the Windows reply has fixed
        /// content.
        /// </summary>
        private class Windows : IWindowGrabber
        {
            public Task<IDictionary<IntPtr, string>> GetWindowsAsync() =>
                Task.FromResult<IDictionary<IntPtr, string>>(new Dictionary<IntPtr, string> { { new IntPtr(42), "Survey log" } });
        }

        [Fact]
        public async Task ClientAnswersForItsPositionsAndWindows()
        {
            var connection = Connection();
            await connection.StartAsync();
            var relay = new DataRelayService();
            var gps = new CompositeDataReceiver();
            relay.Add(gps);
            // Maps comma-separated field positions after the $GPGLL header to names: 1 is
            // latitude, 2 its N/S, 3 longitude, 4 its E/W.
            var parsing = new DataDefinitionParsingService(relay, new DataDefiningService(new[]
            {
                new DataDefinition { Header = "$GPGLL", Definitions = { { 1, "Latitude" }, { 2, "LatitudeRef" }, { 3, "Longitude" }, { 4, "LongitudeRef" } } }
            }));
            var location = new LocationService(parsing, new InlineDispatcher());
            _ = new ClientIOController(connection, new HubService(connection), new InlineDispatcher(), null, new Windows(), null, location);
            // Worked numbers: 4916.45 N is 49 + 16.45/60 = 49.274167, and 12311.12 W is -(123 +
            // 11.12/60) = -123.185333, the values asserted below.
            await gps.SendAsync("$GPGLL,4916.45,N,12311.12,W,225444,A");

            // The argument is the asking caller's id, and the reply is posted back to it with
            // method VesselPositions.
            await Send(connection, "GetVesselPositions", "caller-1");
            var positions = await Called("PostAsync", reply: "VesselPositions");
            // Each position serializes as a tuple, so latitude and longitude are item1 and item2.
            var position = ((JsonElement)positions[2])[0];
            Assert.Equal("caller-1", positions[0]);
            Assert.Equal(49.274167, position.GetProperty("item1").GetDouble(), 6);
            Assert.Equal(-123.185333, position.GetProperty("item2").GetDouble(), 6);

            await Send(connection, "GetWindows", "caller-2");
            var windows = await Called("PostAsync", reply: "Windows");
            var reply = (JsonElement)windows[2];
            // The reply tuple pairs this client's own connection id with its window list; the
            // handle is sent as a string.
            var window = reply.GetProperty("item2")[0];
            Assert.Equal(("caller-2", connection.ConnectionId, "Survey log", "42"),
                ((string)windows[0], reply.GetProperty("item1").GetString(), window.GetProperty("name").GetString(), window.GetProperty("windowHandle").GetString()));
            await connection.DisposeAsync();
        }

        [Fact]
        public async Task ProfilesAndChannelsAnswerTheHub()
        {
            var connection = Connection();
            await connection.StartAsync();
            var hubService = new HubService(connection);
            // A unique temporary file keeps runs apart and is deleted at the end.
            var file = new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "profiles-" + Guid.NewGuid() + ".json"));
            var profiles = new ProfileService(new SymeBex.Settings.AutoIncrementCRUD<Profile>(file), null, 1);
            _ = new ProfileController(profiles, connection, hubService, null);
            var names = new[] { new ChannelNameVM(1) };
            _ = new ChannelController(null, connection, hubService, new InlineDispatcher(), names);

            // Hub messages carry a tuple of caller id and payload; the resulting profile state is
            // posted back as ProfileState.
            await Send(connection, "PostCreateProfile", Tuple.Create("caller-1", new Profile { Name = "Day" }));
            var state = (JsonElement)(await Called("PostAsync", reply: "ProfileState"))[2];
            Assert.Equal("Day", state.GetProperty("profiles")[0].GetProperty("name").GetString());
            // No profile has been executed yet, so the last executed profile serializes as null.
            Assert.Equal(JsonValueKind.Null, state.GetProperty("lastExecutedProfile").ValueKind);

            await Send(connection, "PostUpdateInputName", Tuple.Create("caller-3", Tuple.Create(0, "Bow camera")));
            // The rename is handled asynchronously, so this polls for up to five seconds.
            for (var i = 0; i < 100 && names[0].ChannelName != "Bow camera"; i++) await Task.Delay(50);
            Assert.Equal("Bow camera", names[0].ChannelName);
            await connection.DisposeAsync();
            file.Delete();
        }
    }
}
