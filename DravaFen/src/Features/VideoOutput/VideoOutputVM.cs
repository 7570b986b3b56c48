/*
 * Sends the source of the first supplied preview to a chosen output device through an
 * MRendererClass. Output holds the device name and VideoFormat an optional output format. Start
 * applies that format to the source, then configures and starts the renderer, while Stop closes
 * it. Whenever the preview reports started, InputFormat is refreshed from the source's input video
 * format. ApplySettingsAsync copies the saved device and format and starts the output again if the
 * saved copy was running.
 */
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using Newtonsoft.Json;
using System.Reflection;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.VideoOutput;

[Obfuscation(Exclude = true)]
public class VideoOutputVM: ObservableObject, ISetting, IId
{
    private readonly IDialogService dialogService;
    private readonly SoldeNiaPreview preview;
    private readonly MRendererClass renderer;

    [PrimaryKey]
    public int Id { get; set; }

    private eMVideoFormat inputFormat;

    public eMVideoFormat InputFormat
    {
        get => inputFormat;
        private set => Set(ref inputFormat, value);
    }
    
    private bool isStarted;
    public bool IsStarted
    {
        get => isStarted;
        set => Set(ref isStarted, value);
    }

    private string output;
    public string Output 
    {
        get => output;
        set => Set(ref output, value);
    }
    
    [JsonIgnore]
    public IEnumerable<string> Outputs { get; }

    [JsonIgnore]
    public IEnumerable<eMVideoFormat> VideoFormats { get; }

    private RelayCommand startCmd;
    /// <summary>
    /// Starts the output.
    /// </summary>
    [JsonIgnore]
    public RelayCommand StartCmd => startCmd ??= new RelayCommand(Start);

    private RelayCommand stopCmd;
    /// <summary>
    /// Stops the output.
    /// </summary>
    [JsonIgnore]
    public RelayCommand StopCmd => stopCmd ??= new RelayCommand(Stop);

    private eMVideoFormat videoFormat;
    public eMVideoFormat VideoFormat
    {
        get => videoFormat;
        set => Set(ref videoFormat, value);
    }


    [JsonConstructor]
    public VideoOutputVM(int id)
    {
        Id = id;
    }
    [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
    public VideoOutputVM(int id, SoldeNiaFileClass mFileClass, IDialogService dialogService, SoldeNiaPreview[] previews, VideoScalingService scaler)
    {
        Id = id;
        this.dialogService = dialogService;
        // Only the first preview is used; with none, Output stays null, Outputs is empty and
        // InputFormat is never set.
        this.preview = previews.FirstOrDefault();

        if (this.preview != null)
            Output = preview.Output;

        // preview is null when no previews are supplied.
        if (preview != null)
            preview.IsStartedChanged += Preview_IsStartedChanged;

        Outputs = preview?.GetOutputs() ?? Enumerable.Empty<string>();
        VideoFormats = mFileClass.GetPreferredResolutions();
        renderer = new();
    }

    private void Preview_IsStartedChanged(object sender, bool? e)
    {
        // Only a true state refreshes InputFormat; false and null keep the last value.
        if (e != true)
            return;
        SetInputFormat(preview);
    }

    /// <summary>
    /// Sets <see cref="InputFormat"/> for the given preview.
    /// </summary>
    private void SetInputFormat(SoldeNiaPreview preview)
    {
        var mtr = preview.GetSource() as IMFormat;
        mtr.FormatVideoGet(eMFormatType.eMFT_Input, out var pVideo, out _, out _);
        InputFormat = pVideo.eVideoFormat;
    }

    public Task ApplySettingsAsync(object clone)
    {
        var other = clone as VideoOutputVM;
        VideoFormat = other.VideoFormat;
        Output = other.Output;
        // IsStarted has no JsonIgnore, so a saved running state starts the output here.
        if (other.IsStarted)
            Start();
        return Task.CompletedTask;
    }

    public void Start()
    {
        // With no device chosen, Start does nothing and IsStarted is unchanged.
        if (string.IsNullOrWhiteSpace(Output))
            return;

        // Strips the suffix from the listed name to get the device name, so Card 1 Output becomes
        // Card 1.
        string output = Output.Replace(" Output", string.Empty);
        var stream = preview.GetSource() as IMFormat;

        // The enum's default value leaves the source's output format as it is; otherwise only
        // eVideoFormat is set and the other fields stay zero.
        if (VideoFormat != default)
        {
            M_VID_PROPS vidProps = new()
            {
                eVideoFormat = VideoFormat
            };
            stream.FormatVideoSet(eMFormatType.eMFT_Output, ref vidProps);
        }

        try
        {
            renderer.PropsSet("rate-control", "true");
            renderer.DeviceSet("renderer", output, string.Empty);
            renderer.ObjectStart(stream);
            // Reached only if every renderer call succeeded; on an exception the dialog is shown
            // and IsStarted keeps its value.
            IsStarted = true;
        }
        catch
        {
            dialogService.Show("There was an error outputting to " + Output + ". Is the device already in use?", "SoldeNia", MessageBoxButton.OK);
        }
    }

    public void Stop()
    {
        renderer.ObjectClose();
        IsStarted = false;
    }
}
