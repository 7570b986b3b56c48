/*
 * Shows the current date and/or time from the time source as overlay text, refreshed by a timer.
 * Each tick formats Now() with the saved date and time formats. Update then starts or stops the
 * timer to match ShowDate/ShowTime and writes TextOverlay only when a shown part has changed since
 * the last write.
 */
namespace SymeBex.Overlay.ViewModels.Overlays
{
  using SoldeNia.Core.Interfaces;
  using SymeBex.Communicators.Interfaces;
  using SymeBex.Interfaces;
  using SymeBex.Overlay.Attributes;
  using SymeBex.Settings;
  using SymeBex.Settings.Interfaces;
  using SymeBex.ViewModels;
  using System;
  using System.Collections.Generic;
  using System.Timers;

  public class DateTimeVM : TextVM
  {
    private readonly ITimeSourceService timeSource;
    /// <summary>
    /// Fires every millisecond while either part is shown. The lastDate/lastTime comparison in
    /// Update keeps most ticks from changing the text.
    /// </summary>
    private Timer timer;

    private string date = "";
    private string dateFormat = "yyyy/MM/dd";
    private bool showDate = true;
    private bool showTime = true;
    private string time = "";
    /// <summary>
    /// The values last written to the overlay, compared against date and time to skip repeated
    /// writes.
    /// </summary>
    private string lastDate = "";
    private string lastTime = "";
    private string timeFormat = "HH:mm:ss";

    public DateTimeVM(string id, ISettingsService settings, IDispatcher dispatcher, ITimeSourceService timeSource, IEnumerable<ICommunicator> communicators = null)
      : base(id, settings, dispatcher)
    {
      textOverlay = "";
      timer = new Timer
      {
        Interval = 1
      };
      timer.Elapsed += new ElapsedEventHandler(Timer_Tick);

      // Both flags start true, so this call starts the timer.
      Update();
      this.timeSource = timeSource;
    }

    [Savable]
    public string DateFormat
    {
      get => dateFormat;
      set
      {
        Set("DateFormat", ref dateFormat, value);
      }
    }

    [Savable]
    public bool ShowDate
    {
      get => showDate;
      set
      {
        Set("ShowDate", ref showDate, value);
        // Clearing the cached values makes Update see a change. The text is rewritten, blank,
        // until the next tick fills it, and the timer is started or stopped for the new flags.
        date = "";
        time = "";
        Update();
      }
    }

    [Savable]
    public bool ShowTime
    {
      get => showTime;
      set
      {
        Set("ShowTime", ref showTime, value);
        date = "";
        time = "";
        Update();
      }
    }

    /// <summary>
    /// Hides the base property with one tagged as the Text overlay property. Both read and write
    /// the same textOverlay field.
    /// </summary>
    [OverlayPropertyType(Enums.OverlayPropertyTypes.Text)]
    public new string TextOverlay
    {
      get => textOverlay;
      set => Set("TextOverlay", ref textOverlay, value);
    }

    [Savable]
    public string TimeFormat
    {
      get => timeFormat;
      set
      {
        Set("TimeFormat", ref timeFormat, value);
      }
    }

    public override void Close()
    {
      timer.Stop();
      timer.Elapsed -= Timer_Tick;
      timer.Dispose();

      base.Close();
    }

    public override object GetPropertyObject()
    {
      return new { TimeFormat, DateFormat, ShowTime, ShowDate };
    }

    public override void Reset()
    {
      // Going through the setters, not the fields, also restarts the timer and refreshes the text.
      ShowDate = true;
      ShowTime = true;
      base.Reset();
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
      try
      {
        // A format string that cannot be applied throws here. The catch keeps the previous value
        // rather than breaking the tick.
        date = timeSource.Now().ToString(dateFormat);
      }
      catch
      {
        /* let it ride */
      }
      try
      {
        time = timeSource.Now().ToString(timeFormat);
      }
      catch
      {
        /* let it ride */
      }
      Update();
    }

    private void Update()
    {
      if (!timer.Enabled)
        if (showDate || showTime)
          timer.Start();
      // The timer stops when neither part is shown.
      if (timer.Enabled && !showTime && !showDate)
        timer.Stop();

      // Each branch returns early when its shown parts are unchanged. If neither part is shown, no
      // branch matches and the text becomes a single space.
      if (showDate && showTime)
      {
        if (lastDate == date && lastTime == time)
          return;
        lastDate = date;
        lastTime = time;
      }
      else if (showDate && !showTime)
      {
        if (lastDate == date)
          return;
        lastDate = date;
      }
      else if (!showDate && showTime)
      {
        if (lastTime == time)
          return;
        lastTime = time;
      }
      // Parts are joined with one space. With only the time shown, the text is " " plus the time,
      // leading space included.
      TextOverlay = (showDate ? lastDate : "") + " " + (showTime ? lastTime : "");
    }
  }
}
