/*
 * Covers the XML settings document, objects that save attribute-marked properties into it, and the
 * service that applies stored copies to registered settings. Most tests write through one document
 * and reopen the file with a second to prove that the values reached disk. Small stubs stand in
 * for the store and for a setting whose apply step can fail.
 */
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Desktop.Settings;
using SoldeNia.Standard.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Tests.Settings
{
    public class SettingsTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid())).FullName;

        private string File(string name) => Path.Combine(dir, name);

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void FirstStartInAnEmptyFolderOpensTheSettingsFolderThatTheAppConsolidates()
        {
            // App.InitIOC: new SubCXDoc("Settings\\DravaFen.xml"), then ConsolidateSettings lists the folder.
            var settings = new SubCXDoc(dir + "\\Settings\\DravaFen.xml");

            // GetFiles would throw on a missing folder, so this shows the Settings folder was
            // created but holds no xml file yet.
            Assert.Empty(Directory.GetFiles(File("Settings"), "*.xml"));
            Assert.Empty(settings.LoadAll());
        }

        [Fact]
        public void XmlDocumentKeepsValuesNestingOrderAndAttributesAcrossReopening()
        {
            var doc = new SubCXDoc(File("a.xml"), false);
            doc.Update("Overlay1", null, new Dictionary<string, string> { { "type", "Text" } }, true);
            // A backslash separates levels: X becomes a child of Overlay1. That is why Overlay1
            // has no int value of its own and LoadAll("Overlay1") yields X with value 42.
            doc.Update("Overlay1\\X", 42);
            doc.Update("Overlay2", null, new Dictionary<string, string> { { "type", "Logo" } }, true);
            // Overlay2 is written twice; the second call, passing false, must not change its type,
            // which reads back as Logo.
            doc.Update("Overlay2", null, new Dictionary<string, string> { { "type", "Other" } }, false);
            doc.Update("Has Space", true);
            doc.Update("Gone", "x");
            doc.Remove("Gone");
            // After the move the expected order is Overlay2, Overlay1, Has Space; Gone was
            // removed, and a name with a space is kept as written.
            doc.MoveToTop("Overlay2");

            var back = new SubCXDoc(File("a.xml"), false);
            Assert.Equal(new[] { "Overlay2", "Overlay1", "Has Space" }, back.LoadAll("SoldeNia").Select(n => n.Name));
            Assert.Equal("Logo", back.LoadAll().First().Attributes["type"]);
            Assert.True(back.TryLoad("Overlay1\\X", out int x));
            Assert.Equal(42, x);
            Assert.True(back.TryLoad("Has Space", out bool b) && b);
            Assert.Equal("42", back.LoadAll("Overlay1").Single().Value);
            Assert.False(back.TryLoad("Gone", out string _));

            var kept = "before";
            Assert.False(back.TryLoad("Missing", ref kept));
            Assert.Equal("before", kept);
            Assert.False(back.TryLoad("Overlay1", out int _));
        }

        /// <summary>
        /// Three properties carry [Savable]; NotSaved does not and must come back with its default.
        /// </summary>
        public class Sample : SavableObject
        {
            public Sample(SubCXDoc doc, string id, bool nest = false) : base(doc, id, new InlineDispatcher(), nest) { }

            [Savable]
            public int Count { get; set; }

            [Savable(SaveAsName = "Label")]
            public string Name { get; set; }

            [Savable]
            public bool? Flag { get; set; }

            public int NotSaved { get; set; }
        }

        [Fact]
        public async Task SavableObjectSavesMarkedPropertiesUnderItsIdAndLoadsThemBack()
        {
            var doc = new SubCXDoc(File("b.xml"), false);
            new Sample(doc, "7") { Count = 3, Name = "cam", Flag = true, NotSaved = 9 }.SaveSettings();
            new Sample(doc, "8", true) { Count = 5 }.SaveSettings();

            var loaded = new Sample(new SubCXDoc(File("b.xml"), false), "7");
            await loaded.LoadSettingsAsync();
            Assert.Equal((3, "cam", (bool?)true, 0), (loaded.Count, loaded.Name, loaded.Flag, loaded.NotSaved));
            // Keys are the property name, or SaveAsName, followed by the id: Name under id 7 is
            // stored as Label7.
            Assert.True(doc.TryLoad("Label7", out string label) && label == "cam");

            var nested = new Sample(doc, "8", true);
            await nested.LoadSettingsAsync();
            Assert.Equal(5, nested.Count);
            // With nesting on, keys go under a node named after the id, so Count for id 8 lands at
            // 8\Count8.
            Assert.True(doc.TryLoad("8\\Count8", out int _));

            var other = new Sample(doc, "9");
            await other.LoadSettingsAsync();
            Assert.Equal(0, other.Count);
        }

        /// <summary>
        /// Apply copies Value from the clone and throws for a negative value, which lets the test
        /// provoke an apply error.
        /// </summary>
        public class Setting : ISetting
        {
            public int Value { get; set; }

            public Task ApplySettingsAsync(object clone)
            {
                if (((Setting)clone).Value < 0) throw new InvalidOperationException("bad");
                Value = ((Setting)clone).Value;
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Has a parameterless constructor beside one taking a value; the stored copy holds 6, but
        /// the registered instance stays at 0 after loading.
        /// </summary>
        public class TwoConstructors : Setting
        {
            public TwoConstructors() { }

            public TwoConstructors(int v) { Value = v; }
        }

        /// <summary>
        /// Read answers by type alone, and UpdateRange keeps the last saved list for the test to
        /// inspect.
        /// </summary>
        private class Store : ICRUD
        {
            public readonly Dictionary<Type, object> Items = new();
            public List<object> Saved = new();

            public void Load() { }

            public object Read(object item, Type type) => Items.TryGetValue(type, out var o) ? o : null;

            public void UpdateRange(IEnumerable<object> items) => Saved = items.ToList();

            public IEnumerable<T> ReadAll<T>() => Items.Values.OfType<T>();

            public void Update(object item) { }

            public void Delete(object item) { }
        }

        [Fact]
        public async Task SettingsServiceAppliesStoredCopiesReportsErrorsAndSavesAll()
        {
            var store = new Store();
            store.Items[typeof(Setting)] = new Setting { Value = 4 };
            store.Items[typeof(TwoConstructors)] = new TwoConstructors(6);
            var service = new SettingsService(store);
            var one = new Setting();
            var two = new TwoConstructors();
            service.Register(one);
            service.Register(two);
            var errors = new List<string>();
            service.ApplySettingsError += (_, e) => errors.Add(e);

            await service.LoadAsync();
            Assert.Equal(4, one.Value);
            Assert.Equal(0, two.Value);

            // A stored -1 makes Setting throw; the service must report it once through
            // ApplySettingsError, with the exception's message in the text.
            store.Items[typeof(Setting)] = new Setting { Value = -1 };
            await service.LoadAsync();
            Assert.Single(errors);
            Assert.Contains("bad", errors[0]);

            // Save must pass the registered objects to UpdateRange in registration order.
            service.Save();
            Assert.Equal(new object[] { one, two }, store.Saved);
        }
    }
}
