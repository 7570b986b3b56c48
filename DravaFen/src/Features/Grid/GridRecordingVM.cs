/*
 * Exposes synchronised grid recording to the view. Commands start and stop recording and RDI and
 * take frame grabs on a SyncRecordingService, and each one first checks that the service's path
 * configuration is valid. The service's split-time, duration, state and error events are mirrored
 * into properties or dialogs on the dispatcher, but only while the grid mode tracker reports the
 * view active. Split time is the only value pushed back to the service and the only one
 * ApplySettingsAsync copies, and runtime state is kept out of JSON.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Recording;
using SymeBex.Attributes;
using SymeBex.Enums;
using SymeBex.Interfaces;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DravaFen.Features.Grid;

[Obfuscation(Exclude = true)]
public class GridRecordingVM : ObservableObject, ISetting, IId
{
    readonly IDialogService dialogService;
    readonly IDispatcher dispatcher;
    readonly IGridModeTracker gridModeTracker;
    /// <summary>
    /// Maps the recorder that raised an error to the channel number shown in the error message.
    /// </summary>
    readonly Func<SoldeNiaRecorder, int> getChannelNumber;
    readonly SyncRecordingService syncRecordingService;
    bool isRecording;

    RecordingStates recordingState;

    bool reevaluateTags;

    RelayCommand startCmd;
    RelayCommand startRDICmd;
    RelayCommand stopCmd;
    RelayCommand stopRDICmd;
    RelayCommand takeFramegrabsCmd;

    TimeSpan recordingDuration;
    /// <summary>
    /// Stays 15 until a saved setting, a clone or a service event replaces it.
    /// </summary>
    int splitTimeMinutes = 15;

    /// <summary>
    /// Deserialization path: no services are set, so the commands and IsPathValid would dereference
    /// null, while SplitTimeMinutes checks for it.
    /// </summary>
    [JsonConstructor]
    public GridRecordingVM(int id)
    {
        Id = id;
    }

    public GridRecordingVM(SyncRecordingService syncRecordingService, IDialogService dialogService,
                            IDispatcher dispatcher, int id, IGridModeTracker gridModeTracker, Func<SoldeNiaRecorder, int> getChannelNumber)
        : this(id)
    {
        this.syncRecordingService = syncRecordingService;
        this.dialogService = dialogService;
        this.dispatcher = dispatcher;
        this.gridModeTracker = gridModeTracker;
        this.getChannelNumber = getChannelNumber;
        syncRecordingService.SplitTimeMinutesChanged += SyncRecordingService_SplitTimeMinutesChanged;
        syncRecordingService.RecordingDurationChanged += SyncRecordingService_RecordingDurationChanged;
        syncRecordingService.RecordingStateChanged += SyncRecordingService_RecordingStateChanged;
        syncRecordingService.RecordingError += SyncRecordingService_RecordingError;
    }

    private void SyncRecordingService_RecordingError(object sender, string e)
    {
        // this event is not triggered from this view. return when not visible
        if (!gridModeTracker.IsActive)
        {
            return;
        }

        string msg = e;
        // The sender is cast to SoldeNiaRecorder, so these events must come from a recorder; the
        // channel is looked up even when the message is shown unchanged.
        int index = getChannelNumber((SoldeNiaRecorder)sender);
        // The pattern is unanchored: it matches the first run of word characters followed by a
        // comma and takes the rest of that line as the detail. For example "Cam,disk full" from a
        // recorder on channel 3 becomes "Error recording on Channel 3:" then "disk full"; text
        // with no comma is shown as is.
        var match = Regex.Match(e, @"(\w+),(.+)");
        if (match.Success)
        {
            msg = $"Error recording on Channel {index}:\n{match.Groups[2].Value}";
        }
        dialogService.ShowDialog(msg, "Grid Recording Error");
    }

    [PrimaryKey]
    public int Id
    { get; set; }

    [JsonIgnore]
    public bool IsRecording { get => isRecording; private set => Set(ref isRecording, value); }

    [JsonIgnore]
    public TimeSpan RecordingDuration { get => recordingDuration; private set => Set(ref recordingDuration, value); }

    [JsonIgnore]
    public RecordingStates RecordingState
    {
        get => recordingState; private set
        {
            // IsRecording is updated only when the state actually changes, and it is true only for
            // RecordingStates.Recording.
            if (!Set(ref recordingState, value))
            {
                return;
            }
            IsRecording = value == RecordingStates.Recording;
        }
    }

    /// <summary>
    /// Stored and serialized only; nothing in this class reads it.
    /// </summary>
    public bool ReevaluateTags { get => reevaluateTags; set => Set(ref reevaluateTags, value); }

    public int SplitTimeMinutes
    {
        get => splitTimeMinutes;
        set
        {
            // A changed value is pushed to the service; when the service echoes the same number
            // through its event, Set returns false and the service is not written again.
            if (Set(ref splitTimeMinutes, value))
            {
                if (syncRecordingService == null)
                {
                    return;
                }
                syncRecordingService.SplitTimeMinutes = value;
            }
        }
    }

    [JsonIgnore]
    public RelayCommand StartCmd => startCmd ??= new RelayCommand(() =>
    {
        if (!IsPathValid())
        {
            return;
        }

        // Called without await, so the command returns as soon as the call starts.
        syncRecordingService.StartRecordingAsync();
    });

    [JsonIgnore]
    public RelayCommand StartRDICmd => startRDICmd ??= new RelayCommand(() =>
    {
        if (!IsPathValid())
        {
            return;
        }

        syncRecordingService.StartRDI();
    });

    [JsonIgnore]
    public RelayCommand StopCmd => stopCmd ??= new RelayCommand(() =>
    {
        if (!IsPathValid())
        {
            return;
        }
        syncRecordingService.StopRecordingAsync();
    });

    [JsonIgnore]
    public RelayCommand StopRDICmd => stopRDICmd ??= new RelayCommand(() =>
    {
        if (!IsPathValid())
        {
            return;
        }

        syncRecordingService.StopRDIAsync();
    });

    [JsonIgnore]
    public RelayCommand TakeFramegrabsCmd => takeFramegrabsCmd ??= new RelayCommand(() =>
    {
        if (!IsPathValid())
        {
            return;
        }
        syncRecordingService.TakeFramegrab();
    });

    public Task ApplySettingsAsync(object clone)
    {
        // clone must be a GridRecordingVM or the next line throws; only split time is copied.
        var g = clone as GridRecordingVM;
        SplitTimeMinutes = g.SplitTimeMinutes;
        return Task.CompletedTask;
    }

    bool IsPathValid()
    {
        // On a failed check the user is told to pick a folder while in Sync Mode, and the calling
        // command does nothing.
        if (!syncRecordingService.IsPathValid())
        {
            dialogService.Show("The directory configuration for Priority Mode and Sync Mode are independent. Please select a folder from the lower right Folder Settings button while in Sync Mode.", "SoldeNia");
            return false;
        }

        return true;
    }

    void SyncRecordingService_RecordingDurationChanged(object sender, TimeSpan e)
    {
        // this event is not triggered from this view. return when not visible
        if (!gridModeTracker.IsActive)
        {
            return;
        }

        // The property is set through the dispatcher rather than on the thread that raised the
        // event.
        dispatcher.Invoke(() => RecordingDuration = e);
    }

    void SyncRecordingService_RecordingStateChanged(object sender, RecordingStates e)
    {
        // this event is not triggered from this view. return when not visible
        if (!gridModeTracker.IsActive)
        {
            return;
        }
        dispatcher.Invoke(() => RecordingState = e);
    }

    void SyncRecordingService_SplitTimeMinutesChanged(object sender, int e)
    {
        // this event is not triggered from this view. return when not visible
        if (!gridModeTracker.IsActive)
        {
            return;
        }
        // Goes through the setter, which would forward to the service, but Set sees an equal value
        // and skips that.
        dispatcher.Invoke(() => SplitTimeMinutes = e);
    }
}
