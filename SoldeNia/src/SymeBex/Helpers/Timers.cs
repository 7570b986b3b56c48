using System.Timers;

namespace SymeBex.Helpers
{
    public static class Timers
    {
        /// <summary>
        /// Starts the timer's interval again from now. A disposed timer throws
        /// ObjectDisposedException and a null one NullReferenceException.
        /// </summary>
        public static void Restart(Timer timer)
        {
            timer.Stop();
            timer.Start();
        }
    }
}
