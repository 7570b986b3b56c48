/*
 * Round-trips settings and profiles through JSON files in a per-test temporary folder that Dispose
 * deletes. The settings test saves view models through SettingsService and JSONFileCRUD, then
 * loads them into new instances matched by type and key. A recording binder shows which type names
 * the reader resolves. The profile test checks id assignment, updates, deletes and persistence in
 * AutoIncrementCRUD. Both tests check that malformed JSON raises a JsonException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DravaFen.Features.Channels;
using DravaFen.Features.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Features.Client;
using SymeBex.Services;
using SymeBex.Settings;
using SymeBex.ViewModels;

namespace DravaFen.Tests.Data
{
    // Settings kept in settings.json and profiles kept in profiles.json.
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, and xUnit creates a new instance per test, so tests never share
        /// files.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Records each type name Newtonsoft asks it to bind, then binds as the default binder
        /// would. A name in Read shows the file carried type information for that object.
        /// </summary>
        private class Binder : DefaultSerializationBinder
        {
            public readonly List<string> Read = new();
            public override Type BindToType(string assemblyName, string typeName) { Read.Add(typeName); return base.BindToType(assemblyName, typeName); }
        }

        [Fact]
        public async Task SettingsAreSavedAndAppliedToNewObjects()
        {
            // The Settings subfolder is not created by the test itself.
            var file = new FileInfo(Path.Combine(dir, "Settings", "settings.json"));
            var crud = new JSONFileCRUD(file, new Binder());
            crud.Load();
            var settings = new SettingsService(crud);
            var inputs = new DataIOCollectionVM(new DataRelayService(), 0, new InlineDispatcher());
            inputs.Add(new NamedUDPCommunicator { Name = "Sonar" });
            settings.Register(new ChannelNameVM(1) { ChannelName = "Bow" });
            settings.Register(new ChannelNameVM(2) { ChannelName = "Stern" });
            // The template text must come back unchanged after loading.
            settings.Register(new DataLoggingVM(0) { Directory = new DirectoryInfo(dir), DirectoryTemplate = "${yyyy}", Filename = "log" });
            settings.Register(inputs);
            settings.Save();

            // The next run reads the file into fresh objects, by type and primary key; an input
            // comes back as its own type.
            var binder = new Binder();
            var reopened = new JSONFileCRUD(file, binder);
            reopened.Load();
            var loaded = new SettingsService(reopened);
            // Only id 2 of the channel names is registered here, so the saved Bow entry is loaded
            // into nothing.
            var stern = new ChannelNameVM(2);
            var logging = new DataLoggingVM(0);
            var newInputs = new DataIOCollectionVM(new DataRelayService(), 0, new InlineDispatcher());
            loaded.Register(stern);
            loaded.Register(logging);
            loaded.Register(newInputs);
            await loaded.LoadAsync();
            Assert.Equal(("Stern", dir, "${yyyy}", "log"), (stern.ChannelName, logging.Directory.FullName, logging.DirectoryTemplate, logging.Filename));
            Assert.Equal("Sonar", Assert.IsType<NamedUDPCommunicator>(Assert.Single(newInputs.Communicators)).Name);
            // Shows the input was read back through its stored type name rather than a declared
            // base type.
            Assert.Contains(typeof(NamedUDPCommunicator).FullName, binder.Read);

            // Objects are replaced and removed by key; one that is not kept reads as null.
            reopened.Update(new ChannelNameVM(1) { ChannelName = "Port" });
            reopened.Delete(new ChannelNameVM(2));
            Assert.Null(reopened.Read(new ChannelNameVM(3), typeof(ChannelNameVM)));
            var third = new JSONFileCRUD(file);
            third.Load();
            // Only Port remains: Bow was replaced by key and Stern was deleted.
            Assert.Equal(new[] { "Port" }, third.ReadAll<ChannelNameVM>().Select(c => c.ChannelName));
            File.WriteAllText(file.FullName, "[ not json");
            // Loading malformed text throws rather than starting empty.
            Assert.ThrowsAny<JsonException>(() => third.Load());
        }

        [Fact]
        public void ProfilesGetIncreasingIdsAndSurviveReopening()
        {
            var file = new FileInfo(Path.Combine(dir, "Settings", "profiles.json"));
            var crud = new AutoIncrementCRUD<Profile>(file);
            crud.Create(new Profile { Name = "Day", Channels = { new Channel(0) { Name = "Bow" } } });
            crud.Create(new Profile { Name = "Night" });
            crud.Create(new Profile { Name = "Spare" });
            crud.Delete(2);
            // Ids ran 1 Day, 2 Night, 3 Spare. After deleting 2, Dusk gets 4, so a freed id is not
            // reused.
            crud.Create(new Profile { Name = "Dusk" });
            crud.Update(new Profile { Id = 3, Name = "Spare 2" });
            // There is no profile with id 9, so this adds nothing, as the list read back below
            // shows.
            crud.Update(new Profile { Id = 9, Name = "Unknown" });

            var reopened = new AutoIncrementCRUD<Profile>(file);
            Assert.Equal(new[] { (1, "Day"), (3, "Spare 2"), (4, "Dusk") }, reopened.ReadAll().Select(p => (p.Id, p.Name)));
            // The nested channel survives the round trip and compares equal by value.
            Assert.Equal(new Channel(0) { Name = "Bow" }, reopened.ReadAll().First().Channels.Single());
            File.WriteAllText(file.FullName, "{ \"broken\": ");
            // The constructor already reads the file, so a broken file fails at construction.
            Assert.ThrowsAny<JsonException>(() => new AutoIncrementCRUD<Profile>(file));
        }
    }
}
