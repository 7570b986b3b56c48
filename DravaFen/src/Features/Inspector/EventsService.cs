/*
 * Keeps an in-memory list of named inspection events, each with optional field names, and turns
 * each logged occurrence into a CSV row. Calling SetInspectionDirectory replaces the list with
 * events parsed from events.txt in that folder, and CreateEvent adds new definitions and passes
 * each one to the shared SoldeNiaLogger for that same file. TakeEventAsync looks up the event by
 * name, builds "name,value" pairs from DefinedDataRepo.CombinedData for its fields, and hands the
 * row to EventLogger. EventsUpdated fires after every add or load so listeners can refresh.
 */
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using SymeBex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class EventsService
    {
        private const string EventsFile = "events.txt";
        private readonly List<InspectionEvent> events = new();
        private readonly DefinedDataRepo dataRepo;
        private readonly EventLogger eventLogger;
        private readonly ITimeSourceService timeSourceService;
        private string eventsFilename;
        private string currentDirectory = string.Empty;
        public string InspectionDirectory { get; private set; } = string.Empty;

        /// <summary>
        /// LoggingFilename is not set here and must be assigned before taking events, since it is
        /// passed to EventLogger as the file name.
        /// </summary>
        public EventsService(EventLogger eventLogger, DefinedDataRepo dataRepo, ITimeSourceService timeSourceService)
        {
            this.eventLogger = eventLogger;
            this.dataRepo = dataRepo;
            this.timeSourceService = timeSourceService;
        }

        public string LoggingFilename { get => eventsFilename; set => eventsFilename = value; }

        public event EventHandler<IEnumerable<InspectionEvent>>? EventsUpdated;

        public void CreateEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                throw new ArgumentException($"'{nameof(eventName)}' cannot be null or empty.", nameof(eventName));
            }

            var inspectionEvent = new InspectionEvent(eventName, Enumerable.Empty<string>());

            events.Add(inspectionEvent);
            EventsUpdated?.Invoke(this, events);

            // The definition line written for a field-less event is just its name.
            SoldeNiaLogger.Instance.Write(eventName, EventsFile, InspectionDirectory);
        }

        public void CreateEvent(string eventName, string fieldNames)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                throw new ArgumentException($"'{nameof(eventName)}' cannot be null or empty.", nameof(eventName));
            }

            if (string.IsNullOrEmpty(fieldNames))
            {
                throw new ArgumentException($"'{nameof(fieldNames)}' cannot be null or empty.", nameof(fieldNames));
            }

            // Each comma-separated name loses every character other than ASCII letters, digits and
            // hyphen, so " Speed (m/s)" becomes "Speedms"; names left empty are dropped.
            var rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9-]");
            var fieldList = fieldNames.Split(',')
                                      .Select(f => rgx.Replace(f, string.Empty).Trim())
                                      .Where(f => !string.IsNullOrEmpty(f));
            var inspectionEvent = new InspectionEvent(eventName, fieldList);

            events.Add(inspectionEvent);
            EventsUpdated?.Invoke(this, events);

            // The stored line uses the cleaned names, so it matches the fields the event actually
            // holds.
            SoldeNiaLogger.Instance.Write(eventName + "," + string.Join(',', fieldList), EventsFile, InspectionDirectory);
        }

        public string GetDataForEventCSV(string eventName)
        {
            // Only the first event with a matching name is used if names repeat; an unknown name
            // yields an empty string.
            var inspectionEvent = events.FirstOrDefault(e => e.Name == eventName);
            if (inspectionEvent == null)
            {
                return string.Empty;
            }

            var combinedData = dataRepo.CombinedData;
            var dataForEvent = string.Empty;

            // Each field adds ",name,value", with an empty value when CombinedData has no such
            // key: fields Speed and Depth with only Speed=12 give ",Speed,12,Depth,".
            foreach (string? field in inspectionEvent.Fields)
            {
                dataForEvent += "," + field + "," +
                                (combinedData.Any(f => f.Key == field) ?
                                combinedData.First(f => f.Key == field).Value : string.Empty);
            }

            return dataForEvent;
        }

        public async Task<IEnumerable<InspectionEvent>> GetEventsAsync()
        {
            return events;
        }

        public void SetInspectionDirectory(string directory)
        {
            InspectionDirectory = directory;
            LoadEvents(directory);
        }

        public async Task<bool> TakeEventAsync(string eventName)
        {
            return await TakeEventAsync(eventName, string.Empty);
        }

        public Task<bool> TakeEventAsync(DateTime timestamp, string eventName, string note)
        {
            // The data is built here, and the overload below builds it again only when it comes
            // back empty.
            return TakeEventAsync(timestamp, eventName, note, GetDataForEventCSV(eventName));
        }

        public Task<bool> TakeEventAsync(DateTime timestamp, string eventName, string note, string dataToLog)
        {
            var evt = events.FirstOrDefault(e => e.Name == eventName);
            // An undefined event is still logged, but with the current time and no data instead of
            // the given timestamp.
            if (evt == null)
            {
                return eventLogger.TakeEventAsync(currentDirectory, eventsFilename, eventName, note);
            }

            if (string.IsNullOrEmpty(dataToLog))
            {
                dataToLog = GetDataForEventCSV(eventName);
            }

            return eventLogger.TakeEventAsync(timestamp, currentDirectory, eventsFilename, eventName, note, dataToLog);
        }

        public Task<bool> TakeEventAsync(string eventName, string note)
        {
            return TakeEventAsync(timeSourceService.Now(), eventName, note);
        }

        private void LoadEvents(string directory)
        {
            // Clearing first means switching directories replaces the events rather than merging
            // them.
            events.Clear();

            var file = new FileInfo(Path.Combine(directory, EventsFile));
            if (file.Exists)
            {
                var lines = File.ReadAllLines(file.FullName).Where(e => !string.IsNullOrEmpty(e));

                var loadedEvents = new List<InspectionEvent>();
                foreach (var line in lines)
                {
                    var incomingEvent = new InspectionEvent("", Enumerable.Empty<string>());
                    // Lines that TryParse rejects are skipped without error.
                    if (InspectionEvent.TryParse(line, out incomingEvent))
                    {
                        loadedEvents.Add(incomingEvent);
                    }
                }

                events.AddRange(loadedEvents);
            }

            // Raised even when no file exists, so listeners see the now-empty list.
            EventsUpdated?.Invoke(this, events);
        }
    }
}
