/*
 * Sends framegrab requests, directory and filename settings to one framegrab service per preview.
 * It re-raises each service's FramegrabTaken event as its own, so listeners subscribe once.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Inspector.WPF.UI.Interfaces;
using DravaFen.API.Interfaces;
using SymeBex.Enums;
using SymeBex.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class MultiFramegrabService
    {
        private readonly IEnumerable<(IInspectionFramegrabService, PreviewVM)> framegrabServices;
        private RelayCommand takeFramegrabCmd;

        public MultiFramegrabService(IEnumerable<(IInspectionFramegrabService, PreviewVM)> framegrabServices)
        {
            this.framegrabServices = framegrabServices;

            foreach ((IInspectionFramegrabService f, PreviewVM _) in framegrabServices)
            {
                f.FramegrabTaken += (s, e) => FramegrabTaken?.Invoke(s, e);
            }
        }

        public event EventHandler<string> FramegrabTaken;

        /// <summary>
        /// The command discards the returned task, so its result is not observed.
        /// </summary>
        public RelayCommand TakeFrameGrabCmd => takeFramegrabCmd ?? (takeFramegrabCmd = new RelayCommand(() => TakeFramegrabAsync()));

        public void SetDirectory(string directory)
        {
            // Trailing slashes or backslashes are replaced by a single '/', so "D:\insp\" becomes
            // "D:\insp/".
            directory = directory.TrimEnd('/').TrimEnd('\\') + '/';

            foreach ((IInspectionFramegrabService ifs, PreviewVM _) in framegrabServices)
            {
                ifs.Directory = new DirectoryInfo(directory);
            }
        }

        public void SetPathTemplate(Dictionary<string, string> pathTemplate)
        {
            foreach ((IInspectionFramegrabService ifs, PreviewVM _) in framegrabServices)
            {
                // The directory template is cleared so grabs go straight into Directory;
                // pathTemplate must contain a FilenameTemplate key or the indexer throws.
                ifs.DirectoryTemplate = string.Empty;
                ifs.FilenameTemplate = pathTemplate["FilenameTemplate"];
            }
        }

        public async Task<bool> TakeFramegrabAsync()
        {
            var result = false;

            // Grabs run one after another, for started previews only. The result is true if at
            // least one grab succeeded, and false when none did or no preview is started. Because
            // of ConfigureAwait(false), later iterations may continue off the calling thread.
            foreach ((IInspectionFramegrabService f, PreviewVM v) in framegrabServices.Where(f => f.Item2.IsStarted))
            {
                if (await f.TakeFramegrabAsync().ConfigureAwait(false))
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
