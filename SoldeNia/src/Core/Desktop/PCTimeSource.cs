/*
 * Time source over the internal clock that clears TimeZoneInfo's cached zone data whenever Windows
 * reports a system time change, so later local-time conversions reread the current settings.
 */
using Microsoft.Win32;
using System;
using SoldeNia.Core.Interfaces;

namespace SoldeNia.Core.Desktop
{
    public class PCTimeSource : InternalClockTimeSource, ITimeSourceService
    {
        public PCTimeSource()
        {
            SystemEvents.TimeChanged += (_, __) =>
            {
                TimeZoneInfo.ClearCachedData();
            };
        }
    }
}
