using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Interfaces;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace SoldeNia.Core
{
    /// <summary>
    /// A clock set by the time that a data source carries: the defined "Time" value of the chosen
    /// source, with its "Date" when the data has one (today's date otherwise). Between two
    /// readings the time runs on from the last one; before the first reading it is the computer's
    /// clock.
    /// </summary>
    public class DataTimeSource : ITimeSourceService
    {
        private static readonly string[] timeFormats = { "HHmmss.FFF", "HHmmss", "HH:mm:ss.FFF", "HH:mm:ss" };
        private static readonly string[] dateFormats = { "ddMMyy", "yyyy-MM-dd", "dd/MM/yyyy" };

        private readonly Stopwatch sinceMatched = new Stopwatch();
        private DateTime matched = DateTime.MinValue;

        public DataTimeSource(IDataDefinitionParsingService parsingService)
        {
            parsingService.DataDefined += ParsingService_DataDefined;
        }

        /// <summary>
        /// Raised with each time read from the data source.
        /// </summary>
        public event EventHandler<DateTime> DateTimeMatched;

        /// <summary>
        /// The source whose data sets the time; data of other sources is not read.
        /// </summary>
        public ISenderReceiver<CommunicationData> DataSource { get; set; }

        public DateTime Now()
        {
            lock (sinceMatched)
            {
                return matched == DateTime.MinValue ? DateTime.Now : matched + sinceMatched.Elapsed;
            }
        }

        public override string ToString() => "Data";

        /// <summary>
        /// Reads "123519.00" or "12:35:19" as a time, and "230394" (ddMMyy), "1994-03-23" or
        /// "23/03/1994" as a date; values in other forms are not read.
        /// </summary>
        private static bool TryGetDateTime(Dictionary<string, string> data, DateTime today, out DateTime dateTime)
        {
            dateTime = default;
            if (!data.TryGetValue("Time", out var timeText)
                || !DateTime.TryParseExact(timeText, timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return false;
            }

            var date = today.Date;
            if (data.TryGetValue("Date", out var dateText)
                && !DateTime.TryParseExact(dateText, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return false;
            }

            dateTime = date.Date + time.TimeOfDay;
            return true;
        }

        private void ParsingService_DataDefined(object sender, Dictionary<string, string> e)
        {
            if (DataSource is null || !ReferenceEquals(sender, DataSource))
            {
                return;
            }

            if (!TryGetDateTime(e, DateTime.Now, out var dateTime))
            {
                return;
            }

            lock (sinceMatched)
            {
                matched = dateTime;
                sinceMatched.Restart();
            }

            DateTimeMatched?.Invoke(this, dateTime);
        }
    }
}
