using System;
using System.Diagnostics;
using System.Threading;

namespace SymeBex
{
    /// <summary>
    /// Measures the time since Start with a stopwatch, and raises Tick once a second while it
    /// runs, so that listeners can show the running Duration.
    /// </summary>
    public class PrecisionTimer
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
        private readonly Stopwatch stopwatch = new Stopwatch();
        private Timer timer;

        public event EventHandler Tick;

        public TimeSpan Duration => stopwatch.Elapsed;

        /// <summary>
        /// Starts counting again from zero.
        /// </summary>
        public void Start()
        {
            timer?.Dispose();
            stopwatch.Restart();
            timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        }

        /// <summary>
        /// Stops the ticks; Duration keeps the time counted up to here.
        /// </summary>
        public void Stop()
        {
            timer?.Dispose();
            timer = null;
            stopwatch.Stop();
        }
    }
}
