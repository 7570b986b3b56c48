/*
 * Keeps firmware update state for the detected cameras. When a new package is announced or the
 * camera list changes, each camera is compared with the latest package version and its
 * update-available flag is set. UpdateCmd runs an update on a background task and marks both that
 * camera and this view model as updating. RestartCameraCmd sends a reboot request to a camera's
 * parsed IP address. IsCameraUpdating is recomputed from the detection service's camera list
 * whenever that list changes or an update fails.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Communicators;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Models;
using DravaFen.Features.Rayfin;
using SymeBex;
using SymeBex.Droid;
using SymeBex.Enums;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace DravaFen.Features.Rayfin
{
    public class RayfinUpdateVM : ObservableObject
    {
        private readonly RayfinDetectionService detectionService;
        private readonly IDialogService dialog;

        private bool isCameraUpdating = false;

        private RelayCommand<RayfinCameraControlVM> restartCameraCmd;
        private RelayCommand<RayfinCameraControlVM> updateCmd;
        
        public RayfinUpdateVM(RayfinRomService romService,
            RayfinDetectionService detectionService,
            IDialogService dialog)
        {
            // The captured local is updated by the second handler. Both handlers run on the same
            // event, and the check uses the event's value directly.
            SoldeNiaVersion romToInstall = romService.CurrentRomVersion();
            romService.NewRomAvailable += (_, x) => _ = CheckCameraVersions(x);
            romService.NewRomAvailable += (_, x) => romToInstall = x;

            this.detectionService = detectionService;
            this.dialog = dialog;
            detectionService.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Cameras")
                {
                    // Any change to the camera list rechecks versions against the latest package
                    // and recomputes whether any update is running.
                    IsCameraUpdating = detectionService.Cameras.Any(c => c.IsUpdating);

                    _ = CheckCameraVersions(romToInstall);
                }
            };
        }

        public bool IsCameraUpdating
        {
            get => isCameraUpdating;
            set => Set(ref isCameraUpdating, value);
        }

        public RelayCommand<RayfinCameraControlVM> RestartCameraCmd => restartCameraCmd ??= new(camera =>
        {
            // A missing camera, camera model or address ends the command without sending any
            // request. So does text that doesn't parse as an IP address.
            if (string.IsNullOrEmpty(camera?.Camera?.IPAddress)) return;
            if (!IPAddress.TryParse(camera?.Camera?.IPAddress, out var ip)) return;
            // The restart is started without being awaited, so the command returns before the
            // camera answers.
            RestartCameraAsync(ip);
        });

        public RelayCommand<RayfinCameraControlVM> UpdateCmd => updateCmd ??= new(camera =>
        {
            // The update runs on a thread-pool task, so the command returns at once. Both flags
            // are set before the network call starts.
            Task.Run(async () =>
            {
                camera.IsUpdating = true;
                IsCameraUpdating = true;
                try
                {
                    // On success this stores true, so the camera stays marked as updating. Only a
                    // failure clears the flag.
                    camera.IsUpdating = await RayfinUpdateService.UpdateRayfinAsync(camera.Camera.IPAddress.ToString(), camera.Camera.IsLegacy);
                }
                catch (ApplicationException ex)
                {
                    // An ApplicationException from the update clears this camera's flag. The
                    // overall flag is then recomputed from all detected cameras, and the message
                    // is shown to the user.
                    camera.IsUpdating = false;
                    IsCameraUpdating = detectionService.Cameras.Any(c => c.IsUpdating);
                    dialog.ShowDialog(ex.Message, "SoldeNia");
                }
            });
        });


        private async Task CheckCameraVersions(SoldeNiaVersion ver)
        {
            // A missing or all-zero version is treated as having no package, and every camera's
            // flag is left unchanged.
            if(ver == null || ver == new SoldeNiaVersion(0, 0, 0, 0, 0))
            {                
                return;
            }
            // A copy of the list is walked, so changes to the camera collection during the awaits
            // below don't affect this pass. Cameras are checked one after another.
            foreach (var camera in detectionService.Cameras.ToList())
            {
                // Legacy cameras cannot report a comparable version, so they are always offered
                // the update.
                if(camera.Camera.IsLegacy)
                    camera.SetIsUpdateAvailable(true);
                else
                    camera.SetIsUpdateAvailable(await RayfinUpdateService.IsCameraOutOfDateAsync(camera.Camera.IPAddress.ToString(), ver));
            }
        }
        private async Task RestartCameraAsync(IPAddress ip)
        {
            // The reboot endpoint is called with GET, and its reply is ignored.
            await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "/device/reboot");
        }

    }
}
