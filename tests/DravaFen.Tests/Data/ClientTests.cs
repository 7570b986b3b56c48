/*
 * Runs the local EmbedIO web API on a loopback port with the program's internal controllers, then
 * drives the profile and adb endpoints through HttpClient and checks what reaches the profiles
 * file. A second test checks that the network statistics service follows the streaming view
 * model's selected server. Each test instance gets its own temporary directory, removed in
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DravaFen.Features.Profiles;
using DravaFen.Features.Signalling;
using DravaFen.ViewModels;
using EmbedIO;
using EmbedIO.Security;
using EmbedIO.Sessions;
using EmbedIO.WebApi;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Models;
using SymeBex.FenreRia.Services;
using SymeBex.Settings;

namespace DravaFen.Tests.Data
{
    // What the client reports of itself and does for the local API and the hub.
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// A Guid makes the directory unique to each test instance; Dispose deletes it and
        /// everything under it.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // The local API's controllers are internal to the program: m.WithController(() => new T(args)).
        private static void WithController(WebApiModule m, string name, params object[] args)
        {
            // Finds the type by name in ProfileService's assembly and builds a new-expression over
            // its only constructor, each argument a constant of the parameter's type, so a null
            // argument becomes a typed null.
            var type = typeof(ProfileService).Assembly.GetType("DravaFen.Features.LocalAPI." + name);
            var make = Expression.New(type.GetConstructors().Single(), type.GetConstructors().Single().GetParameters().Select((p, i) => Expression.Constant(args[i], p.ParameterType)));
            // Compiles that into a Func<T> and passes it to the generic WithController overload
            // taking one parameter; a type with more than one constructor makes Single throw.
            typeof(WebApiModule).GetMethods().Single(x => x.Name == "WithController" && x.GetParameters().Length == 1)
                .MakeGenericMethod(type).Invoke(m, new object[] { Expression.Lambda(typeof(Func<>).MakeGenericType(type), make).Compile() });
        }

        [Fact]
        public async Task LocalApiKeepsAndRunsProfiles()
        {
            // The same file is reopened at the end to check what was written to disk.
            var crud = new AutoIncrementCRUD<Profile>(new FileInfo(Path.Combine(dir, "Settings", "profiles.json")));
            // Channels need the video inputs, whose view models need WPF: the profiles here have
            // none, and nothing reaches the channel service.
            var profiles = new ProfileService(crud, null, 1);
            var port = API.RestControllerTests.FreePort();
            using var server = new WebServer(HttpListenerMode.EmbedIO, $"http://127.0.0.1:{port}");
            // RunAsync is not awaited; the server runs until the using disposes it.
            _ = server
                .WithLocalSessionManager()
                .WithCors()
                .WithWebApi("/api/profile", m => WithController(m, "RestProfileController", profiles, crud, null, null))
                .WithWebApi("/api/adb", m => WithController(m, "AdbController"))
                .RunAsync();
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/") };
            StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

            (await http.PostAsync("profile/create", Json("{\"Name\":\"Day\",\"Channels\":[{\"Index\":4,\"Name\":\"Bow\"}]}"))).EnsureSuccessStatusCode();
            (await http.PostAsync("profile/create", Json("{\"Name\":\"Night\"}"))).EnsureSuccessStatusCode();
            (await http.PutAsync("profile/update", Json("{\"Id\":2,\"Name\":\"Dusk\"}"))).EnsureSuccessStatusCode();
            // Ids are assigned 1 and 2 in creation order, and the update renamed 2, so the simple
            // listing maps id to name.
            Assert.Equal("{\"1\":\"Day\",\"2\":\"Dusk\"}", await http.GetStringAsync("profile/getallsimple"));
            var all = JArray.Parse(await http.GetStringAsync("profile/getall"));
            Assert.Equal("Bow", (string)all[0]["Channels"][0]["Name"]);

            // Running a profile applies only the channels this client has (Day's is the fifth), and
            // records it; an unknown id or a body without one is refused.
            (await http.GetAsync("profile/start/1")).EnsureSuccessStatusCode();
            // One second of slack below the start of the request that is checked.
            var before = DateTime.Now.AddSeconds(-1);
            (await http.GetAsync("profile/start/2")).EnsureSuccessStatusCode();
            var last = JObject.Parse(await http.GetStringAsync("profile/getlast"));
            // The last run is serialized as a tuple: Item1 holds the id, Item2 the time.
            Assert.Equal(2, (int)last["Item1"]);
            Assert.InRange((DateTime)last["Item2"], before, DateTime.Now);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("profile/start/9")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("profile/delete", Json("{}"))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("profile/stopchannel", Json("{\"Id\":0}"))).StatusCode);
            (await http.PostAsync("profile/delete", Json("{\"Id\":1}"))).EnsureSuccessStatusCode();
            // A fresh AutoIncrementCRUD on the same file shows the delete was written to disk.
            Assert.Equal(new[] { "Dusk" }, new AutoIncrementCRUD<Profile>(new FileInfo(Path.Combine(dir, "Settings", "profiles.json"))).ReadAll().Select(p => p.Name));

            // The adb API answers with no body, whether or not the address was one it would use.
            var kill = await http.GetAsync("adb/kill/a;b");
            Assert.Equal(HttpStatusCode.OK, kill.StatusCode);
            Assert.Empty(await kill.Content.ReadAsStringAsync());
        }

        [Fact]
        public void NetworkStatisticsFollowTheSelectedServer()
        {
            var stats = new NetworkStatsService();
            var streaming = new SoldeNiaMultiStreamingVM(1) { SelectedServer = new ServerId { Id = 1, Name = "A", Address = "localhost" } };
            // Constructing the selection service copies the current server's address into the
            // statistics service at once.
            _ = new NetworkStatsSelectionService(stats, streaming);
            Assert.Equal("localhost", stats.Server);

            streaming.SelectedServer = new ServerId { Id = 2, Name = "B", Address = "localhost:9000" };
            Assert.Equal("localhost:9000", stats.Server);
            // Latency is -1 after switching to the new server.
            Assert.Equal(-1, stats.Latency);
            stats.Stop();
        }
    }
}
