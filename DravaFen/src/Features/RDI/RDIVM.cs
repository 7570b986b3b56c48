/*
 * Connects the RDI controls in the UI to RDIService and, when the selected input is a
 * RayfinRTSPInputVM, to the camera's REST interface. The start commands check the picture path
 * and, for that input, the lamp, strobe and exposure settings over REST before asking the service
 * to start. The service's events then set IsRDIing, IsInternalRDIing and ActualRDIRate. A
 * five-second timer pings the camera while the preview runs and shows a dialog after three failed
 * pings in a row. A capture failure can reboot the camera, wait for video and restart the same
 * mode, unless StopRDI has cancelled the shared token first.
 */
namespace DravaFen.Features.RDI
{
    #region Usings

    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Newtonsoft.Json;
    using SoldeNia.Core.Desktop.Messaging.Interfaces;
    using SoldeNia.Standard.Interfaces;
    using DravaFen.API.Interfaces;
    using DravaFen.Features.Rayfin;
    using DravaFen.Features.Stills;
    using SymeBex;
    using SymeBex.Attributes;
    using SymeBex.FenreRia.Services;
    using SymeBex.FenreRia.ViewModels;

    #endregion

    [Obfuscation(Exclude = true)]
    public class RDIVM : ObservableObject, ISetting, IId, IRDI
    {
        #region Fields

        private readonly IDialogService dialogService;
        private readonly InputMonitorService inputMonitor;
        private readonly PathService picturePathService;
        private readonly RayfinPathService rayfinPicturePathService;
        private readonly PreviewVM preview;
        private readonly RestHelper restHelper;
        private readonly RDIService service;
        /// <summary>
        /// Last rate the service reported through ActualRDIRateChanged; it reads 0.5 only until the
        /// first report arrives.
        /// </summary>
        private double actualRDIRate = 0.5;
        private bool isRDI;
        private bool isRDIing;
        private RelayCommand rdiRateDownCmd;
        private RelayCommand rdiRateUpCmd;
        /// <summary>
        /// Requested rate. The up and down commands move it in steps of 0.5, and an image-format
        /// change resets it to 0.5 or 1.5.
        /// </summary>
        private double rdiRate = 0.5;
        private bool restartOnFailure = true;
        private RelayCommand startRDICmd;
        /// <summary>
        /// Fires every 5000 ms on a thread-pool thread to ping the camera. It stops after three
        /// failed pings or when another input is selected, and the preview handler starts it again.
        /// </summary>
        private System.Timers.Timer rayfinRDIStateTimer = new System.Timers.Timer { Interval = 5000 };
        private RelayCommand stopRDICmd;
        /// <summary>
        /// Copied from tokenSource after each start call, so Service_CaptureFailed can see a
        /// StopRDI cancellation while it waits for video.
        /// </summary>
        private CancellationToken token;
        private CancellationTokenSource tokenSource;
        private RelayCommand startInternalRDICmd;
        private RelayCommand stopInternalRDICmd;
        /// <summary>
        /// Counts failed pings in a row. Any "pong" reply resets it to zero, and the dialog appears
        /// once it reaches three.
        /// </summary>
        private int failedPings = 0;

        #endregion

        #region Constructors

        /// <summary>
        /// Used by JSON deserialization, which sets only Id here and restores the persisted
        /// settings through their setters; the RDIRate setter's null-conditional service call lets
        /// it run without a service.
        /// </summary>
        [JsonConstructor]
        public RDIVM(int id)
        {
            this.Id = id;
        }

        public RDIVM(IDialogService dialogService, RDIService service, PathService picturePathService, RayfinPathService rayfinPicturePathService, int id, RestHelper restHelper, InputMonitorService inputMonitor, PreviewVM preview, RayfinControlVM rayfinControl)
            : this(id)
        {
            this.service = service;
            this.picturePathService = picturePathService;
            this.rayfinPicturePathService = rayfinPicturePathService;
            this.dialogService = dialogService;
            this.restHelper = restHelper;
            this.inputMonitor = inputMonitor;
            this.preview = preview;
            service.IsRDIingChanged += this.Service_IsRDIingChanged;
            service.ActualRDIRateChanged += this.Service_ActualRDIRateChanged;
            service.CaptureFailed += this.Service_CaptureFailed;
            service.RDIPictureSaved += this.Service_RDIPictureSaved;
            // A true value from ImageFormatChanged sets 0.5 and false sets 1.5. Going through
            // RDIRate forwards the value to the service and refreshes both rate commands.
            rayfinControl.ImageFormatChanged += (_, e) => RDIRate = e ? 0.5 : 1.5;
            preview.IsStartedChanged += PreviewVM_IsStartedChanged;
            this.rayfinRDIStateTimer.Start();
            this.rayfinRDIStateTimer.Elapsed += this.RayfinRDIStateTimer_Elapsed;
        }

