/*
 * Keeps a WPF view model in step with one camera controlled over HTTP through RestHelper. UI
 * commands send single GET requests for exposure, strobe compensation, ISO, shutter, focus and
 * zoom steps, and most of them write the camera's reply back into a property through the
 * dispatcher. Setters of bounded values raise CanExecuteChanged, so the step buttons switch on and
 * off as the reported value moves. Full state arrives through ApplyStateAsync as a RayfinState
 * keyed "section.Property", and exposure or lens sections are refreshed by posting section names
 * to /state/partial. Mono mode, image format and JPEG quality flow the other way, through a
 * PropertyChanged handler the constructor attaches to the object itself.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// One instance per camera, identified by Id, which carries the PrimaryKey attribute. Most
    /// public properties are marked JsonIgnore, so Json.NET serialization of this object writes
    /// only Id, Nickname and ResetCameraOnFailure.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class RayfinControlVM : ObservableObject, ISetting, IId
    {
        /// <summary>
        /// Shows the message boxes that follow a restart, a capture reinitialization or a nickname
        /// change.
        /// </summary>
        private readonly IDialogService dialogService;
        /// <summary>
        /// Replies and state reads assign properties through dispatcher.Invoke, so PropertyChanged
        /// and CanExecuteChanged are raised from the dispatcher's context and not from wherever the
        /// awaited request resumed.
        /// </summary>
        private readonly IDispatcher dispatcher;
        private bool isScriptRunning;
        private RelayCommand<int> afModeCmd;
        private RelayCommand exposureDownCmd;
        private int exposureStops;
        private RelayCommand exposureStopsDownCmd;
        private RelayCommand exposureStopsUpCmd;
        private RelayCommand exposureUpCmd;
        private float exposureValue;
        /// <summary>
        /// Sent as the first segment of the focus limit path in AFLimitAsync. It starts at 511 and
        /// changes only through the public FarLimit setter.
        /// </summary>
        private int farLimit = 511;
        private RelayCommand focusFarCmd;
        private RelayCommand focusFarFasterCmd;
        private string focusLimit;
        private RelayCommand focusNearCmd;
        private RelayCommand focusNearFasterCmd;
        private float focusValue;
        private bool isBusy;
        private bool isFocusBusy;
        private bool isLiveTransfer = true;
        private bool isManualExposure;
        private bool isManualFocus;
        private int iso;
        private RelayCommand isoDownCmd;
        private RelayCommand isoUpCmd;
        /// <summary>
        /// Defaults to 90. Because Set raises PropertyChanged only on a change, a state reporting
        /// 90 sends no quality request.
        /// </summary>
        private int jpegQuality = 90;
        private RelayCommand reinitializeCameraCmd;
        private bool resetCameraOnFailure = true;
        private RelayCommand resetShutterLimitCmd;
        private RelayCommand restartCameraCmd;
        /// <summary>
        /// Every request to the camera passes through this helper, and each call here passes the
        /// same 10000 argument.
        /// </summary>
        private RestHelper restHelper;
        private RelayCommand<bool> setExposureCmd;
        private RelayCommand<int> setExposureValueCmd;
        private RelayCommand<bool> setFocusCmd;
        private RelayCommand setShutterLimitCmd;
        private RelayCommand shutterDownCmd;
        private long shutterLimit;
        private RelayCommand shutterLimitDownCmd;
        private RelayCommand shutterLimitUpCmd;
        /// <summary>
        /// Holds the value read from the "shutter.ShutterNanoseconds" key or returned by a shutter
        /// step. The shutter commands use it for their enable checks.
        /// </summary>
        private long shutterSpeed;
        private RelayCommand shutterUpCmd;
        private RelayCommand zoomInCmd;
        private RelayCommand zoomOutCmd;
        private int zoomValue;
        private bool isMonoEnabled;
        private RelayCommand<bool> setJpegImageFormatCmd;
        private RelayCommand<int> setJpegQualityCmd;
        private RelayCommand setNicknameCmd;
        private RelayCommand toggleShutterCmd;
        private bool isAFRegionEnabled = true;
        private bool isJpeg = true;
        private float maxFocus;
        private float maxZoom;
        /// <summary>
        /// Filled from "focus.NearLimit" on the initial state or from the AFModeCmd parameter, then
        /// sent as the last segment of the focus limit path.
        /// </summary>
        private int nearLimit;
        private bool isShutterLocked;
        /// <summary>
        /// Compared with "FCB" to choose focus and zoom limits and whether focus and zoom steps
        /// show a busy flag. It is read directly by the step methods and through LensType
        /// elsewhere, and both hold the same value.
        /// </summary>
        private string lensType;
        private string nickname;

        /// <summary>
        /// The three labels stay in a fixed order: full range, near end, far end. FocusLimit holds
        /// the selected label and starts at the first.
        /// </summary>
        [JsonIgnore]
        public List<string> FocusRange { get; } = new List<string>();

        /// <summary>
        /// Stores the REST helper, dispatcher and dialog service, fills FocusRange, and subscribes
        /// to its own PropertyChanged. The handler is attached last, so setting FocusLimit during
        /// construction sends no request.
        /// </summary>
        public RayfinControlVM(IDispatcher dispatcher, IDialogService dialogService, RestHelper restHelper, int id)
        {
            this.dispatcher = dispatcher;
            this.dialogService = dialogService;
            this.restHelper = restHelper;
            this.Id = id;

            FocusRange.Add("Full Range");
            FocusRange.Add("Near End");
            FocusRange.Add("Far End");
            // FocusLimit starts as "Full Range", the first entry in FocusRange.
            FocusLimit = FocusRange.FirstOrDefault();

            // Pushes mono, image format and JPEG quality changes to the camera without awaiting.
            // Set only raises PropertyChanged when the value differs, so ApplyStateAsync sends a
            // request only when the camera reports a value different from the one held here.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(IsMonoEnabled))
                {
                    // bool formats as "True" or "False", so enabling mono requests
                    // "/still/ismonoenabled/True".
                    _ = restHelper.RestGetAsync($"/still/ismonoenabled/{IsMonoEnabled}", 10000);
                }

                if (e.PropertyName == nameof(IsJpeg))
                {
                    // Only two formats are sent: "jpeg" when IsJpeg is true and "raw" otherwise.
                    if (IsJpeg)
                    {
                        _ = restHelper.RestGetAsync("/still/imageformat/jpeg", 10000);
                    }
                    else
                    {
                        _ = restHelper.RestGetAsync("/still/imageformat/raw", 10000);
                    }
                }

                if (e.PropertyName == nameof(JPEGQuality))
                {
                    try
                    {
                        // The quality is formatted as a plain integer, so 90 requests
                        // "/still/jpegquality/90".
                        _ = restHelper.RestGetAsync($"/still/jpegquality/{JPEGQuality}", 10000);
                    }
                    catch
                    {

                    }
                }
            };
        }

        [JsonIgnore]
        public bool IsScriptRunning
        {
            get => isScriptRunning;
            private set => Set(nameof(IsScriptRunning), ref isScriptRunning, value);
        }

        /// <summary>
        /// The parameter replaces NearLimit before the request. FarLimit keeps whatever value it
        /// already holds.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<int> AFModeCmd =>
            afModeCmd ??= new RelayCommand<int>(async (near) =>
            {
                NearLimit = near;
                await AFLimitAsync();
            });

        /// <summary>
        /// Together with ExposureUpCmd this keeps EV steps inside -12 to 12. At exactly -12, Down
        /// is disabled and Up is still enabled.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureDownCmd =>
            exposureDownCmd ??= new RelayCommand(async () => await ExposureDownAsync(), () => exposureValue > -12);

        [JsonIgnore]
        public int ExposureStops
        {
            get => exposureStops;
            set
            {
                // CanExecute on these commands reads the backing field, so each setter must raise
                // CanExecuteChanged whenever its value actually changes.
                if (Set(nameof(ExposureStops), ref exposureStops, value))
                {
                    ExposureStopsDownCmd.RaiseCanExecuteChanged();
                    ExposureStopsUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Strobe compensation steps are limited to 0 to 15. For example, a reply of 15 disables Up
        /// and leaves Down enabled.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ExposureStopsDownCmd =>
            exposureStopsDownCmd ??= new RelayCommand(async () => await ExposureStopsDownAsync(), () => exposureStops > 0);

        [JsonIgnore]
        public RelayCommand ExposureStopsUpCmd =>
            exposureStopsUpCmd ??= new RelayCommand(async () => await ExposureStopsUpAsync(), () => exposureStops < 15);

        [JsonIgnore]
        public RelayCommand ExposureUpCmd =>
            exposureUpCmd ??= new RelayCommand(async () => await ExposureUpAsync(), () => exposureValue < 12);

        [JsonIgnore]
        public float ExposureValue
        {
            get => exposureValue;
            set
            {
                if (Set(nameof(ExposureValue), ref exposureValue, value))
                {
                    ExposureUpCmd.RaiseCanExecuteChanged();
                    ExposureDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public int FarLimit
        {
            get => farLimit;
            set => Set(nameof(FarLimit), ref farLimit, value);
        }

        /// <summary>
        /// Both far-step commands stay enabled while focus is above 0.1, the same floor that
        /// SetFocusValueAsync clamps to.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusFarCmd =>
            focusFarCmd ??= new RelayCommand(async () => await FocusFarAsync(), () => focusValue > 0.1f);

        [JsonIgnore]
        public RelayCommand FocusFarFasterCmd =>
            focusFarFasterCmd ??= new RelayCommand(async () => await FocusFarFasterAsync(), () => focusValue > 0.1f);

        [JsonIgnore]
        public string FocusLimit
        {
            get => focusLimit;
            set => Set(nameof(FocusLimit), ref focusLimit, value);
        }

        /// <summary>
        /// Bounded by maxFocus, which stays 0 until the initial state sets it. Until then both
        /// near-step commands are disabled for any focus value that is 0 or more.
        /// </summary>
        [JsonIgnore]
        public RelayCommand FocusNearCmd =>
            focusNearCmd ??= new RelayCommand(async () => await FocusNearAsync(), () => focusValue < maxFocus);

        [JsonIgnore]
        public RelayCommand FocusNearFasterCmd =>
            focusNearFasterCmd ??= new RelayCommand(async () => await FocusNearFasterAsync(), () => focusValue < maxFocus);

        [JsonIgnore]
        public float FocusValue
        {
            get => focusValue;
            set
            {
                if (Set(nameof(FocusValue), ref focusValue, value))
                {
                    FocusNearCmd.RaiseCanExecuteChanged();
                    FocusFarCmd.RaiseCanExecuteChanged();
                    FocusNearFasterCmd.RaiseCanExecuteChanged();
                    FocusFarFasterCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set from the constructor argument. It is one of the three public properties without
        /// JsonIgnore.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public bool IsBusy
        {
            get => isBusy;
            private set => Set(nameof(IsBusy), ref isBusy, value);
        }

        [JsonIgnore]
        public bool IsFocusBusy
        {
            get => isFocusBusy;
            private set => Set(nameof(IsFocusBusy), ref isFocusBusy, value);
        }

        [JsonIgnore]
        public bool IsLiveTransfer
        {
            get => isLiveTransfer;
            set => Set(nameof(IsLiveTransfer), ref isLiveTransfer, value);
        }

        [JsonIgnore]
        public bool IsManualExposure
        {
            get => isManualExposure;
            set => Set(nameof(IsManualExposure), ref isManualExposure, value);
        }

        [JsonIgnore]
        public bool IsManualFocus
        {
            get => isManualFocus;
            set => Set(nameof(IsManualFocus), ref isManualFocus, value);
        }

        [JsonIgnore]
        public int ISO
        {
            get => iso;
            set
            {
                if (Set(nameof(ISO), ref iso, value))
                {
                    ISODownCmd.RaiseCanExecuteChanged();
                    ISOUpCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// ISO steps are enabled between 50 and 3200. A reply of 50 disables Down, and a reply of
        /// 3200 disables Up.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ISODownCmd =>
            isoDownCmd ??= new RelayCommand(async () => await ISODownAsync(), () => iso > 50);

        [JsonIgnore]
        public RelayCommand ISOUpCmd =>
            isoUpCmd ??= new RelayCommand(async () => await ISOUpAsync(), () => iso < 3200);

        [JsonIgnore]
        public bool IsShutterLocked
        {
            get => isShutterLocked;
            set => Set(nameof(IsShutterLocked), ref isShutterLocked, value);
        }

        [JsonIgnore]
        public bool IsMonoEnabled
        {
            get => isMonoEnabled;
            set => Set(nameof(IsMonoEnabled), ref isMonoEnabled, value);
        }

        [JsonIgnore]
        public bool IsJpeg
        {
            get => isJpeg;
            set
            {
                if (Set(nameof(IsJpeg), ref isJpeg, value))
                {
                    // Raised only when the value actually changes, so repeated state reads with
                    // the same format stay quiet.
                    ImageFormatChanged?.Invoke(this, value);
                }
            }
        }

        [JsonIgnore]
        public int JPEGQuality
        {
            get => jpegQuality;
            set => Set(nameof(JPEGQuality), ref jpegQuality, value);
        }

        [JsonIgnore]
        public string LensType
        {
            get => lensType;
            private set => Set(nameof(LensType), ref lensType, value);
        }

        [JsonIgnore]
        public float MaxFocus
        {
            get => maxFocus;
            private set => Set(nameof(MaxFocus), ref maxFocus, value);
        }

        [JsonIgnore]
        public float MaxZoom
        {
            get => maxZoom;
            private set => Set(nameof(MaxZoom), ref maxZoom, value);
        }

        [JsonIgnore]
        public int NearLimit
        {
            get => nearLimit;
            set => Set(nameof(NearLimit), ref nearLimit, value);
        }

        /// <summary>
        /// Has no JsonIgnore, so it is serialized. SetNicknameCmd sends the value it holds at the
        /// moment the command runs.
        /// </summary>
        public string Nickname
        {
            get => nickname;
            set => Set(nameof(Nickname), ref nickname, value);
        }

        [JsonIgnore]
        public RelayCommand ReinitializeCameraCmd =>
            reinitializeCameraCmd ??= new RelayCommand(async () => await ReinitializeCameraAsync());

        /// <summary>
        /// Defaults to true and, lacking JsonIgnore, is included when the object is serialized.
        /// </summary>
        public bool ResetCameraOnFailure
        {
            get => resetCameraOnFailure;
            set => Set(nameof(ResetCameraOnFailure), ref resetCameraOnFailure, value);
        }

        [JsonIgnore]
        public RelayCommand ResetShutterLimitCmd =>
            resetShutterLimitCmd ??= new RelayCommand(async () => await ResetShutterLimitAsync());

        [JsonIgnore]
        public RelayCommand RestartCameraCmd =>
            restartCameraCmd ??= new RelayCommand(async () => await RestartCameraAsync());

        /// <summary>
        /// The event is raised here on every run. When e differs from IsJpeg, the setter has
        /// already raised it once, so subscribers receive it twice. When e equals IsJpeg, they
        /// receive it once.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> SetJpegImageFormatCmd =>
            setJpegImageFormatCmd ??= new RelayCommand<bool>(async (e) =>
            {
                IsJpeg = e;
                ImageFormatChanged?.Invoke(this, e);
            });

        [JsonIgnore]
        public RelayCommand<bool> SetExposureCmd =>
            setExposureCmd ??= new RelayCommand<bool>(async (e) => await SetExposureAsync(e));

        [JsonIgnore]
        public RelayCommand<int> SetExposureValueCmd =>
            setExposureValueCmd ??= new RelayCommand<int>(async (e) =>
            {
                // Re-reads exposure state afterwards because changing EV can also affect ISO,
                // shutter and the auto flag shown here.
                await SetExposureValueAsync(e);
                await GetExposureStateAsync();
            });

        [JsonIgnore]
        public RelayCommand<bool> SetFocusCmd =>
            setFocusCmd ??= new RelayCommand<bool>(async (f) => await SetFocusAsync(f));

        /// <summary>
        /// Only assigns the property. The request is sent by the constructor's handler, and
        /// choosing the current quality sends nothing.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<int> SetJpegQualityCmd =>
            setJpegQualityCmd ??= new RelayCommand<int>((quality) =>
            {
                JPEGQuality = quality;
            });

        [JsonIgnore]
        public RelayCommand SetNicknameCmd =>
            setNicknameCmd ??= new RelayCommand(async () => await SetNicknameAsync(Nickname));

        [JsonIgnore]
        public RelayCommand SetShutterLimitCmd =>
            setShutterLimitCmd ??= new RelayCommand(async () => await SetShutterLimitAsync());

        /// <summary>
        /// Shutter steps are bounded by 15385 and 33333333: Down is enabled only below the upper
        /// bound and Up only above the lower bound.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterDownCmd =>
            shutterDownCmd ??= new RelayCommand(async () => await ShutterDownAsync(), () => shutterSpeed < 33333333);

        [JsonIgnore]
        public long ShutterLimit
        {
            get => shutterLimit;
            set => Set(nameof(ShutterLimit), ref shutterLimit, value);
        }

        /// <summary>
        /// The limit commands have no enable check, and ShutterLimit is not read from the camera
        /// state. Within this class it changes only through the replies of these two steps.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ShutterLimitDownCmd =>
            shutterLimitDownCmd ??= new RelayCommand(async () => await ShutterLimitDownAsync());

        [JsonIgnore]
        public RelayCommand ShutterLimitUpCmd =>
            shutterLimitUpCmd ??= new RelayCommand(async () => await ShutterLimitUpAsync());

        [JsonIgnore]
        public long ShutterSpeed
        {
            get => shutterSpeed;
            set
            {
                if (Set(nameof(ShutterSpeed), ref shutterSpeed, value))
                {
                    ShutterUpCmd.RaiseCanExecuteChanged();
                    ShutterDownCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public RelayCommand ShutterUpCmd =>
            shutterUpCmd ??= new RelayCommand(async () => await ShutterUpAsync(), () => shutterSpeed > 15385);

        [JsonIgnore]
        public RelayCommand ToggleShutterCmd =>
            toggleShutterCmd ??= new RelayCommand(async () =>
            {
                // The branch is chosen from the cached IsShutterLocked, which reflects the last
                // state read from the camera.
                if (IsShutterLocked)
                {
                    await UnlockShutterAsync();
                }
                else
                {
                    await LockShutterAsync();
                }
            });

        /// <summary>
        /// Compares the integer zoom with the float maxZoom. maxZoom is 0 before the initial state,
        /// so zooming in is disabled until then.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ZoomInCmd =>
            zoomInCmd ??= new RelayCommand(async () => await ZoomInAsync(), () => zoomValue < maxZoom);

        /// <summary>
        /// Zoom out is enabled only above 1, so a rounded zoom of 1 disables it.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ZoomOutCmd =>
            zoomOutCmd ??= new RelayCommand(async () => await ZoomOutAsync(), () => zoomValue > 1);

        [JsonIgnore]
        public int ZoomValue
        {
            get => zoomValue;
            set
            {
                if (Set(nameof(ZoomValue), ref zoomValue, value))
                {
                    ZoomInCmd.RaiseCanExecuteChanged();
                    ZoomOutCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public bool IsAFRegionEnabled
        {
            get => isAFRegionEnabled;
            set => Set(nameof(IsAFRegionEnabled), ref isAFRegionEnabled, value);
        }

        /// <summary>
        /// Raised by the IsJpeg setter when the value changes and by SetJpegImageFormatCmd on every
        /// run. It is not raised by the PropertyChanged handler.
        /// </summary>
        public event EventHandler<bool> ImageFormatChanged;

        /// <summary>
        /// Nothing is applied here. Settings take effect through property setters and commands.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies a full camera state. The method contains no await, so it finishes before
        /// returning its task. It reads the keys off the dispatcher, then assigns all properties in
        /// one dispatcher call, so bindings see one batch of changes per state.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state, bool initial = false)
        {
            // The TryGetValue results are not checked, so whatever the out variable holds after a
            // failed lookup is applied below as if the camera had reported it.
            state.TryGetValue("exposure.ExposureValue", out float ev);
            state.TryGetValue("exposure.IsAutoExposure", out bool isAuto);
            state.TryGetValue("strobecompensation.ExposureStops", out int strobeCompensation);
            state.TryGetValue("iso.ISOValue", out int iso);
            state.TryGetValue("shutter.ShutterNanoseconds", out long ss);
            state.TryGetValue("shutter.IsShutterLocked", out bool locked);
            state.TryGetValue("focus.FocusValue", out float focus);
            state.TryGetValue("lens.ZoomLevel", out float zoom);
            state.TryGetValue("focus.IsAutoFocus", out bool isAutoFocus);
            state.TryGetValue("script.IsScriptExecuting", out bool isScriptExecuting);
            state.TryGetValue("still.IsMonoEnabled", out bool isMono);
            state.TryGetValue("still.ImageFormat", out string imageFormat);
            state.TryGetValue("still.JPEGQuality", out int jpq);

            dispatcher.Invoke(() =>
            {
                // Each setter raises PropertyChanged, and CanExecuteChanged where it applies, only
                // when the value differs. Repeated identical states therefore cause no UI or
                // command updates.
                ExposureValue = ev;
                ShutterSpeed = ss;
                ISO = iso;
                IsShutterLocked = locked;
                ExposureStops = strobeCompensation;
                // The camera reports auto flags, and the view model stores their inverse.
                // "exposure.IsAutoExposure" true becomes IsManualExposure false.
                IsManualExposure = !isAuto;
                FocusValue = focus;
                // Convert.ToInt32 rounds to the nearest integer, and halves go to the even
                // neighbour: 2.5 becomes 2 and 3.5 becomes 4.
                ZoomValue = Convert.ToInt32(zoom);
                IsManualFocus = !isAutoFocus;
                // This is the only place in this class where IsScriptRunning changes.
                IsScriptRunning = isScriptExecuting;
                IsMonoEnabled = isMono;

                // Any reported format other than "raw" is treated as JPEG. An empty string leaves
                // IsJpeg unchanged.
                if (imageFormat != string.Empty)
                {
                    IsJpeg = imageFormat == "raw" ? false : true;
                }

                JPEGQuality = jpq;
            });

            // Lens type, near limit and nickname are read only on the first state. MaxFocus and
            // MaxZoom are derived from the lens type here.
            if (initial)
            {
                state.TryGetValue("lens.LensType", out string lensType);
                state.TryGetValue("focus.NearLimit", out int focusLimit);
                state.TryGetValue("device.Nickname", out string nickname);

                dispatcher.Invoke(() =>
                {
                    LensType = lensType;
                    NearLimit = focusLimit;
                    // An "FCB" lens gives focus up to 15 and zoom up to 20. Any other lens,
                    // including a null type, gives 9.75 and 10. Both stay 0 until this runs, so
                    // FocusNear and ZoomIn cannot execute before the initial state arrives.
                    MaxFocus = LensType == "FCB" ? 15 : 9.75f;
                    MaxZoom = LensType == "FCB" ? 20 : 10;
                    Nickname = nickname;
                });
            }
        }

        /// <summary>
        /// Returns once the camera has replied. The reply value is not used.
        /// </summary>
        public async Task ResetShutterLimitAsync()
        {
            await restHelper.RestGetAsync<long>("/exposure/shutter/limit/reset", 10000);
        }

        /// <summary>
        /// The reboot request is awaited first. If it throws, the exception propagates and no
        /// dialog appears.
        /// </summary>
        public async Task RestartCameraAsync()
        {
            await restHelper.RestGetAsync<long>("/device/reboot", 10000);
            // The dialog opens only after the reboot request completes.
            dialogService.Show("The camera is restarting.", "Deepview", MessageBoxButton.OK);
        }

        public async Task SetAFRegionAsync(Point clickCoordinates)
        {
            // A click sets the autofocus region only while autofocus is active and region
            // selection is enabled. The coordinates are sent exactly as received.
            if (!IsManualFocus && IsAFRegionEnabled)
            {
                await restHelper.RestGetAsync(FormattableString.Invariant($"/lens/focus/region/{clickCoordinates.X}/{clickCoordinates.Y}"), 10000);
            }
        }

        /// <summary>
        /// The switch method sets IsManualExposure locally, then GetExposureStateAsync replaces it
        /// and the other exposure values with what the camera reports.
        /// </summary>
        public async Task SetExposureAsync(bool isManual)
        {
            if (isManual)
            {
                await EnableManualExposureAsync();
            }
            else
            {
                await EnableAutoExposureAsync();
            }

            await GetExposureStateAsync();
        }

        public async Task SetFocusAsync(bool isManual)
        {
            if (isManual)
            {
                await EnableManualFocusAsync();
            }
            else
            {
                await EnableAutoFocusAsync();
            }

            // Re-reads lens and focus state so the mode flag and focus value come from the camera.
            await GetLensStateAsync();
        }

        public async Task SetExposureValueAsync(int value)
        {
            // An int needs no invariant formatting. EV -3 requests "/exposure/ev/-3".
            var result = await restHelper.RestGetAsync<float>($"/exposure/ev/{value}", 10000);
            // The camera may return a fractional EV. It is rounded to a whole value before
            // display.
            dispatcher.Invoke(() => ExposureValue = Convert.ToInt32(result));
        }

        public async Task SetISOAsync(int value)
        {
            // The reply is read as a long and narrowed with Convert.ToInt32, which throws
            // OverflowException for a reply outside the int range.
            var result = await restHelper.RestGetAsync<long>($"/exposure/iso/{value}", 10000);
            dispatcher.Invoke(() => ISO = Convert.ToInt32(result));
        }

        public async Task SetNicknameAsync(string nickname)
        {
            // The nickname is appended to the path exactly as given, and the dialog appears only
            // after the request completes.
            await restHelper.RestGetAsync("/device/nickname/" + nickname, 10000);
            // The camera shows the new nickname only after a restart, which the message asks the
            // user to do.
            dialogService.Show($"Nickname set to: {nickname}\nPlease restart the camera to see this change reflected.", "Deepview", MessageBoxButton.OK);
        }

        public async Task SetShutterAsync(long value)
        {
            var result = await restHelper.RestGetAsync<long>($"/exposure/shutter/{value}", 10000);
            // The reply is already a long, so Convert.ToInt64 returns it unchanged.
            dispatcher.Invoke(() => ShutterSpeed = Convert.ToInt64(result));
        }

        public async Task SetShutterLimitAsync()
        {
            await restHelper.RestGetAsync<long>("/exposure/shutter/limit/set", 10000);
        }

        public async Task SetFocusValueAsync(float value)
        {
            // Math.Clamp throws when its minimum exceeds its maximum, so this needs MaxFocus of at
            // least 0.1. MaxFocus is still 0 before the initial state has been applied.
            value = Math.Clamp(value, 0.1f, MaxFocus);
            // Only an "FCB" lens marks focus as busy during the request. Other lenses never show
            // the busy state.
            IsFocusBusy = lensType == "FCB" ? true : false;
            // Invariant formatting keeps a dot separator, so 4.5 requests "/lens/focus/4.5" even
            // where the culture writes "4,5".
            var result = await restHelper.RestGetAsync<float>(FormattableString.Invariant($"/lens/focus/{value}"), 10000);
            // The camera's reply replaces the requested value, so any clamping done by the camera
            // is reflected here.
            dispatcher.Invoke(() => FocusValue = result);
            // This reset follows the dispatcher update. If the request throws, the line is not
            // reached.
            IsFocusBusy = false;
        }

        /// <summary>
        /// The order matters: the limit is sent first, then capture is restarted, then the exposure
        /// settings are reloaded, each awaited before the next.
        /// </summary>
        private async Task AFLimitAsync()
        {
            // With FarLimit 511 and NearLimit 20, the request is "/lens/focus/limit/511/20".
            await restHelper.RestGetAsync($"/lens/focus/limit/{FarLimit}/{NearLimit}", 10000);
            await restHelper.RestGetAsync("/capture/restart", 10000);
            await restHelper.RestGetAsync("/exposure/loadsettings", 10000);
        }

        /// <summary>
        /// The four switch methods share one pattern. The flag changes only after the request
        /// completes, so a request that throws leaves the flag as it was.
        /// </summary>
        private async Task EnableAutoExposureAsync()
        {
            await restHelper.RestGetAsync("/exposure/auto", 10000);
            IsManualExposure = false;
        }

        private async Task EnableAutoFocusAsync()
        {
            await restHelper.RestGetAsync("/lens/focus/auto", 10000);
            IsManualFocus = false;
        }

        private async Task EnableManualExposureAsync()
        {
            await restHelper.RestGetAsync("/exposure/manual", 10000);
            IsManualExposure = true;
        }

        private async Task EnableManualFocusAsync()
        {
            await restHelper.RestGetAsync("/lens/focus/manual", 10000);
            IsManualFocus = true;
        }

        /// <summary>
        /// The local value moves first so the UI responds at once. GetExposureStateAsync then
        /// overwrites it with what the camera actually reports.
        /// </summary>
        private async Task ExposureDownAsync()
        {
            ExposureValue -= 1.0f;
            await restHelper.RestGetAsync<float>("/exposure/ev/down", 10000);
            await GetExposureStateAsync();
        }

        private async Task ExposureStopsDownAsync()
        {
            // The reply becomes the new stop count directly. Its setter then re-evaluates both
            // stop commands.
            ExposureStops = await restHelper.RestGetAsync<int>("/exposure/strobecompensation/down", 10000);
        }

        private async Task ExposureStopsUpAsync()
        {
            ExposureStops = await restHelper.RestGetAsync<int>("/exposure/strobecompensation/up", 10000);
        }

        private async Task ExposureUpAsync()
        {
            ExposureValue += 1.0f;
            // The reply value is discarded. The EV shown comes from the state read that follows.
            await restHelper.RestGetAsync<float>("/exposure/ev/up", 10000);
            await GetExposureStateAsync();
        }

        /// <summary>
        /// Unlike FocusFarFasterAsync, this asks the camera to take its own far step and shows the
        /// value it returns.
        /// </summary>
        private async Task FocusFarAsync()
        {
            IsFocusBusy = lensType == "FCB" ? true : false;
            var result = await restHelper.RestGetAsync<float>("/lens/focus/far", 10000);
            dispatcher.Invoke(() => FocusValue = result);
            IsFocusBusy = false;
        }

        private async Task FocusFarFasterAsync()
        {
            IsFocusBusy = lensType == "FCB" ? true : false;
            // On this scale "far" lowers the focus value, matching FocusFarCmd's lower bound. With
            // 5.0 the camera is asked for 4.5, and the value it returns replaces FocusValue.
            var result = await restHelper.RestGetAsync<float>(FormattableString.Invariant($"/lens/focus/{FocusValue - 0.5}"), 10000);
            dispatcher.Invoke(() => FocusValue = result);
            IsFocusBusy = false;
        }

        private async Task FocusNearAsync()
        {
            IsFocusBusy = lensType == "FCB" ? true : false;
            var result = await restHelper.RestGetAsync<float>("/lens/focus/near", 10000);
            dispatcher.Invoke(() => FocusValue = result);
            IsFocusBusy = false;
        }

        private async Task FocusNearFasterAsync()
        {
            IsFocusBusy = lensType == "FCB" ? true : false;
            // Steps half a unit toward near. With 5.0 it requests 5.5, and FocusNearCmd stops
            // allowing this once FocusValue reaches MaxFocus.
            var result = await restHelper.RestGetAsync<float>(FormattableString.Invariant($"/lens/focus/{FocusValue + 0.5}"), 10000);
            dispatcher.Invoke(() => FocusValue = result);
            IsFocusBusy = false;
        }

        private async Task GetExposureStateAsync()
        {
            // The section names chosen here decide which keys the reply contains. The six keys
            // read below come from these four sections.
            var requestedArguments = new List<string>() { "exposure", "strobecompensation", "iso", "shutter" };
            // The body is a JSON array of section names, for example
            // ["exposure","strobecompensation","iso","shutter"]. The reply is a flat string map
            // keyed "section.Property".
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(requestedArguments));

            try
            {
                // Both the request and the JSON read sit inside the try, so a thrown error is
                // logged and no exposure property changes.
                var response = await restHelper.RestPostAsync("/state/partial", content, 10000);

                // A non-success reply returns silently and leaves all exposure properties
                // unchanged.
                if (!response.IsSuccessStatusCode) { return; }

                // The reply is read with System.Text.Json as a string-to-string map, and
                // RayfinState wraps it for the typed lookups below.
                var stateDictionary = await response.Content.ReadFromJsonAsync<Dictionary<string,string>>();
                var state = new RayfinState(stateDictionary);

                state.TryGetValue("exposure.ExposureValue", out float ev);
                state.TryGetValue("exposure.IsAutoExposure", out bool isAuto);
                state.TryGetValue("strobecompensation.ExposureStops", out int strobeCompensation);
                state.TryGetValue("iso.ISOValue", out int iso);
                state.TryGetValue("shutter.ShutterNanoseconds", out long ss);
                state.TryGetValue("shutter.IsShutterLocked", out bool locked);

                // Only the six exposure properties are assigned. Focus, zoom, script, image and
                // quality values keep their current values.
                dispatcher.Invoke(() =>
                {
                    ExposureValue = ev;
                    ShutterSpeed = ss;
                    ISO = iso;
                    IsShutterLocked = locked;
                    ExposureStops = strobeCompensation;
                    IsManualExposure = !isAuto;
                });
            }
            catch(Exception e)
            {
                // The message is written to the Windows event log under the given source name, and
                // the exception does not reach the caller.
                EventLog.WriteEntry("RayfinControlVM.GetExposureStateAsync", "Error: " + e.Message);
            }
        }

        private async Task GetLensStateAsync()
        {
            // Requests only the lens and focus sections. This method has no try/catch, so failures
            // propagate to the caller.
            var requestedArguments = new List<string>() { "lens", "focus" };
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(requestedArguments));
            var response = await restHelper.RestPostAsync("/state/partial", content, 10000);

            // A non-success status returns quietly and leaves focus, zoom and focus mode as they
            // were.
            if (!response.IsSuccessStatusCode) { return; }

            var stateDictionary = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            var state = new RayfinState(stateDictionary);

            state.TryGetValue("focus.FocusValue", out float focus);
            state.TryGetValue("lens.ZoomLevel", out float zoom);
            state.TryGetValue("focus.IsAutoFocus", out bool isAutoFocus);

            dispatcher.Invoke(() =>
            {
                FocusValue = focus;
                // Zoom is rounded with Convert.ToInt32 in the same way as in ApplyStateAsync, so
                // 2.5 shows 2 and 3.5 shows 4.
                ZoomValue = Convert.ToInt32(zoom);
                IsManualFocus = !isAutoFocus;
            });
        }

        /// <summary>
        /// The reply replaces ISO, and the setter updates both ISO commands. A reply of 50 disables
        /// ISODownCmd.
        /// </summary>
        private async Task ISODownAsync()
        {
            var result = await restHelper.RestGetAsync<int>("/exposure/iso/down", 10000);
            dispatcher.Invoke(() => ISO = result);
        }

        private async Task ISOUpAsync()
        {
            var result = await restHelper.RestGetAsync<int>("/exposure/iso/up", 10000);
            dispatcher.Invoke(() => ISO = result);
        }

        /// <summary>
        /// Locking the shutter is followed by switching to auto exposure and then re-reading state,
        /// so the lock and exposure flags come from the camera.
        /// </summary>
        private async Task LockShutterAsync()
        {
            // The order is fixed: lock, then switch to auto exposure, then read state. Each
            // request is awaited before the next one is sent.
            await restHelper.RestGetAsync<long>("/exposure/shutter/lock", 10000);
            await EnableAutoExposureAsync();
            await GetExposureStateAsync();
        }

        private async Task ReinitializeCameraAsync()
        {
            // Restarts capture only, not the whole device. RestartCameraAsync reboots the device
            // instead.
            await restHelper.RestGetAsync("/capture/restart", 10000);
            dialogService.Show("The camera is reinitializing.", "Deepview", MessageBoxButton.OK);
        }

        private async Task ShutterDownAsync()
        {
            var result = await restHelper.RestGetAsync<long>("/exposure/shutter/down", 10000);
            // The camera's reply replaces ShutterSpeed, which re-evaluates both shutter step
            // commands.
            dispatcher.Invoke(() => ShutterSpeed = result);
        }

        private async Task ShutterLimitDownAsync()
        {
            var result = await restHelper.RestGetAsync<long>("/exposure/shutter/limit/down", 10000);
            // The reply becomes the displayed limit. Reset and set requests do not update
            // ShutterLimit.
            dispatcher.Invoke(() => ShutterLimit = result);
        }

        private async Task ShutterLimitUpAsync()
        {
            var result = await restHelper.RestGetAsync<long>("/exposure/shutter/limit/up", 10000);
            dispatcher.Invoke(() => ShutterLimit = result);
        }

        private async Task ShutterUpAsync()
        {
            var result = await restHelper.RestGetAsync<long>("/exposure/shutter/up", 10000);
            dispatcher.Invoke(() => ShutterSpeed = result);
        }

        /// <summary>
        /// Unlike LockShutterAsync, this leaves the exposure mode alone and only re-reads the
        /// exposure state.
        /// </summary>
        private async Task UnlockShutterAsync()
        {
            await restHelper.RestGetAsync("/exposure/shutter/unlock", 10000);
            await GetExposureStateAsync();
        }

        /// <summary>
        /// The integer is sent as given. ZoomValue comes from the reply, rounded to the nearest
        /// integer with halves going to even.
        /// </summary>
        public async Task ZoomToAsync(int value)
        {
            var result = await restHelper.RestGetAsync<float>($"/lens/zoom/{value}", 10000);
            dispatcher.Invoke(() => ZoomValue = Convert.ToInt32(result));
        }

        private async Task ZoomInAsync()
        {
            // Only an "FCB" lens marks zoom as busy. The flag is cleared once the camera replies.
            IsBusy = lensType == "FCB" ? true : false;
            var result = await restHelper.RestGetAsync<float>("/lens/zoom/in", 10000);
            dispatcher.Invoke(() => ZoomValue = Convert.ToInt32(result));
            // Cleared only after the rounded reply has been applied, so ZoomInCmd and ZoomOutCmd
            // see the new ZoomValue first.
            IsBusy = false;
        }

        private async Task ZoomOutAsync()
        {
            // Same busy pattern as ZoomInAsync: busy only for an "FCB" lens, cleared once the
            // rounded reply has been applied.
            IsBusy = lensType == "FCB" ? true : false;
            var result = await restHelper.RestGetAsync<float>("/lens/zoom/out", 10000);
            dispatcher.Invoke(() => ZoomValue = Convert.ToInt32(result));
            IsBusy = false;
        }
    }
}
