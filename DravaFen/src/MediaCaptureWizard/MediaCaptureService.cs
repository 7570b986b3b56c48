/*
 * Tracks the newest picture and recording produced by the capture tools and offers commands that
 * open them, their folders, or a camera's stored files. The main constructor wires the shared view
 * models, subscribes to the recorder's FileCompleted event and the saver's PictureSaved event, and
 * loads a fixed data thumbnail. Each event handler waits until its file can be opened, builds a
 * small center-cropped bitmap, and then publishes the thumbnail and path through observable
 * properties. Opening a path first looks for a desktop window whose title matches it, and only
 * falls back to the default program when none is found. Only the filename pattern and the wizard
 * flag travel through ApplySettingsAsync.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using SoldeNia.Core.Desktop.Extensions;
using SoldeNia.Core.Desktop.Messaging;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Desktop.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.AudioInput;
using DravaFen.Features.Stills;
using DravaFen.ViewModels;
using SymeBex.Attributes;
using SymeBex.DVR.ViewModels;
using SymeBex.Enums;
using SymeBex.Extensions;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.ViewModels;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Recording;
using DravaFen.Features.RDI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.MediaCaptureWizard;

/// <summary>
/// Settings object identified by Id. Members marked JsonIgnore are runtime wiring and stay out of
/// the saved JSON.
/// </summary>
[Obfuscation(Exclude = true)]
public class MediaCaptureService : ObservableObject, ISetting, IId
{
    private readonly IDispatcher dispatcher;
    private readonly Func<GlobalSettingsVM> globalSettings;
    private readonly ForegroundWindowService windowGrabber;
    private BitmapImage dataThumbnail;
    private IDialogService dialog;
    private int id;
    private string latestPictureFile;
    private BitmapImage latestPictureThumbnail;
    private string latestRecordingFile;
    private BitmapImage latestRecordingThumbnail;
    private string mediaCaptureDirectory;
    private RelayCommand<string> openFileCmd;
    private RelayCommand resetMediaWizardCmd;
    private RelayCommand<string> reviewInternalMediaCmd;
    private RelayCommand reviewMediaCmd;
    private RelayCommand selectDirectoryCmd;
    /// <summary>
    /// The default pattern uses ${...} tokens for year, month, day, hour, minute, second and
    /// channel name.
    /// </summary>
    private string mediaFilename = "${yyyy}${MM}${dd}-${HH}${mm}${ss}-${channelname}";
    private bool showMediaCaptureWizard = true;

    /// <summary>
    /// Deserialization path: it wires no services, events or thumbnail, so the instance only
    /// carries values for ApplySettingsAsync to copy.
    /// </summary>
    [JsonConstructor]
    public MediaCaptureService() { }

    [PreferredConstructor]
    public MediaCaptureService(
        RayfinControlVM rayfinControlVM,
        SoldeNiaRecorderVM soldeNiaRecordingVM,
        IDispatcher dispatcher,
        ForegroundWindowService windowGrabber,
        int numberOfChannels,
        PictureSavingService pictureSavingService,
        PictureTakingVM pictureTakingVM,
        PictureSourceSelectionService pictureSourceSelectionService,
        PicturePathVM picturePathVM,
        RDIVM rdiVM,
        HotKeyService hotKeyService,
        Func<GlobalSettingsVM> globalSettings,
        int id
    )
    {
        RayfinControlVM = rayfinControlVM;
        SoldeNiaRecordingVM = soldeNiaRecordingVM;
        this.dispatcher = dispatcher;
        this.windowGrabber = windowGrabber;
        PictureSavingService = pictureSavingService;
        PictureTakingVM = pictureTakingVM;
        PictureSourceSelectionService = pictureSourceSelectionService;
        PicturePathVM = picturePathVM;
        RDIVM = rdiVM;
        HotKeyService = hotKeyService;
        this.globalSettings = globalSettings;
        Id = id;
        // The lambda adapts PictureSaved, which passes a FileInfo, to the Task-returning
        // Image_Taken. Both handlers feed the Latest* properties.
        SoldeNiaRecordingVM.FileCompleted += SoldeNiaRecordingVM_FileCompleted;
        pictureSavingService.PictureSaved += async (_, e) =>
        {
            await Image_Taken(e);
        };

        // Resolved against the application base directory, so the result does not depend on the
        // working directory the process started in.
        string dataThumbnailPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "DataThumbnail.jpg");


        if (File.Exists(dataThumbnailPath))
        {
            // The decoded image is copied into a new Bitmap before both usings dispose; the copy
            // is center-cropped and converted for WPF binding.
            using var stream = new FileStream(dataThumbnailPath, FileMode.Open, FileAccess.Read);
            using var image = System.Drawing.Image.FromStream(stream);
            DataThumbnail = new System.Drawing.Bitmap(image).CropCenter().ToBitmapImage();
        }
        else
        {
            // A missing file is only logged, and DataThumbnail stays null.
            EventLog.WriteEntry("SoldeNia DVR Overlay", $"Could not find data thumbnail at {dataThumbnailPath}", EventLogEntryType.Error);
        }
    }

    [JsonIgnore]
    public AudioRecordingService AudioRecordingService { get; set; }

    [JsonIgnore]
    public BlackboxService BlackboxService { get; set; }

    [JsonIgnore]
    public BitmapImage DataThumbnail
    {
        get => dataThumbnail;
        private set => Set(ref dataThumbnail, value);
    }

    public IDialogService Dialog
    {
        get => dialog;
        set => Set(ref dialog, value);
    }

    public HotKeyService HotKeyService { get; }

    [PrimaryKey]
    public int Id
    {
        get => id;
        set => Set(ref id, value);
    }

    [JsonIgnore]
    public string LatestPictureFile
    {
        get => latestPictureFile;
        private set => Set(ref latestPictureFile, value);
    }

    [JsonIgnore]
    public BitmapImage LatestPictureThumbnail
    {
        get => latestPictureThumbnail;
        private set => Set(ref latestPictureThumbnail, value);
    }

    [JsonIgnore]
    public string LatestRecordingFile
    {
        get => latestRecordingFile;
        private set => Set(ref latestRecordingFile, value);
    }

    [JsonIgnore]
    public BitmapImage LatestRecordingThumbnail
    {
        get => latestRecordingThumbnail;
        private set => Set(ref latestRecordingThumbnail, value);
    }

    [JsonIgnore]
    public TransitionerService MediaCaptureTransitionerService { get; set; }

    public string MediaFilename
    {
        get => mediaFilename;
        set => Set(ref mediaFilename, value);
    }

    /// <summary>
    /// Created lazily on first access and cached; every command property below follows the same
    /// pattern.
    /// </summary>
    [JsonIgnore]
    public RelayCommand<string> OpenFileCmd =>
        openFileCmd ??= new RelayCommand<string>(async f => await OpenFileAsync(f));

    /// <summary>
    /// Not JsonIgnore, so it is serialized. ReviewMediaCmd reads its BaseDirectory.
    /// </summary>
    public SCIPathSourceVM PathSourceVM { get; set; }

    public PicturePathVM PicturePathVM { get; }

    [JsonIgnore]
    public PictureSavingService PictureSavingService { get; }

    public PictureSourceSelectionService PictureSourceSelectionService { get; }

    [JsonIgnore]
    public PictureTakingVM PictureTakingVM { get; }

    [JsonIgnore]
    public RayfinControlVM RayfinControlVM { get; private set; }

    public RDIVM RDIVM { get; }

    [JsonIgnore]
    public RelayCommand ResetMediaWizardCmd =>
        resetMediaWizardCmd ??= new RelayCommand(() => MediaCaptureTransitionerService.ActiveSlideIndex = 0);

    [JsonIgnore]
    public RelayCommand<string> ReviewInternalMediaCmd =>
        reviewInternalMediaCmd ??= new RelayCommand<string>(ip =>
        {
            var message =
                "The web interface is a simple and easy way to browse the contents of your Rayfin camera by interfacing through your web browser. However it does not have the capability to download multiple files at once. To manage large groups of files and folders you can use the SMB interface which requires you to enable the SMB protocol in windows. Please see the user manual for instructions on how to do this.\n";
            // Read through the factory each time the command runs, so the current global settings
            // instance is used.
            var g = globalSettings();

            // The web-or-share choice is asked only once. A null preference triggers the dialog,
            // and any answer other than Yes stores false, so later runs skip the question.
            if (g.RayfinBrowseContentsWeb == null)
            {
                var r = Dialog.ShowDialog(
                    $"{message}\nWould you like to browse the contents of this rayfin using the web interface?",
                    "Browse Contents", SoldeNiaMessageBoxButtons.YesNo);
                g.RayfinBrowseContentsWeb = r == MessageBoxResult.Yes;
            }

            if (g.RayfinBrowseContentsWeb.Value)
                SystemCommandHelper.OpenUrlInBrowser($"http://{ip}:8080/api/files/wlist/DCIM");
            else if (Uri.CheckHostName(ip) != UriHostNameType.Unknown)
                new Process
                {
                    StartInfo =
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        FileName = "cmd.exe",
                        Arguments = $"/c start \\\\{ip}"
                    }
                }.Start();
        });

    [JsonIgnore]
    public RelayCommand ReviewMediaCmd =>
        reviewMediaCmd ??= new RelayCommand(() =>
        {
            // Blackbox builds review the blackbox directory instead. A missing service or an unset
            // directory shows a hint and stops.
            if (DravaFen.Services.SKUService.ApplicationTitle == "SoldeNia Blackbox")
            {
                if (BlackboxService?.BlackBoxDirectory == null)
                {
                    _ = Dialog.ShowDialog(
                        "Please select Menu → Blackbox Settings to select a directory for blackbox recording.", "SoldeNia");
                    return;
                }

                _ = OpenDirectoryAsync(BlackboxService.BlackBoxDirectory.FullName);
            }
            else
            {
                if (PathSourceVM.BaseDirectory == null)
                {
                    _ = Dialog.ShowDialog("Please select a directory from the Folder/Filename Settings to review the media.",
                        "SoldeNia");
                    return;
                }

                // Starts from the base directory, switches to the latest recording's folder, then
                // to the latest picture's folder. If both files exist but their folders differ, it
                // falls back to the base directory. For example, a recording in D:\Rec and a
                // picture in D:\Pics open the base directory, while both in D:\Rec open D:\Rec.
                var dir = PathSourceVM.BaseDirectory?.FullName;
                var rcdir = string.IsNullOrEmpty(LatestRecordingFile)
                    ? PathSourceVM.BaseDirectory?.FullName
                    : new FileInfo(LatestRecordingFile).Directory.FullName;
                var picdir = string.IsNullOrEmpty(LatestPictureFile)
                    ? PicturePathVM.BaseDirectory?.FullName
                    : new FileInfo(LatestPictureFile).Directory.FullName;

                if (!string.IsNullOrEmpty(LatestRecordingFile))
                    dir = rcdir;
                if (!string.IsNullOrEmpty(LatestPictureFile))
                    dir = picdir;

                if (picdir != rcdir)
                    if (!string.IsNullOrEmpty(LatestRecordingFile) && !string.IsNullOrEmpty(LatestPictureFile))
                        dir = PathSourceVM.BaseDirectory?.FullName;

                // An empty result opens nothing.
                if (!string.IsNullOrEmpty(dir)) _ = OpenDirectoryAsync(dir);
            }
        });

    public bool ShowMediaCaptureWizard
    {
        get => showMediaCaptureWizard;
        set => Set(ref showMediaCaptureWizard, value);
    }

    [JsonIgnore]
    public SoldeNiaRecorderVM SoldeNiaRecordingVM { get; private set; }

    /// <summary>
    /// The clone must be a MediaCaptureService or the cast throws. Only two values are copied, and
    /// MediaCaptureTransitionerService must already be set before the slide change.
    /// </summary>
    public Task ApplySettingsAsync(object clone)
    {
        var settings = (MediaCaptureService)clone;
        MediaFilename = settings.MediaFilename;
        ShowMediaCaptureWizard = settings.ShowMediaCaptureWizard;
        MediaCaptureTransitionerService.ActiveSlideIndex = 2;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits for the file, then on a worker thread scales it to 50 px high while keeping its aspect
    /// and center-crops to ratio ar. For example, 4000x3000 gives a scale of 1.333 and a 66x50
    /// bitmap before cropping. Returns null on timeout or on any logged error.
    /// </summary>
    private async Task<System.Drawing.Bitmap> BitmapFromImageFileAsync(string path, double ar = 16d / 9d)
    {
        if (!await IsFileAvailable(path))
            return null;

        try
        {
            return await Task.Run(() =>
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var img = System.Drawing.Image.FromStream(stream);
                var scale = (double)img.Width / img.Height;
                return SoldeNia.Core.Desktop.Extensions.BitmapExtensions.CropCenter(new System.Drawing.Bitmap(img, (int)(50 * scale), 50), ar);
            });
        }
        catch (Exception e)
        {
            EventLog.WriteEntry("SoldeNia DVR Overlay", $"Image Thumbnail:{e.ToString()}", EventLogEntryType.Error);
        }

        return null;
    }


    /// <summary>
    /// Same contract for videos: MFileThumbnailGrabber supplies a frame, which is center-cropped.
    /// Returns null on timeout or on any logged error.
    /// </summary>
    private async Task<System.Drawing.Bitmap> BitmapFromVideoFileAsync(string path)
    {
        if (!await IsFileAvailable(path))
            return null;

        try
        {
            var file = new FileInfo(path);
            var tg = new MFileThumbnailGrabber(file);
            var thumb = await tg.GetThumbnailAsync();

            return thumb.CropCenter();
        }
        catch (Exception e)
        {
            EventLog.WriteEntry("SoldeNia DVR Overlay", $"Video Thumbnail:{e.ToString()}", EventLogEntryType.Error);
        }

        return null;
    }

    /// <summary>
    /// Starts with an empty dictionary, which the dispatcher callback replaces with the
    /// handle-to-title map.
    /// </summary>
    private async Task<IDictionary<nint, string>> GetWindowsAsync()
    {
        IDictionary<nint, string> windows = new Dictionary<nint, string>();
        await dispatcher.Invoke(async () => windows = await windowGrabber.GetWindowsAsync());

        return windows;
    }

    private async Task Image_Taken(FileInfo path)
    {
        // Any path containing .dng, even in a folder name, is skipped, so such files never become
        // the latest picture.
        if (path.FullName.Contains(".dng"))
            return;
            
        var s = Stopwatch.StartNew();
        var bmp = await BitmapFromImageFileAsync(path.FullName);
        s.Restart();
        // A failed thumbnail keeps the previous picture and path; otherwise the thumbnail is
        // published before the path.
        if (bmp == null)
            return;

        LatestPictureThumbnail = bmp.ToBitmapImage();
        LatestPictureFile = path.FullName;
    }

    /// <summary>
    /// Polls until the file exists and is unlocked, waiting 50, 100, up to 500 ms between checks
    /// (2750 ms in all). After the 500 ms wait the delay becomes 550, so the next failed check
    /// returns false.
    /// </summary>
    private async Task<bool> IsFileAvailable(string path)
    {
        var delay = 50;
        var f = new FileInfo(path);
        while (!f.Exists || f.IsLocked())
        {
            if (delay > 500)
                return false;
            await Task.Delay(delay);
            delay += 50;
        }

        return true;
    }

    /// <summary>
    /// Brings forward the first window whose title matches the name, exactly for directories and by
    /// substring for files (for example, a title of "clip.mp4 - Player"). With no match, it opens
    /// the path with its default program.
    /// </summary>
    private async Task OpenAsync(FileSystemInfo path, bool searchExact = true)
    {
        var windows = await GetWindowsAsync();
        if (windows.Any(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name)))
        {
            var a = windows.First(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name));
            await windowGrabber.SetForegroundWindowAsync(a.Key);
        }
        else
        {
            SystemCommandHelper.OpenWithDefaultProgram(path.FullName);
        }
    }

    private async Task OpenDirectoryAsync(string path) => await OpenAsync(new DirectoryInfo(path));

    private async Task OpenFileAsync(string path) => await OpenAsync(new FileInfo(path), false);

    /// <summary>
    /// Event handler, hence async void. It waits 250 ms before polling the finished file, then
    /// publishes the thumbnail and path the same way pictures are published.
    /// </summary>
    private async void SoldeNiaRecordingVM_FileCompleted(object sender, string path)
    {
        await Task.Delay(250);
        var bmp = await BitmapFromVideoFileAsync(path);
        if (bmp == null)
            return;

        LatestRecordingThumbnail = bmp.ToBitmapImage();
        LatestRecordingFile = path;
    }
}