        #endregion

        #region Events

        public event EventHandler InternalRayfinPictureSaved;

        #endregion

        #region Properties

        [JsonIgnore]
        public double ActualRDIRate
        {
            get
            {
                return this.actualRDIRate;
            }

            private set
            {
                this.Set("ActualRDIRate", ref this.actualRDIRate, value);
            }
        }

        [JsonIgnore]
        public bool IsInternalRDIing { get; private set; }

        [PrimaryKey]
        public int Id { get; set; }

        #endregion

    #region Events

        public event EventHandler<bool> IsRDIChanged;

        public event EventHandler<bool> IsRDIingChanged;

        #endregion

        #region Properties

        public bool IsRDI
        {
            get
            {
                return this.isRDI;
            }

            set
            {
                // IsRDIChanged is raised on every assignment, even one that leaves the value
                // unchanged, because the Invoke does not depend on Set's result.
                Set("IsRDI", ref this.isRDI, value);
                this.IsRDIChanged?.Invoke(this, value);
            }
        }

        [JsonIgnore]
        public bool IsRDIing
        {
            get
            {
                return this.isRDIing;
            }

            private set
            {
                // As with IsRDI, IsRDIingChanged fires on every assignment, not only on a change.
                Set("IsRDIing", ref this.isRDIing, value);
                this.IsRDIingChanged?.Invoke(this, value);
            }
        }

