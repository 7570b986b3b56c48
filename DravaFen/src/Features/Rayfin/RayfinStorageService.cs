/*
 * Tracks whether the camera stores captures internally or externally and switches the application
 * to match. Setting IsInternal selects the matching picture taker and updates the recording
 * service. Switching to internal also loads the internal recorder and file settings and hides the
 * overlay; switching to external shows the overlay again. When the input stops, storage is forced
 * to external; when the same device comes back, internal storage is restored. A timer polls the
 * device and forces internal mode whenever the device reports an active RDI capture or a
 * recording.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Standard.Interfaces;
using DravaFen.API.Interfaces;
using DravaFen.Features.Recording;
using DravaFen.Features.Stills;
using SymeBex.Attributes;
using SymeBex.Overlay.ViewModels;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Rayfin
{
    [Obfuscation(Exclude = true)]
    public class RayfinStorageService : ObservableObject, ISetting, IId
    {
        private readonly InputMonitorService inputMonitorService;
        private readonly SoldeNiaOverlayVM overlay;
        private readonly PictureSourceSelectionService pictureSourceSelectionService;
        private readonly RayfinFileService rayfinFileService;
        private readonly RecordingSelectionService recordingSelectionService;
        private readonly RestHelper restHelper;
        private int failedPings;
        private bool internalCamera;
        private string previousAddress;
        private RelayCommand<bool> setStorageCmd;
        private bool wasInternal;
        /// <summary>
        /// The interval is 5000 ms. Only the service constructor starts this timer; the JSON
        /// constructor does not.
        /// </summary>
        private System.Timers.Timer statusCheckTimer = new(5000);

        /// <summary>
        /// Used for deserialization. It leaves every service field null, so an instance built this
        /// way only carries Id and IsInternal.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public RayfinStorageService(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public RayfinStorageService(RestHelper restHelper, PictureSourceSelectionService pictureSourceSelectionService, RecordingSelectionService recordingSelectionService, SoldeNiaOverlayVM overlay, InputMonitorService inputMonitorService, RayfinFileService rayfinFileService, int id) : this(id)
        {
            this.restHelper = restHelper;
            this.pictureSourceSelectionService = pictureSourceSelectionService;
            this.recordingSelectionService = recordingSelectionService;
            this.overlay = overlay;
            this.rayfinFileService = rayfinFileService;
            this.inputMonitorService = inputMonitorService;

            inputMonitorService.IsStartedChanged += InputMonitorService_IsStartedChanged;
            statusCheckTimer.Start();
            statusCheckTimer.Elapsed += StatusCheckTimer_Elapsed;
        }

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsInternal
        {
            get => internalCamera;
            set
            {
                // Set returns true only when the value actually changes, so assigning the current
                // value does nothing. On an instance without services, the value is stored and
                // nothing else happens.
                if (Set(ref internalCamera, value))
                {
                    if (pictureSourceSelectionService == null)
                        return;

                    // First throws if no picture taker of the required type is registered.
                    pictureSourceSelectionService.SelectedPictureTaker = internalCamera ? pictureSourceSelectionService.PictureTakers.First(p => p is RayfinInternalStillService) : pictureSourceSelectionService.PictureTakers.First(p => p is RayfinStillService);

                    recordingSelectionService.UseRayfin = value;

                    if (value) // Internal
                    {
                        // Records the active device address when switching to internal, so a later
                        // restart can tell whether the same device is back.
                        previousAddress = (inputMonitorService.SelectedInput as RayfinRTSPInputVM)?.IPAddress;
                        recordingSelectionService.RayfinInternalRecorder.LoadRecordingSettings();
                        rayfinFileService.LoadSettings();

                        overlay?.HideAll();
                    }
                    else
                    {
                        overlay?.ShowAll();
                    }
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public RelayCommand<bool> SetStorageCmd => setStorageCmd ??= new(async (f) =>
        {
            if (f) // Internal
            {
                IsInternal = true;
            }
            else // External
            {
                IsInternal = false;
            }
        });

        /// <summary>
        /// Copies IsInternal from the edited clone only while a Rayfin RTSP input is selected and
        /// started; otherwise the value is dropped.
        /// </summary>
        public async Task ApplySettingsAsync(object clone)
        {
            if (clone is RayfinStorageService storageService && inputMonitorService?.SelectedInput?.IsStarted == true && inputMonitorService.SelectedInput is RayfinRTSPInputVM)
                IsInternal = storageService.IsInternal;
        }

        /// <summary>
        /// e carries the input's new started state; a null value is ignored.
        /// </summary>
        private void InputMonitorService_IsStartedChanged(object sender, bool? e)
        {
            if (e == false)
            {
                // The internal choice is saved before it is cleared, so it can be restored on
                // restart.
                wasInternal = IsInternal;
                IsInternal = false;
            }
            else if (e == true)
            {
                if (inputMonitorService.SelectedInput is not RayfinRTSPInputVM rayfinInput)
                    return;

                // Internal mode returns only if it was on before the stop and the restarted input
                // has the same IP address that was recorded when internal mode was last switched
                // on.
                if (wasInternal && rayfinInput.IPAddress == previousAddress)
                {
                    IsInternal = true;
                }
            }
        }

        /// <summary>
        /// Does its work only while the helper is connected and the selected input is a started
        /// Rayfin RTSP input.
        /// </summary>
        private async void StatusCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!restHelper.IsConnected)
                return;

            if (inputMonitorService.SelectedInput is RayfinRTSPInputVM && inputMonitorService.SelectedInput?.IsStarted == true)
            {
                if (await restHelper.RestGetAsync<string>(@"/device/ping") != "pong")
                {
                    failedPings++;

                    // Three failed pings in a row stop polling. A successful ping resets the
                    // count.
                    if (failedPings >= 3)
                        statusCheckTimer.Stop();
                    return;
                }

                failedPings = 0;

                var isRDIng = await restHelper.RestGetAsync<bool>(@"/still/rdi/isrdiing");
                var isRecording = await restHelper.RestGetAsync<bool>(@"/recording/isrecording");
                var imageFormat = await restHelper.RestGetAsync<string>(@"/still/imageformat");

                // This check only ever forces internal mode; an idle device does not switch
                // storage back to external.
                if (isRDIng || isRecording)
                {
                    IsInternal = true;
                }
            }
        }
    }
}
