using System;
using System.Collections.Generic;
using System.Linq;
using SoldeNia.Core.Interfaces;

namespace DravaFen.Features.Nexus
{
    /// <summary>
    /// The survey time that the Nexus clients of all channels send: Now answers the time of the
    /// first channel whose client has sent one, and the default time while none has.
    /// </summary>
    public class CompositeNexusTimeSource : ITimeSourceService
    {
        private readonly List<NexusRecordingService> recordingServices = new();
        private readonly object sync = new();

        public void Add(NexusRecordingService recordingService)
        {
            lock (sync)
                recordingServices.Add(recordingService);
        }

        public DateTime Now()
        {
            List<NexusRecordingService> current;
            lock (sync)
                current = recordingServices.ToList();

            return current.Select(s => s.Now()).FirstOrDefault(t => t != default);
        }
    }
}
