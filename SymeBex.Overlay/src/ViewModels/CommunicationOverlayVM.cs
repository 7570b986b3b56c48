/*
 * Base for overlays driven by an embedded MatcherVM. Each match update reaches the subclass's
 * Matcher_MatchUpdated and then restarts an optional inactivity timer, whose Elapsed event calls
 * the subclass's TimeoutTimer_Tick. Changing Timeout retunes the timer live, and turning
 * UseTimeout off stops it.
 */
using SymeBex.Interfaces;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Threading.Tasks;

namespace SymeBex.Overlay.ViewModels;

public abstract class CommunicationOverlayVM : BaseOverlayVM
{
    private readonly System.Timers.Timer? timeoutTimer;
    /// <summary>
    /// In milliseconds, and also the timer's Interval: the constructor sets it and the Timeout
    /// setter keeps it in step.
    /// </summary>
    private int timeout = 5000;
    private bool useTimeout;

    public event EventHandler<string>? DataRecieved;
    public MatcherVM Matcher { get; }

    [Savable]
    public int Timeout
    {
        get => timeout;
        set
        {
            if (Set(nameof(Timeout), ref timeout, value))
            {
                if (timeoutTimer is not null)
                    timeoutTimer.Interval = value;
            }
        }
    }

    [Savable]
    public bool UseTimeout
    {
        get => useTimeout;
        set
        {
            if (Set(nameof(UseTimeout), ref useTimeout, value) && !value)
            {
                timeoutTimer?.Stop();
            }
        }
    }

    public CommunicationOverlayVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
    {
        timeoutTimer = new System.Timers.Timer();
        timeoutTimer.Elapsed += TimeoutTimer_Tick;
        timeoutTimer.Interval = Timeout;
        Matcher = new MatcherVM(id, settings, dispatcher);
        Matcher.MatchUpdated += Matcher_MatchUpdated;
        // Subscribed after Matcher_MatchUpdated, so the subclass handler runs first and the
        // countdown restarts after it.
        Matcher.MatchUpdated += ResetTimeout;
        Components.Add(Matcher);
    }

    protected abstract void Matcher_MatchUpdated(object? sender, string e);

    public override Task LoadSettingsAsync()
    {
        return base.LoadSettingsAsync();
    }

    protected void InvokeDataRecieved(string data)
    {
        DataRecieved?.Invoke(this, data);
    }

    /// <summary>
    /// Stop then Start restarts the countdown, so the tick comes Timeout ms after the latest match.
    /// With UseTimeout off the timer stays stopped.
    /// </summary>
    protected void ResetTimeout(object? sender, string e)
    {
        timeoutTimer?.Stop();
        if (UseTimeout)
        {
            timeoutTimer?.Start();
        }
    }

    protected void StopTimeout(object? sender, string e)
    {
        timeoutTimer?.Stop();
    }

    protected abstract void TimeoutTimer_Tick(object? sender, EventArgs e);
}
