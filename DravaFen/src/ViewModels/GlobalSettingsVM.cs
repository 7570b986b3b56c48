/*
 * Holds application-wide display and behaviour settings as a bindable view model that can be saved
 * to and loaded from JSON, and passes several of them on to per-channel objects. The parameterless
 * JSON constructor leaves every collaborator collection empty, so a deserialized copy only carries
 * values. The container-chosen constructor wires in the live channel objects, the grid and the
 * dispatcher. Settings reach the live instance from an edited copy through ApplySettingsAsync,
 * where each setter raises change notification and, for forwarded settings, updates every matching
 * channel object. IsAutoAlign is kept in step with the grid view model in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Grid;
using DravaFen.Features.Recording;
using DravaFen.Services;
using SymeBex.Attributes;
using SymeBex.DVR.Features.Encoding;
using SymeBex.Interfaces;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.ViewModels;

[Obfuscation( Exclude = true )]
public class GlobalSettingsVM : ObservableObject, ISetting, IId
{
    public bool ShowRayfinControls
    {
        get => showRayfinControls;
        set => Set( ref showRayfinControls, value );
    }

    public bool ShowEdgeButton
    {
        get => showEdgeButton;
        set => Set( ref showEdgeButton, value );
    }

    public bool ShowDataOutput
    {
        get => showDataOutput;
        set => Set( ref showDataOutput, value );
    }

    public bool ShowFullscreenButton
    {
        get => showFullscreenButton;
        set => Set( ref showFullscreenButton, value );
    }

    public bool ShowBlackboxButton
    {
        get => showBlackboxButton;
        set => Set( ref showBlackboxButton, value );
    }

    public bool ShowRecordingButton
    {
        get => showRecordingButton;
        set => Set( ref showRecordingButton, value );
    }

    public bool ShowStillsButton
    {
        get => showStillsButton;
        set => Set( ref showStillsButton, value );
    }

    public bool ShowStreamButton
    {
        get => showStreamButton;
        set => Set( ref showStreamButton, value );
    }

    public bool ShowImageEnhanceButton
    {
        get => showImageEnhanceButton;
        set => Set( ref showImageEnhanceButton, value );
    }

    [JsonIgnore]
    public bool ShowRtspParameters
    {
        get => showRtspParameters;
        set => Set( ref showRtspParameters, value );
    }

    /// <summary>
    /// Set returns true only when the value actually changed, so the encoders are updated only on a
    /// real change; assigning the same value again does nothing.
    /// </summary>
    public bool DownscaleInspectorOutput
    {
        get => downscaleInspectorOutput;
        set
        {
            if (Set( ref downscaleInspectorOutput, value ))
            {
                foreach (var encoder in inspectorSRTOutputs)
                {
                    encoder.ForceScaling = value;
                }
            }
        }
    }

    public bool IgnoreAccessCode
    {
        get => ignoreAccessCode;
        set
        {
            if (Set( ref ignoreAccessCode, value ))
            {
                foreach (var presentationInput in presentationInputs)
                {
                    presentationInput.IgnoreAccessCode = value;
                }
            }
        }
    }

    /// <summary>
    /// Forwarded to every preview, following the same change-only rule as the other forwarded
    /// settings.
    /// </summary>
    public bool IsSoftwareFallbackEnabled
    {
        get => isSoftwareFallbackEnabled;
        set
        {
            if (Set( ref isSoftwareFallbackEnabled, value ))
            {
                foreach (var previewVM in previewVMs)
                {
                    previewVM.IsSoftwareFallbackEnabled = value;
                }
            }
        }
    }

    public bool IsAutoAlign
    {
        get => isAutoAlign;
        set => Set( ref isAutoAlign, value );
    }

    public bool IsGridLayout
    {
        get => isGridLayout;
        set => Set( ref isGridLayout, value );
    }

    public bool RestartOnFailure
    {
        get => restartOnFailure;
        set
        {
            if (Set( ref restartOnFailure, value ))
            {
                foreach (var recordVM in recordingVMs)
                {
                    recordVM.RestartOnFailure = value;
                }
            }
        }
    }

    /// <summary>
    /// The setting's name differs from the target property: each streaming view model receives it
    /// as StreamOnStart.
    /// </summary>
    public bool StreamOnOpen
    {
        get => streamOnOpen;
        set
        {
            if (Set( ref streamOnOpen, value ))
            {
                foreach (var streamingVM in streamingVMs)
                {
                    streamingVM.StreamOnStart = value;
                }
            }
        }
    }

    /// <summary>
    /// Three-state value: null is stored and copied like true or false.
    /// </summary>
    public bool? RayfinBrowseContentsWeb
    {
        get => rayfinBrowseContentsWeb;
        set => Set( ref rayfinBrowseContentsWeb, value );
    }

    /// <summary>
    /// Kept out of the JSON and marked with PrimaryKey.
    /// </summary>
    [JsonIgnore]
    [PrimaryKey]
    public int Id { get; set; }

    [JsonIgnore]
    public RelayCommand ToPriorityModeCmd => toPriorityModeCmd ?? ( toPriorityModeCmd = new RelayCommand( () => SetIsGridLayout( false ) ) );

    [JsonIgnore]
    public RelayCommand ToGridModeCmd => toGridModeCmd ?? ( toGridModeCmd = new RelayCommand( () =>
    {
        SetIsGridLayout(  true );

        if (!gridVM.IsAutoAlign)
        {
            return;
        }

        gridVM.AutoAlign();
    } ) );

    [JsonConstructor]
    public GlobalSettingsVM()
    {
    }

    /// <summary>
    /// SimpleIoc uses the PreferredConstructor attribute to pick this constructor. The arrays are
    /// stored as given, and their elements are the targets of the forwarding setters above.
    /// </summary>
    [PreferredConstructor]
    public GlobalSettingsVM( PresentationInputVM[] presentationInputs, SoldeNiaMultiStreamingVM[] streamingVMs, SoldeNiaWriter[] inspectorSRTOutputs,
        PreviewVM[] previewVMs, SoldeNiaRecorder[] recordingVMs, GridVM gridVM, IDispatcher dispatcher, int numberOfChannels )
    {
        this.presentationInputs = presentationInputs;
        this.streamingVMs = streamingVMs;
        this.inspectorSRTOutputs = inspectorSRTOutputs;
        this.previewVMs = previewVMs;
        this.recordingVMs = recordingVMs;
        this.gridVM = gridVM;
        this.dispatcher = dispatcher;
        this.numberOfChannels = numberOfChannels;

        // Mirrors the grid's IsAutoAlign into this object whenever the grid reports a change to
        // it, so the setting follows changes made on the grid side.
        gridVM.PropertyChanged += ( _, e ) =>
        {
            if (e.PropertyName is nameof(GridVM.IsAutoAlign))
            {
                IsAutoAlign = gridVM.IsAutoAlign;
            }
        };
    }

    /// <summary>
    /// The argument must be a GlobalSettingsVM. Any other object becomes null through the cast, and
    /// the first property read in the typed overload throws.
    /// </summary>
    public Task ApplySettingsAsync( object clone )
    {
        return ApplySettingsAsync( clone as GlobalSettingsVM );
    }

    private void SetIsGridLayout( bool value )
    {
        // The layout change runs through the dispatcher before this method returns, so in
        // ToGridModeCmd the grid layout is set before auto-align runs.
        dispatcher.Invoke(() => IsGridLayout = value);
    }

    /// <summary>
    /// Copies each value from the edited copy through the public setters. This raises change
    /// notification and forwards to channel objects only for values that differ. All work is
    /// synchronous, so a completed task is returned.
    /// </summary>
    private Task ApplySettingsAsync( GlobalSettingsVM clone )
    {
        StreamOnOpen = clone.StreamOnOpen;
        IgnoreAccessCode = clone.IgnoreAccessCode;
        ShowBlackboxButton = clone.ShowBlackboxButton;
        ShowRecordingButton = clone.ShowRecordingButton;
        ShowStillsButton = clone.ShowStillsButton;
        ShowStreamButton = clone.ShowStreamButton;
        ShowEdgeButton = clone.ShowEdgeButton;
        ShowDataOutput = clone.ShowDataOutput;
        ShowFullscreenButton = clone.ShowFullscreenButton;
        ShowImageEnhanceButton = clone.ShowImageEnhanceButton;
        ShowRayfinControls = clone.ShowRayfinControls;
        DownscaleInspectorOutput = clone.DownscaleInspectorOutput;
        IsSoftwareFallbackEnabled = clone.IsSoftwareFallbackEnabled;
        RestartOnFailure = clone.RestartOnFailure;
        // This value is left out of the JSON but is still copied here, so it carries over between
        // in-memory copies.
        ShowRtspParameters = clone.ShowRtspParameters;

        // Sets the value here and then on the grid. When the grid echoes the change back through
        // the PropertyChanged handler, the value already matches, so Set makes no further change.
        IsAutoAlign = clone.IsAutoAlign;
        gridVM.IsAutoAlign = IsAutoAlign;

        RayfinBrowseContentsWeb = clone.RayfinBrowseContentsWeb;

        // The layout is taken from the copy only with two or more channels; with one channel, the
        // current IsGridLayout is kept whatever the copy holds.
        if (numberOfChannels > 1)
        {
            IsGridLayout = clone.IsGridLayout;
        }

        return Task.CompletedTask;
    }


    private readonly IDispatcher dispatcher;
    private readonly GridVM gridVM;
    /// <summary>
    /// Defaults to empty sequences so that the forwarding loops have nothing to visit on a
    /// JSON-built instance, where these fields are never assigned.
    /// </summary>
    private readonly IEnumerable<PresentationInputVM> presentationInputs = Enumerable.Empty<PresentationInputVM>();
    private readonly IEnumerable<SoldeNiaMultiStreamingVM> streamingVMs = Enumerable.Empty<SoldeNiaMultiStreamingVM>();
    private readonly SoldeNiaWriter[] inspectorSRTOutputs = Array.Empty<SoldeNiaWriter>();
    private readonly PreviewVM[] previewVMs = Array.Empty<PreviewVM>();
    private readonly SoldeNiaRecorder[] recordingVMs = Array.Empty<SoldeNiaRecorder>();
    private readonly int numberOfChannels;
    /// <summary>
    /// Field initializers give the defaults for new instances and for any values missing from the
    /// JSON.
    /// </summary>
    private bool downscaleInspectorOutput = true;
    private bool ignoreAccessCode;
    private bool isAutoAlign = true;
    private bool isGridLayout;
    private bool isSoftwareFallbackEnabled;
    private RelayCommand toGridModeCmd;
    private RelayCommand toPriorityModeCmd;
    private bool showRtspParameters;
    private bool restartOnFailure;
    private bool streamOnOpen;
    private bool? rayfinBrowseContentsWeb;
    private bool showDataOutput = false;
    private bool showEdgeButton = true;
    private bool showFullscreenButton = true;
    private bool showBlackboxButton = true;
    private bool showRecordingButton = true;
    private bool showStillsButton = true;
    private bool showStreamButton = true;
    private bool showImageEnhanceButton = true;
    /// <summary>
    /// Defaults to true when either SKUService flag is set.
    /// </summary>
    private bool showRayfinControls = SKUService.ShowRayfin || SKUService.ShowRayfinOnly;
}
