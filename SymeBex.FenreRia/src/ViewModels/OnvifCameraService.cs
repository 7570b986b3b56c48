/*
 * Maintains an observable list of ONVIF cameras reported by a camera finder. When filterRayfins is
 * set, it hides those whose lower-cased name contains a fixed word. Found cameras are handled on
 * the dispatcher: each is recorded for the current search pass and listed once per IP address.
 * When the finder signals SearchComplete, every listed camera whose IP was not reported in that
 * pass is dropped and the record is reset. The finder's events are the only input, and the
 * constructor requires all three services.
 */
using GalaSoft.MvvmLight;

using Emdalo;

using Newtonsoft.Json;

using OnvifDiscovery;

using SoldeNia.Core.Desktop.Interfaces;

using Onvif.Core.Client.Common;

using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SymeBex.FenreRia.ViewModels
{
    public class OnvifCameraService : ObservableObject
    {
        private readonly IOnvifCameraFinder cameraFinder;

        private readonly IDispatcher dispatcher;

        /// <summary>
        /// When true, a camera is skipped if its lower-cased name contains the fixed word, so
        /// capitalised spellings are skipped too.
        /// </summary>
        private readonly bool filterRayfins;

        private readonly IRTSPGrabber rtspGrabber;

        /// <summary>
        /// Cameras that passed the filter since the last SearchComplete, compared by IP address
        /// against Cameras at the end of the search.
        /// </summary>
        private readonly IList<IOnvifCamera> tempCameras = [];

        private bool? isConnected = false;

        public OnvifCameraService(IOnvifCameraFinder cameraFinder,
                                  IRTSPGrabber rtspGrabber,
                                  IDispatcher dispatcher,
                                  bool filterRayfins)
        {
            // The services are stored before the finder's events are wired, so a handler never
            // runs with them unset.
            this.cameraFinder = cameraFinder ?? throw new ArgumentNullException(nameof(cameraFinder));
            this.rtspGrabber = rtspGrabber ?? throw new ArgumentNullException(nameof(rtspGrabber));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.filterRayfins = filterRayfins;
            cameraFinder.CameraFound += CameraFinder_CameraFound;
            cameraFinder.SearchComplete += CameraFinder_SearchComplete;
        }

        public ObservableCollection<OnvifCameraControlVM> Cameras { get; } = [];

        public bool? IsConnected
        {
            get => isConnected;
            set => Set(ref isConnected, value);
        }

        /// <summary>
        /// Static, so it is shared by all instances of this class and is separate from the lock in
        /// FilteredOnvifCameraService.
        /// </summary>
        private static readonly object Sync = new();

        private void CameraFinder_CameraFound(object sender, IOnvifCamera e)
        {
            dispatcher.Invoke(() =>
            {
                if (filterRayfins && e.CameraName.ToLower().Contains("rayfin"))
                {
                    return;
                }

                // Only cameras that pass the filter are recorded, so a filtered camera already
                // listed is also dropped at SearchComplete.
                tempCameras.Add(e);
                lock (Sync)
                {
                    // A camera reported twice, or found again in a later search, keeps its
                    // existing view model.
                    OnvifCameraControlVM foundCam = Cameras.FirstOrDefault(c => c.Camera.IPAddress == e.IPAddress);
                    if (foundCam is null)
                    {
                        OnvifCameraControlVM oc = new(e, rtspGrabber);
                        Cameras.Add(oc);
                    }
                }
            });
        }

        private void CameraFinder_SearchComplete(object sender, EventArgs e) => dispatcher.Invoke(() =>
                                                                               {
                                                                                   // Backwards iteration keeps the remaining indexes
                                                                                   // valid as entries are removed.
                                                                                   for (int i = Cameras.Count - 1; i >= 0; i--)
                                                                                   {
                                                                                       // Example: Cameras lists IPs A and B, and the pass
                                                                                       // saw only A. Index 1 (B) has no match and is
                                                                                       // removed, and index 0 stays.
                                                                                       if (tempCameras.FirstOrDefault(c => c.IPAddress == Cameras[i].Camera.IPAddress) == null)
                                                                                       {
                                                                                           lock (Sync)
                                                                                           {
                                                                                               _ = Cameras.Remove(Cameras.FirstOrDefault(c => c.Camera.IPAddress == Cameras[i].Camera.IPAddress));
                                                                                           }
                                                                                       }
                                                                                   }

                                                                                   // Resetting the record makes the next search start
                                                                                   // from nothing, so every camera must be reported
                                                                                   // again to stay listed.
                                                                                   tempCameras.Clear();
                                                                               });
    }
}
