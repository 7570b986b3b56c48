/*
 * Holds the data-logging output location as three parts: a base directory, a directory template
 * and a filename. Whenever a part changes, the parts are joined and the result is written to
 * PathService.PathTemplate. The JSON constructor sets only the id, so the PathService property
 * must be set before changes reach the service. The service constructor also listens to
 * DataLoggingService so LatestLogFile follows each logged file. ApplySettingsAsync copies the
 * three parts from a clone, and each changed part rewrites the template.
 */
using System.Reflection;
using System.Windows.Forms;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Stills;
using SymeBex.Attributes;
using SymeBex.Helpers;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Data;

[Obfuscation(Exclude = true)]
public class DataLoggingVM : ObservableObject, ISetting, IId
{
    private DirectoryInfo? directory;
    private string directoryTemplate;
    private string filename = string.Empty;
    private FileInfo? latestLogFile;
    private RelayCommand? openCmd;

    private PathService? pathService;
    private RelayCommand? selectDirectoryCmd;

    [JsonConstructor]
    public DataLoggingVM(int id) {
        Id = id;
    }

    public DataLoggingVM(PathService pathService, DataLoggingService dataLoggingService, int id)
        : this(id) {
        PathService = pathService;

        // The handler captures this instance, so the logging service keeps the view model
        // reachable for as long as the subscription lasts.
        dataLoggingService.DataLogged += (_, e) => {
            LatestLogFile = e;
        };
    }

    public DirectoryInfo? Directory {
        get => directory;
        set {
            // Set returns false for an equal value, so reassigning the same directory neither
            // raises PropertyChanged nor rewrites the template.
            if (!Set(ref directory, value)) return;

            if (pathService is null) return;
            pathService.PathTemplate = GetFullPathTemplate();
        }
    }

    public string DirectoryTemplate {
        get => directoryTemplate;
        set {
            if (!Set(ref directoryTemplate, value)) return;

            if (pathService is null) return;
            pathService.PathTemplate = GetFullPathTemplate();
        }
    }

    public string Filename {
        get => filename;
        set {
            if (!Set(ref filename, value)) return;

            if (pathService is null) return;
            pathService.PathTemplate = GetFullPathTemplate();
        }
    }

    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public FileInfo? LatestLogFile {
        get => latestLogFile;
        set => Set(ref latestLogFile, value);
    }

    [JsonIgnore]
    public RelayCommand OpenCmd => openCmd ??= new RelayCommand(() => {
        if (Directory is not null) {
            SystemCommandHelper.OpenWithDefaultProgram(Directory.FullName);
        }
    }, () => Directory is not null);

    public PathService? PathService {
        get => pathService;
        set => Set(ref pathService, value);
    }

    [JsonIgnore]
    public RelayCommand SelectDirectoryCmd =>
        selectDirectoryCmd ??= new RelayCommand(() => {
            // A cancelled dialog leaves Directory and the template unchanged.
            FolderBrowserDialog dialog = new();
            if (dialog.ShowDialog() == DialogResult.OK) {
                Directory = new DirectoryInfo(dialog.SelectedPath);
                if (pathService is null) return;
                pathService.PathTemplate = GetFullPathTemplate();
            }
        });

    public Task ApplySettingsAsync(object clone) {
        // The cast throws InvalidCastException if the clone is not a DataLoggingVM.
        DataLoggingVM loggingVm = (DataLoggingVM) clone;
        Directory = loggingVm.Directory;
        Filename = loggingVm.Filename;
        DirectoryTemplate = loggingVm.DirectoryTemplate;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: base directory C:\Logs, template "run1" and filename "data.csv" give
    /// C:\Logs\run1\data.csv. A null part becomes an empty string, which Path.Combine skips without
    /// adding a separator.
    /// </summary>
    public string GetFullPathTemplate() {
        return Path.Combine(
            Directory?.FullName ?? string.Empty,
            DirectoryTemplate ?? string.Empty,
            Filename ?? string.Empty);
    }
}
