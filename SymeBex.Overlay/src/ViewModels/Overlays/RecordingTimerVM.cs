/*
 * Shows elapsed recording time as text, starting from "00:00:00". The timer's
 * RecordingDurationChanged event rewrites TextOverlay, and Close unsubscribes before running the
 * base close.
 */
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings.Interfaces;
using System;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays;

public class RecordingTimerVM : TextVM
{
    public RecordingTimerVM(string id, ISettingsService settings, IRecordingTimer timer, IDispatcher dispatcher) : base(id, settings, dispatcher)
    {
        textOverlay = "00:00:00";
        this.timer = timer;
        timer.RecordingDurationChanged += Timer_RecordingSecondsUpdated;
    }

    private readonly IRecordingTimer timer;

    [OverlayPropertyType(OverlayPropertyTypes.Text)]
    public string TextOverlay { get => textOverlay; set => Set(nameof(TextOverlay), ref textOverlay, value); }

    public override void Close()
    {
        timer.RecordingDurationChanged -= Timer_RecordingSecondsUpdated;
        base.Close();
    }

    private void Timer_RecordingSecondsUpdated(object sender, TimeSpan e)
    {
        // hh is the hour within a day, so a duration of 1 day, 1 hour, 3 minutes and 4 seconds
        // shows as 01:03:04.
        TextOverlay = e.ToString("hh\\:mm\\:ss");
    }
}
