using System;
using SoldeNia.Core.Interfaces;

namespace SoldeNia.Core
{
    /// <summary>
    /// The computer's own clock, in local time.
    /// </summary>
    public class InternalClockTimeSource : ITimeSourceService
    {
        public DateTime Now()
        {
            return DateTime.Now;
        }
    }
}
