/*
 * Holds the grid feature's folder and filename templates and keeps them in step with a
 * GridPathSourceService. The base directory, directory template and media filename template are
 * forwarded to the service when they change, and the service's change events write back through
 * the same setters. Four still and recording templates stay local and raise IsRefreshRequired
 * until ApplySettings pushes them to every started Rayfin file service. Commands let the user pick
 * a base directory and open it, bringing an open window with the folder's name to the front
 * instead of opening another. ApplySettingsAsync copies settings from another instance.
 */
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GalaSoft.MvvmLight.CommandWpf;
using SymeBex.FenreRia.Interfaces;
using System.Threading.Tasks;
using System;
using GalaSoft.MvvmLight.Ioc;
using SymeBex.Attributes;

namespace DravaFen.Features.Grid;

[Obfuscation(Exclude = true)]
public class GridPathSourceVM : GalaSoft.MvvmLight.ObservableObject, ISetting, IId
{
    /// <summary>
    /// Used when the filename template is empty; like the other templates it is a string of ${...}
    /// tokens that this class stores and forwards but never expands.
    /// </summary>
    const string DefaultFilenameTemplate = "${yyyy}${MM}${dd}${HH}${mm}${ss}${fff}@${channelname}";
    readonly IDialogService dialog;
    readonly IDispatcher dispatcher;
    readonly IEnumerable<RayfinService> rayfinServices;
    readonly GridPathSourceService service;
    readonly SymeBex.FenreRia.Services.ForegroundWindowService windowGrabber;

    RelayCommand applyCmd;
    DirectoryInfo baseDirectory;
    string directoryTemplate;
    bool isRefreshRequired;
    string mediaFilenameTemplate;
    RelayCommand reviewMediaCmd;
    RelayCommand selectDirectoryCmd;
    RelayCommand updateCmd;

    /// <summary>
    /// These four templates stay local until ApplySettings sends them to the Rayfin services;
    /// editing one only sets IsRefreshRequired.
    /// </summary>
    string recordingdirectory = "Recording_SYNC_${yyyy}-${MM}-${dd}";
    string recordingfilename = "${HH}${mm}${ss}.${fff}";
    string stilldirectory = "Still_SYNC_${yyyy}-${MM}-${dd}";
    string stillfilename = "${HH}${mm}${ss}.${fff}";
    /// <summary>
    /// Used for deserialization; the service, dialog and Rayfin fields stay null here, which is why
    /// the setters reach the service through ?. while the commands and ApplySettings rely on the
    /// injected constructor.
    /// </summary>
    [JsonConstructor]
    public GridPathSourceVM() { }

    [PreferredConstructor]
    public GridPathSourceVM(GridPathSourceService service, IDialogService dialog, IDispatcher dispatcher, SymeBex.FenreRia.Services.ForegroundWindowService windowGrabber, IEnumerable<RayfinService> rayfinServices)
    {
        if (service == null)
        {
            throw new System.ArgumentNullException("PathSourceService cannot be null");
        }
        // The service must be stored before the default templates below are assigned, because
        // those setters forward through service?. and would otherwise skip it.
        this.service = service;
        this.dialog = dialog;
        this.dispatcher = dispatcher;
        this.windowGrabber = windowGrabber;
        this.rayfinServices = rayfinServices;

        // Initialize with default templates
        DirectoryTemplate = "DATA_${yyyy}${MM}${dd}${HH}${mm}${ss}${fff}";
        FilenameTemplate = DefaultFilenameTemplate;

        // keep in sync with changes made on the service
        service.BaseDirectoryChanged += (_, e) => BaseDirectory = e;
        // For the string templates, Set compares values, so an event that echoes a template this
        // class just sent returns false and is not forwarded to the service again.
        service.DirectoryTemplateChanged += (_, e) => DirectoryTemplate = e;
        service.FilenameTemplateChanged += (_, e) => FilenameTemplate = e;
    }

    [JsonIgnore]
    public RelayCommand ApplyCmd =>
        applyCmd ??= new RelayCommand(async () =>
        {
            ApplySettings();
        });

    public DirectoryInfo BaseDirectory
    {
        get => baseDirectory;
        set
        {
            // Only a changed value reaches the service; DirectoryInfo is compared by reference, so
            // a new instance for the same path still counts as a change.
            if (Set(ref baseDirectory, value))
            {
                service?.SetBaseDirectory(value);
            }
        }
    }

    public string DirectoryTemplate
    {
        get => directoryTemplate;
        set
        {
            if (Set(ref directoryTemplate, value))
            {
                service?.SetDirectoryTemplate(value);
            }
        }
    }

    public string FilenameTemplate
    {
        get => mediaFilenameTemplate;
        set
        {
            // A null or empty value leaves the stored template unchanged and sends
            // DefaultFilenameTemplate to the service instead, so the getter keeps returning the
            // previous template unless the service reports the default back.
            if (string.IsNullOrEmpty(value))
            {
                service?.SetFilenameTemplate(DefaultFilenameTemplate);
                return;
            }

            if (Set(ref mediaFilenameTemplate, value))
            {
                service?.SetFilenameTemplate(value);
            }
        }
    }

    [PrimaryKey]
    public int Id { get; set; }

