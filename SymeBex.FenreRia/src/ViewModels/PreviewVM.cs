/*
 * Drives a WPF Direct3D preview image from a media preview object and a set of selectable inputs.
 * The constructor turns on WPF preview output, enables previewing, subscribes to each input's
 * start events and begins previewing any input that is already started. From then on, input start
 * and stop events switch or stop the preview. Frame events hand over a Direct3D surface whose
 * IUnknown pointer is kept, with an extra reference, in pSavedSurfaceIUnk and attached as the back
 * buffer of previewImage, which RefreshPreview publishes as PreviewSource. Start and stop changes
 * of the preview object are mirrored into IsStarted and attach or detach that back buffer on the
 * dispatcher. Framegrabs read one frame from the current input's object and either encode it to
 * bytes or save it to a file, and full screen shows an OutputWindow bound to this view model.
 */
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using System.Collections.Generic;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System;
using SoldeNia.Core.Enums;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Windows;
using SymeBex.FenreRia.Helpers;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Interop;
using GalaSoft.MvvmLight;
using System.IO;
using System.Diagnostics;
using SymeBex.FenreRia.Controls;
using SoldeNia.Core.Interfaces;
using SymeBex.FenreRia.Services;

namespace SymeBex.FenreRia.ViewModels
{
    public class PreviewVM : ObservableObject,
        IFramegrabbable,
        INexusPreview
    {
        #region Fields

        private readonly IDispatcher dispatcher;
        private RelayCommand fullScreenCmd;
        private OutputWindow fullScreenWindow;
        private int id;
        private bool isStarted;
        /// <summary>
        /// Last value sent to PreviewEnable through SetPreviewIsEnabled; the toggle command flips
        /// it.
        /// </summary>
        private bool isPreviewing;
        private Thickness previewButtonMargin;
        private Thickness previewEnhanceMargin;
        /// <summary>
        /// The input most recently passed to StartPreview. It stays set after Stop, so StartAsync
        /// restarts the same input and Input_IsStartedChanged can tell whether a stopping input is
        /// the one on screen.
        /// </summary>
        private IPreviewInput previewObject;
        private Thickness previewPopoutMargin;
        private readonly SoldeNiaImage previewImage = new SoldeNiaImage();
        /// <summary>
        /// IUnknown pointer of the surface currently attached as back buffer, holding one reference
        /// taken with Marshal.AddRef; zero when none is held.
        /// </summary>
        private nint pSavedSurfaceIUnk;
        private RelayCommand<bool> setIsPreviewingCmd;
        private RelayCommand startEnhanceCmd;
        private RelayCommand stopCmd;
        private RelayCommand stopEnhanceCmd;
        private RelayCommand toggleIsPreviewingCmd;
        /// <summary>
        /// Passed to SetBackBuffer as its software-fallback argument whenever the saved surface is
        /// attached.
        /// </summary>
        private bool isSoftwareFallbackEnabled = true;
        /// <summary>
        /// Starts as a separate empty image; RefreshPreview replaces it with previewImage, so
        /// PreviewSource shows no frames until the first refresh.
        /// </summary>
        private SoldeNiaImage previewSource = new();

        #endregion Fields

        #region Events

        public event EventHandler<IMPlugins> IMPluginsChanged;

        public event EventHandler<bool?>? InputIsStartedChanged;

        public event EventHandler<bool>? IsFullScreenChanged;

        public event EventHandler<bool?>? IsStartedChanged;

        #endregion Events

        #region Constructors

        public PreviewVM(SoldeNiaPreview preview, IEnumerable<IPreviewInput> inputs, IDispatcher dispatcher, int id)
        {
            Id = id;
            Preview = preview ?? throw new ArgumentNullException(nameof(preview));
            Inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            // The enhancement service works on previewImage, the same D3DImage that receives
            // frames.
            ImageEnhancementService = new ImageEnhancementService(previewImage, dispatcher);

            // Property values are passed as strings, so true.ToString() sends "True".
            preview.PropsSet("wpf_preview", true.ToString());
            preview.PropsSet("wpf_preview.update", "0");

            // Previewing is enabled before any input is started, so isPreviewing is already true
            // for the first frames.
            SetPreviewIsEnabled(true);

            // Each already started input calls StartPreview in turn, so with several started
            // inputs the last one in the sequence ends up as previewObject.
            foreach (var input in Inputs)
            {
                if (input is not null)
                {
                    input.IsStartedChanged += Input_IsStartedChanged;

                    if (input.IsStarted is true)
                    {
                        StartPreview(input);
                    }
                }
            }

            preview.IsStartedChanged += Preview_IsStartedChanged;

            // Lets the image reattach the saved surface when its front buffer becomes available
            // again.
            previewImage.IsFrontBufferAvailableChanged += PreviewSource_IsFrontBufferAvailableChanged;
        }

        ~PreviewVM()
        {
            foreach (var input in Inputs)
            {
                if (input is not null)
                {
                    input.IsStartedChanged -= Input_IsStartedChanged;
                }
            }
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Commands are created on first access and cached; keepTargetAlive false makes MVVM Light
        /// hold the lambda target by weak reference.
        /// </summary>
        public RelayCommand FullScreenCommand => fullScreenCmd ?? (fullScreenCmd = new RelayCommand(
            execute: () => FullScreen(),
            keepTargetAlive: false));

        public int Id
        {
            get => id;
            set
            {
                id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }
        public ImageEnhancementService ImageEnhancementService { get; private set; }
        public IMPlugins IMPlugins => Preview;
        public IEnumerable<IPreviewInput> Inputs { get; }
        /// <summary>
        /// Has no change notification of its own; the full-screen code raises IsFullScreenChanged
        /// instead.
        /// </summary>
        public bool IsFullScreen { get; set; }

        public bool IsSoftwareFallbackEnabled
        {
            get => isSoftwareFallbackEnabled;
            set => Set(nameof(IsSoftwareFallbackEnabled), ref isSoftwareFallbackEnabled, value);
        }

        public bool IsStarted
        {
            get => isStarted;
            set
            {
                // Set returns true only on an actual change, so IsStartedChanged fires once per
                // transition and not on repeated equal values.
                if (Set(nameof(IsStarted), ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }
        public SoldeNiaPreview Preview { get; }

        public Thickness PreviewButtonMargin
        {
            get => previewButtonMargin;
            set => Set(nameof(PreviewButtonMargin), ref previewButtonMargin, value);
        }

        public Thickness PreviewEnhanceMargin
        {
            get => previewEnhanceMargin;
            set => Set(nameof(PreviewEnhanceMargin), ref previewEnhanceMargin, value);
        }

        public Thickness PreviewPopoutMargin
        {
            get => previewPopoutMargin;
            set => Set(nameof(PreviewPopoutMargin), ref previewPopoutMargin, value);
        }
        public SoldeNiaImage PreviewSource
        {
            get => previewSource;
        }

        public RelayCommand<bool> SetIsPreviewingCmd => setIsPreviewingCmd ??
            (setIsPreviewingCmd = new RelayCommand<bool>(
            execute: SetPreviewIsEnabled,
            keepTargetAlive: false));

        public RelayCommand StartEnhanceCmd => startEnhanceCmd ??
            (startEnhanceCmd = new RelayCommand(
            execute: () => ImageEnhancementService.EnhanceImage(),
            keepTargetAlive: false));

        /// <summary>
        /// Stop runs synchronously inside StopAsync, so the returned task is already complete.
        /// </summary>
        public RelayCommand StopCmd => stopCmd ??
            (stopCmd = new RelayCommand(
            execute: () => StopAsync().ConfigureAwait(false),
            keepTargetAlive: false));

        public RelayCommand StopEnhanceCmd => stopEnhanceCmd ??
            (stopEnhanceCmd = new RelayCommand(
            execute: () => ImageEnhancementService.StopEnhance(),
            keepTargetAlive: false));

        /// <summary>
        /// Flips the stored isPreviewing; the constructor leaves it true, so the first toggle
        /// disables previewing.
        /// </summary>
        public RelayCommand ToggleIsPreviewingCmd => toggleIsPreviewingCmd ??
            (toggleIsPreviewingCmd = new RelayCommand(
            execute: () => SetPreviewIsEnabled(!isPreviewing),
            keepTargetAlive: false));

        #endregion Properties

        #region Methods

        public void FullScreen()
        {
            FullScreen(new OutputWindow());
        }

        public void FullScreen(string screenName)
        {
            FullScreen(new OutputWindow());

            // fullScreenWindow is already assigned here because FullScreen(OutputWindow) uses the
            // synchronous dispatcher.Invoke.
            fullScreenWindow!.MoveToScreen(screenName);
        }

        public string GetFullScreenDispalyName()
        {
            // Empty string when no full-screen window has been shown.
            return this.fullScreenWindow?.MyScreen ?? string.Empty;
        }

        public IMObject GetMObject()
        {
            // Delegates to whichever input StartPreview last recorded.
            return previewObject.GetMObject();
        }

        public IPreviewInput? GetStartedInput()
        {
            // A null IsStarted counts as not started; returns null when no input is started.
            return Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());
        }

        /// <summary>
        /// Refreshes the preview by setting back buffer to IntPtr.Zero and then back to the D3D surface.
        /// </summary>
        public void RefreshPreview()
        {
            // D3DImage accepts back-buffer changes only while locked, so Lock and Unlock bracket
            // both the detach and the reattach.
            previewImage.Lock();
            previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero, IsSoftwareFallbackEnabled);
            previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, pSavedSurfaceIUnk, IsSoftwareFallbackEnabled);
            previewImage.Unlock();

            // PropertyChanged is raised on every refresh, so bindings pick up the image even when
            // the reference is unchanged.
            previewSource = previewImage;
            RaisePropertyChanged(nameof(PreviewSource));
        }

        public Task StartAsync()
        {
            // Restarts the last recorded input synchronously; the returned task is already
            // complete.
            StartPreview(previewObject);
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes snapshot and returns <see cref="byte[]"/> array in desired format.
        /// </summary>
        /// <param name="type">The image type to save as.</param>
        /// <returns>The file as <see cref="byte[]"/>.</returns>
        public byte[] TakeFramegrab(ImageFileTypes type = ImageFileTypes.Png)
        {
            // Only Jpeg maps to JPEG; every other type falls back to PNG.
            ImageFormat format = type == ImageFileTypes.Jpeg
                ? ImageFormat.Jpeg
                : ImageFormat.Png;

            // The current input itself is used as the IMObject that the frame is read from.
            var mObj = previewObject as IMObject;
            mObj.ObjectFrameGet(out MFrame frame, string.Empty);

            using var framegrabBitmap = Helpers.Helpers.MFrame2Bitmap(ref frame);

            using MemoryStream memoryStream = new MemoryStream();
            framegrabBitmap.Save(memoryStream, format);
            
            // The bytes are copied out before the frame is released.
            var returnValue = memoryStream.ToArray();

            // The frame is released only after the bitmap built from it has been encoded.
            frame.FrameRelease();
            Marshal.ReleaseComObject(frame);

            return returnValue;
        }

        /// <summary>
        /// The default overload encodes PNG on the thread pool.
        /// </summary>
        public Task<byte[]> TakeFramegrabAsync() => Task.Run(() => TakeFramegrab());

        /// <summary>
        /// Takes snapshot and returns <see cref="byte[]"/> array in desired format.
        /// </summary>
        /// <param name="type">Desired <see cref="byte[]"/> image format.</param>
        public Task<byte[]> TakeFramegrabAsync(ImageFileTypes type) => Task.Run(() => TakeFramegrab(type));

        /// <summary>
        /// Takes snapshot and saves to desired pat as format provided by extension in path.
        /// </summary>
        /// <param name="path">File path to save as.</param>
        /// <returns>True if successfully saved.</returns>
        public async Task<bool> TakeFramegrabAsync(string path) => await TakeFramegrabAsync(path, previewObject as IMObject);

        /// <summary>
        /// Takes snapshot and saves to desired pat as format provided by extension in path.
        /// </summary>
        /// <param name="path">File path to save as.</param>
        /// <param name="captureObject">The <see cref="IMObject"/> to capture; otherwise, current object.</param>
        /// <returns>True if successfully saved.</returns>
        public async Task<bool> TakeFramegrabAsync(string path, IMObject captureObject) => 
            await Task.Run(() =>
            {
                // Any failure, including a null capture object or a save error, is reported as
                // false instead of being thrown.
                try
                {
                    captureObject.ObjectFrameGet(out MFrame frame, string.Empty);

                    frame.FrameVideoSaveToFile(path);

                    frame.FrameRelease();
                    Marshal.ReleaseComObject(frame);

                    return true;
                }
                catch
                {
                    return false;
                }
            });

        /// <summary>
        /// Runs synchronously on the UI thread; each call replaces fullScreenWindow with the new
        /// window.
        /// </summary>
        private void FullScreen(OutputWindow window)
        {
            dispatcher.Invoke(new Action(() =>
            {
                fullScreenWindow = window;
                // The window's bindings resolve against this view model.
                fullScreenWindow.DataContext = this;
                fullScreenWindow.Show();
                fullScreenWindow.WindowState = WindowState.Maximized;
                // When the user closes the window, IsFullScreen is reset and false is reported
                // through IsFullScreenChanged.
                fullScreenWindow.UserClosed += (s, e) =>
                {
                    IsFullScreen = false;
                    IsFullScreenChanged?.Invoke(this, IsFullScreen);
                };
                IsFullScreen = true;
                IsFullScreenChanged?.Invoke(this, IsFullScreen);
            }));
        }

        /// <summary>
        /// Example: while input A is previewed, a stop from input B does nothing, but a stop from A
        /// stops the preview and forwards A's value through InputIsStartedChanged.
        /// </summary>
        private void Input_IsStartedChanged(object? sender, bool? e)
        {
            var preview = sender as IPreviewInput;

            // Any input reporting true takes over the preview, even while another input is being
            // shown.
            if (e is true)
            {
                StartPreview(preview);
            }
            else
            {
                // Stops only for the input currently on screen; a null or false state from other
                // inputs is ignored.
                if (preview == previewObject)
                {
                    Stop();
                    InputIsStartedChanged?.Invoke(this, e);
                }
            }
        }

        /// <summary>
        /// Acts only on "wpf_nextframe", whose event object's IUnknown is used as the
        /// IDirect3DSurface9 back buffer.
        /// </summary>
        private void MPreview_OnEvent(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            if (bsEventName == "wpf_nextframe")
            {
                var refreshPreview = true;
                // GetIUnknownForObject adds a reference, which is released below once the pointer
                // has been compared and copied.
                var unknown = Marshal.GetIUnknownForObject(pEventObject);

                if (unknown != IntPtr.Zero)
                {
                    // A new surface replaces the saved one: the old reference is released, the new
                    // pointer gets its own reference and RefreshPreview attaches it. An unchanged
                    // surface skips this step and is only marked dirty.
                    if (unknown != pSavedSurfaceIUnk)
                    {
                        if (pSavedSurfaceIUnk != IntPtr.Zero)
                        {
                            Marshal.Release(pSavedSurfaceIUnk);
                            pSavedSurfaceIUnk = 0;
                        }

                        pSavedSurfaceIUnk = unknown;
                        // The extra reference keeps the surface alive after the local reference is
                        // released.
                        Marshal.AddRef(pSavedSurfaceIUnk);

                        try
                        {
                            RefreshPreview();
                        }
                        catch (Exception)
                        {
                            // On a failed attach the saved pointer is cleared and the frame is
                            // skipped; the next frame then counts as a new surface.
                            pSavedSurfaceIUnk = 0;
                            refreshPreview = false;
                        }
                    }

                    Marshal.Release(unknown);
                }

                // The event object's runtime wrapper is released on every wpf_nextframe event,
                // whether or not the frame is shown.
                Marshal.ReleaseComObject(pEventObject);

                if (!refreshPreview)
                {
                    return;
                }

                try
                {
                    // A failed lock is logged to the Windows event log and the frame is dropped.
                    previewImage.Lock();
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("FenreRia", ex.ToString(), EventLogEntryType.Error);
                    return;
                }

                try
                {
                    // Marking the whole image dirty makes WPF present the new surface content.
                    previewImage.AddDirtyRect(new(0, 0, previewImage.PixelWidth, previewImage.PixelHeight));
                }
                catch (Exception)
                {
                    // If marking the image dirty fails, the saved surface is attached again; a
                    // second failure is logged and the frame is dropped after unlocking.
                    try
                    {
                        previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, pSavedSurfaceIUnk, IsSoftwareFallbackEnabled);
                    }
                    catch (Exception ex2)
                    {
                        EventLog.WriteEntry("FenreRia", ex2.ToString(), EventLogEntryType.Error);
                        previewImage.Unlock();
                        return;
                    }
                }

                previewImage.Unlock();

                //Preview must be turned off to start preview again
                if (isPreviewing is false)
                {
                    SetPreviewIsEnabledOnMObject();
                }
            }
        }

        /// <summary>
        /// Handles events based on whether the preview has started or stopped.
        /// </summary>
        private void Preview_IsStartedChanged(object? sender, bool? e)
        {
            // A null state counts as stopped. InputIsStartedChanged is raised on every call, while
            // IsStartedChanged fires only on a real change.
            IsStarted = e.GetValueOrDefault();
            InputIsStartedChanged?.Invoke(this, IsStarted);
            if (IsStarted)
            {
                // Both branches touch the D3DImage, so they run synchronously on the dispatcher
                // thread.
                dispatcher.Invoke(new Action(() => RefreshPreview()));
            }
            else
            {
                // Stopping detaches the back buffer with a zero pointer; pSavedSurfaceIUnk keeps
                // its reference for a later refresh.
                dispatcher.Invoke(new Action(() => { previewImage.Lock(); previewImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, 0); previewImage.Unlock(); }));
            }
        }

        private void PreviewSource_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A D3DImage's front buffer becomes unavailable when the Direct3D device is lost; when
            // it returns, the saved surface is reattached.
            if ((bool)e.NewValue)
            {
                dispatcher.Invoke(RefreshPreview);
            }
        }

        private void SetPreviewIsEnabled(bool value)
        {
            isPreviewing = value;
            SetPreviewIsEnabledOnMObject();
        }

        /// <summary>
        /// PreviewEnable receives 1 or 0. The frame handler calls this directly to re-send the
        /// stored state without changing it.
        /// </summary>
        private void SetPreviewIsEnabledOnMObject()
        {
            var value = isPreviewing ? 1 : 0;
            Preview.PreviewEnable(string.Empty, 0, value);
        }

        private void StartPreview(IPreviewInput? preview)
        {
            // The input is recorded before starting, so stop events from it are matched in
            // Input_IsStartedChanged.
            previewObject = preview;
            Preview.StartAsync(preview.GetMObject());
        }

        private void Stop()
        {
            // The task is not awaited, and previewObject is kept for a later StartAsync.
            Preview.StopAsync();
        }

        #endregion Methods
    }
}
