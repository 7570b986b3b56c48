using System;
using System.Globalization;
using System.IO;
using MPLATFORMLib;
using SoldeNia.Core.Desktop.IOC;
using DravaFen.Services;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;

namespace SymeBex.FenreRia.Factories
{
    /// <summary>
    /// Builds source view models and registers them, along with their sources, in the container
    /// under string keys derived from the id.
    /// </summary>
    public static class LiveSourceVMFactory
    {
        /// <summary>
        /// Creates a LiveSourceVM for instance 'id' and registers it with the passed in Ioc container.
        /// </summary>
        /// <param name="id">Id of the instance.</param>
        /// <param name="ioc">IoC container to register with.</param>
        /// <returns>
        /// The created instance of LiveSourceVM.
        /// </returns>
        public static LiveSourceVM Create(int id, SimpleIoc ioc)
        {
            var key = id.ToString(CultureInfo.InvariantCulture);

            // Only a created instance counts here, so a key that is registered but not yet
            // resolved does not raise.
            if (ioc.ContainsCreated<LiveSourceVM>(key))
            {
                throw new Exception($"Live source vm already exists with key: {key}");
            }

            // the sub playlist needs to be created first
            var livesource = new FenreRiaSource();
            // Timecode syncing is switched on before the source is registered and handed to the
            // view model.
            livesource.PropsSet("object::timecode.time_sync", "1");

            // register it 
            ioc.Register<IMPlugins>(() => { return livesource; }, $"{id}l");
            // IMPlugins uses the key id + "l" while ILiveSource and FenreRiaSource use the bare id,
            // so for id 3 the keys are "3l" and "3".
            ioc.Register<ILiveSource>(() => { return livesource; }, $"{key}");
            ioc.Register<FenreRiaSource>(() => { return livesource; }, $"{key}");

            FenreRiaSource audioInput = null;
            try
            {
                // The shared audio input is optional; if it cannot be resolved, null is passed to
                // the view model.
                audioInput = ioc.GetInstance<FenreRiaSource>("audioInput");
            }
            catch { }
            ioc.Register<LiveSourceVM>(() => { return new LiveSourceVM(id, livesource, ioc.GetInstance<IDispatcher>(), audioInput); }, key);

            return ioc.GetInstance<LiveSourceVM>(key);
        }

        /// <summary>
        /// Sources are registered under id + "c" (for example "3c"), but the view model itself uses
        /// the bare id.
        /// </summary>
        public static CaptureSourceVM CreateCaptureSourceVM(int id, SimpleIoc ioc)
        {
            var key = id.ToString(CultureInfo.InvariantCulture);

            if (ioc.ContainsCreated<CaptureSourceVM>(key))
            {
                throw new Exception($"CaptureSourceVM already exists with key: {key}");
            }

            var livesource = new FenreRiaSource();

            // register it 
            ioc.Register<IMPlugins>(() => livesource, $"{id}c");
            ioc.Register<ILiveSource>(() => livesource, $"{id}c");
            ioc.Register<FenreRiaSource>(() => livesource, $"{id}c");

            // Each CaptureSourceVM gets its own logging service, all writing to the same relative
            // log file.
            ioc.Register<CaptureSourceVM>(() => ioc.CreateInstance<CaptureSourceVM>($"{id}c", id, new FileLoggingService(new FileInfo("./log/CaptureSourceVM.log"), true)), key);

            return ioc.GetInstance<CaptureSourceVM>(key);
        }
    }
}