    /// <summary>
    /// Set to true when any of the four Rayfin templates changes and cleared only by ApplySettings,
    /// so it shows whether local edits have yet to reach the started Rayfins.
    /// </summary>
    public bool IsRefreshRequired { get => isRefreshRequired; private set => Set(ref isRefreshRequired, value); }

    public string RecordingDirectory
    {
        get => recordingdirectory;
        set
        {
            if (Set(ref recordingdirectory, value))
            {
                IsRefreshRequired = true;
            }
        }
    }

    public string RecordingFilename
    {
        get => recordingfilename;
        set
        {
            if (Set(ref recordingfilename, value))
            {
                IsRefreshRequired = true;
            }
        }
    }

    [JsonIgnore]
    public RelayCommand ReviewMediaCmd =>
        reviewMediaCmd ??= new RelayCommand(async () =>
        {
            // With no base directory the user is asked to pick one and nothing is opened.
            if (BaseDirectory == null)
            {
                dialog.ShowDialog("Please select a directory from the Folder/Filename Settings to review the media.", "SoldeNia");
                return;
            }

            if (!string.IsNullOrEmpty(BaseDirectory?.FullName))
            {
                // Exact matching: only a window whose title equals the folder's own name, for
                // example "Run1" for D:\Captures\Run1, is brought forward.
                await OpenAsync(BaseDirectory, true);
            }
        });

    [JsonIgnore]
    public RelayCommand SelectDirectoryCmd =>
        selectDirectoryCmd ??= new RelayCommand(() =>
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            DialogResult result = fbd.ShowDialog();

            // Cancelling leaves BaseDirectory as it was; on OK the setter forwards the new folder
            // to the service.
            if (result == DialogResult.OK)
            {
                BaseDirectory = new DirectoryInfo(fbd.SelectedPath);
            }
        });

    public string StillDirectory
    {
        get => stilldirectory;
        set
        {
            if (Set(ref stilldirectory, value))
            {
                IsRefreshRequired = true;
            }
        }
    }

    public string StillFilename
    {
        get => stillfilename;
        set
        {
            if (Set(ref stillfilename, value))
            {
                IsRefreshRequired = true;
            }
        }
    }

    public RelayCommand UpdateCmd => updateCmd ??= new RelayCommand(async () => { });

    public void ApplySettings()
    {
        // Each pass calls GetStartedRayfins again, so a Rayfin that starts or stops between passes
        // can receive only some of the four templates. If any call throws, Parallel.ForEach raises
        // an AggregateException and IsRefreshRequired stays true.
        Parallel.ForEach(GetStartedRayfins(), r => r.SetStillDirectoryTemplate(StillDirectory));
        Parallel.ForEach(GetStartedRayfins(), r => r.SetStillFilenameTemplate(StillFilename));
        Parallel.ForEach(GetStartedRayfins(), r => r.SetRecordingFilenameTemplate(RecordingFilename));
        Parallel.ForEach(GetStartedRayfins(), r => r.SetRecordingDirectoryTemplate(RecordingDirectory));
        IsRefreshRequired = false;
    }

    public Task ApplySettingsAsync(object clone)
    {
        // clone must be a GridPathSourceVM; with any other type the cast yields null and the next
        // line throws.
        var g = clone as GridPathSourceVM;
        BaseDirectory = g.BaseDirectory;
        DirectoryTemplate = g.DirectoryTemplate;
        FilenameTemplate = g.FilenameTemplate;
        // The Rayfin templates are copied only when SKUService.ShowRayfin is set; copying them
        // sets IsRefreshRequired but does not push them to the Rayfins, which takes ApplySettings.
        if (SKUService.ShowRayfin)
        {
            StillFilename = g.StillFilename;
            StillDirectory = g.StillDirectory;
            RecordingDirectory = g.RecordingDirectory;
            RecordingFilename = g.RecordingFilename;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null entries and services whose RayfinInput is not started are dropped by the == true test,
    /// since a null-propagated IsStarted does not compare equal to true.
    /// </summary>
    IEnumerable<RayfinFileService> GetStartedRayfins() => rayfinServices.Where(r => r?.RayfinInput.IsStarted == true)
                                                                  .Select(r => r?.RayfinfileVM.RayfinFileService);

    async Task<IDictionary<nint, string>> GetWindowsAsync()
    {
        // Starts empty and is replaced inside the dispatched delegate with the grabber's windows,
        // keyed by the value later passed to SetForegroundWindowAsync.
        IDictionary<nint, string> windows = new Dictionary<nint, string>();

        await dispatcher.Invoke(async () =>
        {
            windows = await windowGrabber.GetWindowsAsync();
        });
        return windows;
    }

    async Task OpenAsync(FileSystemInfo path, bool searchExact = true)
    {
        var windows = await GetWindowsAsync();
        // searchExact compares each window's string with path.Name, the last path segment only,
        // for equality, and otherwise by substring. The first match is brought to the front and
        // nothing new opens; with no match the path goes to
        // SystemCommandHelper.OpenWithDefaultProgram.
        if (windows.Any(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name)))
        {
            var window = windows.First(w => searchExact ? w.Value == path.Name : w.Value.Contains(path.Name));
            await windowGrabber.SetForegroundWindowAsync(window.Key);
            return;
        }
        SystemCommandHelper.OpenWithDefaultProgram(path.FullName);
    }
}
