using System;
using SoldeNia.Core.Interfaces;

namespace DravaFen.Tests
{
    /// <summary>
    /// A clock that always answers the time it holds.
    /// </summary>
    public class FixedClock : ITimeSourceService
    {
        public FixedClock(DateTime time) => Time = time;

        public DateTime Time { get; set; }

        public DateTime Now() => Time;
    }
}
