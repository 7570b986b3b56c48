/*
 * Keeps an observable list of ONVIF cameras reported by a camera finder, limited to those whose
 * name matches a regular expression. Each CameraFound event is handled on the dispatcher: a
 * matching camera is recorded for the current search pass and gets an OnvifCameraControlVM unless
 * one with the same IP address is already listed. On SearchComplete, each listed camera whose IP
 * was not seen in the pass is removed, and the pass record is cleared. After each search, Cameras
 * holds the matching cameras found in that search.
 */
using GalaSoft.MvvmLight;

using SoldeNia.Core.Desktop.Interfaces;

using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.ViewModels
{
    public class FilteredOnvifCameraService : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// Regular expression tested case-insensitively against each camera name; an empty pattern
        /// matches every name.
        /// </summary>
        private readonly string filter;
        private readonly IRTSPGrabber rtspGrabber;
        /// <summary>
        /// Cameras that passed the filter since the last SearchComplete; it decides which listed
        /// entries are kept.
        /// </summary>
        private readonly IList<IOnvifCamera> tempCameras = [];

        private bool? isConnected = false;

        public FilteredOnvifCameraService(IOnvifCameraFinder cameraFinder, IRTSPGrabber rtspGrabber, IDispatcher dispatcher, string filter)
        {
            cameraFinder.CameraFound += CameraFinder_CameraFound;
            cameraFinder.SearchComplete += CameraFinder_SearchComplete;
            this.rtspGrabber = rtspGrabber;
            this.dispatcher = dispatcher;
            this.filter = filter;
        }

        public ObservableCollection<OnvifCameraControlVM> Cameras { get; } = [];

        public bool? IsConnected
        {
            get => isConnected;
            set => Set(ref isConnected, value);
        }

        /// <summary>
        /// Static, so one lock is shared by every instance of this class.
        /// </summary>
        private static readonly object Sync = new();

        private void CameraFinder_CameraFound(object sender, IOnvifCamera e)
        {
            dispatcher.Invoke(() =>
            {
                // Example: filter "^cam" keeps "Cam-01" but drops "Door cam", which is then
                // neither recorded nor listed.
                if (!Regex.IsMatch(e.CameraName, filter, RegexOptions.IgnoreCase))
                {
                    return;
                }

                tempCameras.Add(e);
                lock (Sync)
                {
                    // Matched by IP address, so a camera found again in a later search keeps its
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
                                                                                   // Walks backwards so a removal does not shift the
                                                                                   // indexes still to be visited.
                                                                                   for (int i = Cameras.Count - 1; i >= 0; i--)
                                                                                   {
                                                                                       if (tempCameras.FirstOrDefault(c => c.IPAddress == Cameras[i].Camera.IPAddress) == null)
                                                                                       {
                                                                                           lock (Sync)
                                                                                           {
                                                                                               _ = Cameras.Remove(Cameras.FirstOrDefault(c => c.Camera.IPAddress == Cameras[i].Camera.IPAddress));
                                                                                           }
                                                                                       }
                                                                                   }

                                                                                   // The next pass starts empty; a camera not reported
                                                                                   // again before the next SearchComplete is removed
                                                                                   // then.
                                                                                   tempCameras.Clear();
                                                                               });
    }
}