        public double RDIRate
        {
            get
            {
                return this.rdiRate;
            }

            set
            {
                // Set returns true only when the value actually changed, so the service and the
                // command states are updated only then; the setter itself does not clamp the
                // value.
                if (this.Set("RDIRate", ref this.rdiRate, value))
                {
                    this.service?.SetRDIRate(this.rdiRate);
                    this.RDIRateDownCmd.RaiseCanExecuteChanged();
                    this.RDIRateUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public RelayCommand RDIRateDownCmd
        {
            get
            {
                // Enabled only above 0.5. From 1.0 one step gives 0.5, and the command then
                // disables itself through RaiseCanExecuteChanged in the RDIRate setter.
                return this.rdiRateDownCmd ?? (this.rdiRateDownCmd = new RelayCommand(() => RDIRate -= 0.5, () => RDIRate > 0.5));
            }
        }

        [JsonIgnore]
        public RelayCommand RDIRateUpCmd
        {
            get
            {
                // Enabled only below 10. From 9.5 one step gives 10, the highest value these
                // commands reach.
                return this.rdiRateUpCmd ?? (this.rdiRateUpCmd = new RelayCommand(() => RDIRate += 0.5, () => RDIRate < 10));
            }
        }

        public bool RestartOnFailure
        {
            get
            {
                return this.restartOnFailure;
            }

            set
            {
                this.Set("RestartOnFailure", ref this.restartOnFailure, value);
            }
        }

        [JsonIgnore]
        public RelayCommand StartRDICmd
        {
            get
            {
                // RelayCommand takes an Action, so the async lambda runs as async void and Execute
                // returns before StartRDI finishes.
                return this.startRDICmd ?? (this.startRDICmd = new RelayCommand(async () => await this.StartRDI()));
            }
        }

        [JsonIgnore]
        public RelayCommand StartInternalRDICmd
        {
            get
            {
                return this.startInternalRDICmd ?? (this.startInternalRDICmd = new RelayCommand(async () => await this.StartInternalRDI()));
            }
        }

        [JsonIgnore]
        public RelayCommand StopInternalRDICmd
        {
            get
            {
                return this.stopInternalRDICmd ?? (this.stopInternalRDICmd = new RelayCommand(() => this.StopInternalRDI()));
            }
        }

        [JsonIgnore]
        public RelayCommand StopRDICmd
        {
            get
            {
                return this.stopRDICmd ?? (this.stopRDICmd = new RelayCommand(() => this.StopRDI()));
            }
        }

        /// <summary>
        /// Copies the three persisted settings from another RDIVM through their setters, so a rate
        /// change reaches the service and IsRDIChanged fires. A clone that is not an RDIVM leaves
        /// clonedRDIVM null, and the first property read throws.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            RDIVM clonedRDIVM = clone as RDIVM;

            this.RDIRate = clonedRDIVM.RDIRate;
            this.IsRDI = clonedRDIVM.IsRDI;
            this.RestartOnFailure = clonedRDIVM.RestartOnFailure;

            return Task.CompletedTask;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs only while a RayfinRTSPInputVM is selected and the preview is started. A reply
        /// other than "pong", or any exception, counts as one failure. Example: failures at 5, 10
        /// and 15 seconds raise the count to 3, show the dialog and stop this timer until the
        /// preview handler starts it again.
        /// </summary>
        private async void RayfinRDIStateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.inputMonitor.SelectedInput is RayfinRTSPInputVM && this.preview.IsStarted)
            {
                try
                {
                    var res = await this.restHelper.RestGetAsync<string>("/device/ping");
                    if (res != "pong")
                        this.failedPings++;
                    else
                        this.failedPings = 0;
                }
                catch
                {
                    this.failedPings++;
                }

                if (this.failedPings >= 3)
                {
                    this.dialogService.Show("The Rayfin is not responding. Please power cycle the camera.", "SoldeNia", MessageBoxButton.OK);
                    this.rayfinRDIStateTimer.Stop();
                }

                // State is refreshed only after a successful ping. The returned task is not
                // awaited, so the tick ends before the refresh completes.
                if (this.failedPings == 0)
                    this.service.GetStateAsync();
            }
        }

        /// <summary>
        /// Mirrors StartRDI but uses the "Still" path check and always treats the input as the
        /// camera. IsInternalRDIing is set before any check, so an early return still leaves it
        /// true until the service reports otherwise.
        /// </summary>
        public async Task StartInternalRDI()
        {
            this.IsInternalRDIing = true;
            if (!this.rayfinPicturePathService.IsPathValid("Still", out string message))
            {
                this.dialogService.Show(message, "SoldeNia", MessageBoxButton.OK);
                return;
            }

            // Acts as a toggle: while RDI is running, a start request stops the internal run
            // instead.
            if (this.IsRDIing)
            {
                this.StopInternalRDICmd?.Execute(null);
                return;
            }

            bool isLedOn = await this.restHelper.RestGetAsync<bool>("/led/lamp/ison");
            bool isFlashOn = await this.restHelper.RestGetAsync<bool>("/led/strobe/isenabled");
            // Having the lamp on and the strobe enabled together blocks the start; either one
            // alone is allowed.
            if (isLedOn && isFlashOn)
            {
                this.dialogService.Show("Rapid Digital Imaging can not be conducted with both the lamp turned on and the strobe enabled. Please disable one before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            bool isManualExposure = !(await this.restHelper.RestGetAsync<bool>("/exposure/isauto"));
            int strobe = await this.restHelper.RestGetAsync<int>("/exposure/strobecompensation");

            // Strobe compensation only blocks auto exposure with the strobe enabled. Auto
            // exposure, strobe on and compensation -1 is refused, while manual exposure with the
            // same values goes ahead.
            if (!isManualExposure && isFlashOn && strobe != 0)
            {
                this.dialogService.Show("Rapid Digital Imaging is incompatible with Strobe Compensation. Please set Strobe Compensation to 0 before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            // The token source is replaced right after the service call, whatever the result, so
            // Service_CaptureFailed always sees a fresh, uncancelled token.
            string result = await this.service.StartInternalRDIAsync();
            this.tokenSource = new CancellationTokenSource();
            this.token = this.tokenSource.Token;

            // Only these two exact service replies are shown to the user; any other reply is
            // ignored here.
            if (result == "Storage is full. Cannot start RDI" || result == "You cannot take a still while recording 4K")
            {
                await Console.Out.WriteLineAsync(result);
                this.dialogService.Show(result, "SoldeNia", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// A non-camera input starts right after the path check, with no REST queries. A camera
        /// input goes through the same lamp, strobe and exposure checks as StartInternalRDI.
        /// </summary>
        public async Task StartRDI()
        {
            this.IsInternalRDIing = false;
            if (!this.picturePathService.IsPathValid(out string message))
            {
                this.dialogService.Show(message, "SoldeNia", MessageBoxButton.OK);
                return;
            }

            // A second start request while RDI is running stops it instead.
            if (this.IsRDIing)
            {
                this.StopRDICmd?.Execute(null);
                return;
            }

            if (!(this.inputMonitor.SelectedInput is RayfinRTSPInputVM))
            {
                await this.service.StartRDIAsync();
                return;
            }

            bool isLedOn = await this.restHelper.RestGetAsync<bool>("/led/lamp/ison");
            bool isFlashOn = await this.restHelper.RestGetAsync<bool>("/led/strobe/isenabled");
            if (isLedOn && isFlashOn)
            {
                this.dialogService.Show("Rapid Digital Imaging can not be conducted with both the lamp turned on and the strobe enabled. Please disable one before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            bool isManualExposure = !(await this.restHelper.RestGetAsync<bool>("/exposure/isauto"));
            int strobe = await this.restHelper.RestGetAsync<int>("/exposure/strobecompensation");
            if (!isManualExposure && isFlashOn && strobe != 0)
            {
                this.dialogService.Show("Rapid Digital Imaging is incompatible with Strobe Compensation. Please set Strobe Compensation to 0 before starting RDI.", "SoldeNia", MessageBoxButton.OK);
                return;
            }

            await this.service.StartRDIAsync();

            // A new token is created after the start so that a later StopRDI can cancel the
            // recovery loop in Service_CaptureFailed.
            this.tokenSource = new CancellationTokenSource();
            this.token = this.tokenSource.Token;
        }
        public void StopInternalRDI()
        {
            this.service.StopInternalRDI();
        }

        public void StopRDI()
        {
            // Cancelling before the stop makes a pending capture-failure recovery quit at its next
            // check instead of restarting RDI.
            this.tokenSource?.Cancel();
            this.service.StopRDI();
        }

        /// <summary>
        /// Reacts only for a camera input that has video. The first saved picture turns IsRDI on,
        /// and every saved picture raises InternalRayfinPictureSaved.
        /// </summary>
        private async void Service_RDIPictureSaved(object sender, EventArgs e)
        {
            if (this.inputMonitor.SelectedInput is RayfinRTSPInputVM v)
            {
                if (!v.HasVideo)
                    return;

                if (!this.IsRDI)
                    this.IsRDI = true;

                this.InternalRayfinPictureSaved?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Ignores the new started value and looks only at the selected input. Any other input
        /// stops both timers and RDI; a camera input refreshes state and resumes the ping timer.
        /// </summary>
        private void PreviewVM_IsStartedChanged(object sender, bool? e)
        {
            if (inputMonitor.SelectedInput is not RayfinRTSPInputVM)
            {
                this.rayfinRDIStateTimer.Stop();
                this.service.RDIInternalActualRateTimer.Stop();
                this.StopRDICmd.Execute(null);
                return;
            }

            if (this.inputMonitor.SelectedInput is RayfinRTSPInputVM)
            {
                this.service.GetStateAsync();
                this.rayfinRDIStateTimer.Start();
            }
        }

        private void Service_ActualRDIRateChanged(object sender, double e)
        {
            this.ActualRDIRate = e;
        }

        /// <summary>
        /// With RestartOnFailure on and a camera input, this logs the failure, asks the camera to
        /// reboot, shows a notice and waits for video, then restarts whichever mode
        /// IsInternalRDIing records. The input is captured once, so the wait keeps watching the
        /// same object even if the selection changes.
        /// </summary>
        private async void Service_CaptureFailed(object sender, string e)
        {
            var input = this.inputMonitor.SelectedInput;

            if (input is RayfinRTSPInputVM &&
                RestartOnFailure)
            {
                SoldeNiaLogger.Instance.Write($"{DateTime.Now},RDI Failed,{e}", "log.csv", "./log/");
                await this.restHelper.RestGetAsync("/device/reboot");
                // ShowDialog blocks until dismissed, so it runs on a separate task and the
                // recovery goes on without waiting for the user.
                _ = Task.Run(() =>
                {
                    this.dialogService.ShowDialog("The camera is performing a quick self-recovery to ensure optimal performance. This process will take approximately 40 seconds. SoldeNia is committed to enhancing reliability and is working towards a solution in a future update.", "SoldeNia", MessageBoxButton.OK);
                });
                // After the first 10 s, video is checked every 5 s. If it returns at 22 s, the
                // loop sees it at 25 s and restarts RDI. The loop bails when the input stops or
                // StopRDI has cancelled the token.
                await Task.Delay(TimeSpan.FromSeconds(10));
                while (!(input as RayfinRTSPInputVM).HasVideo)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    if ((input as RayfinRTSPInputVM).IsStarted == false || this.token.IsCancellationRequested == true)
                    {
                        SoldeNiaLogger.Instance.Write($"{DateTime.Now},Input stopped bail!", "log.csv", "./log/");
                        return;
                    }
                }

                if (this.IsInternalRDIing)
                    await this.service.StartInternalRDIAsync();
                else
                {
                    await this.service.StartRDIAsync();
                }

                SoldeNiaLogger.Instance.Write($"{DateTime.Now},RDI Restarted", "log.csv", "./log/");
                // After the restart, the failure text is also written to the Windows event log
                // under the source name shown.
                EventLog.WriteEntry("SoldeNia Rayfin RDI",
                                    e,
                                    EventLogEntryType.Error);
                return;
            }

            // Without RestartOnFailure, the user only gets a blocking dialog.
            if (this.inputMonitor.SelectedInput is RayfinRTSPInputVM &&
                !RestartOnFailure)
            {
                this.dialogService.ShowDialog("The camera has encountered an internal error, please restart the camera, and enable Restart on Failure to do this automatically in the future. SoldeNia are working towards a solution that will be released in a free future update.", "SoldeNia", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// IsInternalRDIing is taken from the service on every change, overriding the value that
        /// StartRDI or StartInternalRDI set.
        /// </summary>
        private void Service_IsRDIingChanged(object sender, bool e)
        {
            this.IsRDIing = e;
            this.IsInternalRDIing = this.service.IsInternalRDI;
        }

        #endregion
    }
}
