/*
 * Writes a help file with SubCXDoc, then reads it through a new XMLHelpService to check lookup by
 * entry name and by shortcut key. Each GetHelp call raises SourceChanged with title, info and
 * shortcut, and also Notify carrying that same argument object as a help message, so the test
 * indexes the collected list in call order.
 */
using SoldeNia.Core.Desktop.EventArgsLibrary;
using SoldeNia.Core.Desktop.Messaging.Services;
using SymeBex.Messaging.Models;
using SymeBex.Settings;
using System;
using System.Collections.Generic;
using System.IO;

namespace DravaFen.Tests.Help
{
    public class XMLHelpServiceTests
    {
        [Fact]
        public void HelpIsLookedUpByEntryAndShortcut()
        {
            var file = Path.Combine(Path.GetTempPath(), "help-" + Guid.NewGuid() + ".xml");
            try
            {
                var doc = new SubCXDoc(file, false);
                // shortcutKey holds a comma-separated list; each key in it maps back to this entry
                // through Load.
                doc.Update("OpenFile", null, new Dictionary<string, string>
                {
                    { "title", "Open" }, { "info", "Opens a file" }, { "shortcut", "Ctrl+O" }, { "shortcutKey", "O,F2" }
                }, true);
                doc.Update("Record", null, new Dictionary<string, string> { { "title", "Rec" }, { "info", "Records" } }, true);

                // A second SubCXDoc on the same file reads what the first one saved, so help comes
                // from the file on disk.
                var help = new XMLHelpService(new SubCXDoc(file, false));
                var shown = new List<HelpEventArgs>();
                NotifyEventArgs notified = null;
                help.SourceChanged += (_, e) => shown.Add(e);
                help.Notify += (_, e) => notified = e;

                // The space is ignored in the lookup: Open File finds the OpenFile entry.
                help.GetHelp("Open File");
                Assert.Equal(("Open", "Opens a file", "Ctrl+O"), (shown[0].Title, shown[0].Info, shown[0].Shortcut));
                Assert.Equal("Opens a file", help.Help);
                Assert.Equal(MessageTypes.Help, notified.MessageType);
                Assert.Same(shown[0], notified.Content);

                help.GetHelp("Record");
                // An entry without a shortcut gives an empty string rather than null.
                Assert.Equal(("Rec", ""), (shown[1].Title, shown[1].Shortcut));

                help.GetHelp("Nothing");
                // An unknown name still raises SourceChanged, with a fixed title instead of an
                // exception.
                Assert.Equal("Entry does not exist.", shown[2].Title);

                // Load looks up single shortcut keys only: O and F2 both give OpenFile, while the
                // full shortcut Ctrl+O gives an empty string.
                Assert.Equal(("OpenFile", "OpenFile", ""), (help.Load("O"), help.Load("F2"), help.Load("Ctrl+O")));
                // An empty name throws NotImplementedException.
                Assert.Throws<NotImplementedException>(() => help.GetHelp(""));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
