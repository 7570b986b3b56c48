/*
 * Turns comma-separated event text into an immutable event name plus its list of fields. TryParse
 * is the entry point, and it reports failure by returning false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.Inspector.WPF.UI.Models
{
    public class InspectionEvent
    {
        #region ctors

        public InspectionEvent(string name, IEnumerable<string> fields)
        {
            Name = name;
            Fields = fields;
        }

        #endregion ctors

        #region props

        /// <inheritdoc cref="IRemoteInspectorService.GetAvailableEventsAsync"/>
        public IEnumerable<string> Fields { get; }

        /// <inheritdoc cref="IRemoteInspectorService.GetAvailableEventsAsync"/>
        public string Name { get; }
        #endregion props

        #region methods

        /// <summary>
        /// The first comma-separated segment becomes Name and the remaining segments become Fields,
        /// in order and untrimmed. For example, "Dive,depth, time" gives Name "Dive" and Fields
        /// ["depth", " time"]. Null or empty input returns false and leaves evt null.
        /// </summary>
        public static bool TryParse(string str, out InspectionEvent evt)
        {
            evt = null;
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            try
            {
                var s = str.Split(',');

                if (s.Length == 1)
                {
                    evt = new InspectionEvent(s[0], Enumerable.Empty<string>());
                    return true;
                }

                var details = new List<string>();
                for (int i = 1; i < s.Length; i++)
                {
                    details.Add(s[i]);
                }

                evt = new InspectionEvent(s[0], details);

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion methods
    }
}
