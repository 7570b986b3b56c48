/*
 * Loads, holds and regularly saves application settings through a JSON file store. The
 * constructors chain down to the one marked for the IOC container. That constructor loads the
 * store, forwards apply errors from the inner SettingsService and starts a timer that calls Save
 * every interval, two minutes by default. Objects join through Register, and LoadAsync reads their
 * values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Standard.Interfaces;
using SymeBex.Settings;

namespace DravaFen.Services
{
    public class TimedSettingsService
    {
        private readonly ICRUD settingsCrud;

        /// <summary>
        /// The Settings folder is resolved against the current working directory.
        /// </summary>
        public TimedSettingsService()
            : this(TimeSpan.FromMinutes(2),
                  new FileInfo(Path.Combine(new DirectoryInfo(@"Settings\").FullName, "settings.json")))
        { }

        public TimedSettingsService(TimeSpan interval, FileInfo settingsFile)
            : this(interval, new JSONFileCRUD(settingsFile))
        { }

        public event EventHandler<string> ApplySettingsError;

        public event EventHandler SettingsLoaded;

        SettingsService settings = new SettingsService();

        [PreferredConstructor]
        public TimedSettingsService(TimeSpan interval, JSONFileCRUD crud)
        {
            crud.Load();
            settingsCrud = crud ?? throw new ArgumentNullException(nameof(crud));

            settings.ApplySettingsError += (s, e) =>
            {
                ApplySettingsError?.Invoke(s, e);
                return;
            };

            var timer = new Timer(interval.TotalMilliseconds);
            // Elapsed runs on a thread-pool thread and repeats while the timer runs, so Save can
            // run at the same time as other calls.
            timer.Elapsed += (_, __) =>
            {
                Save();
                return;
            };
            timer.Start();
        }

        public async Task LoadAsync()
        {
            // A failed load is swallowed, so SettingsLoaded is raised only when loading succeeds.
            try
            {
                await settings.LoadAsync(settingsCrud);
                SettingsLoaded?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                Console.WriteLine();
            }
        }

        public void Register(ISetting o)
        {
            settings.Register(o);
        }

        public void Save()
        {
            if (settingsCrud == null) return;

            settings.Save(settingsCrud);
        }
    }
}
