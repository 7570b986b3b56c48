using SoldeNia.Inspector.WPF.UI.Models;
using System;
using System.Collections.Generic;

namespace SoldeNia.Inspector.WPF.UI.Interfaces
{
    public interface IEventsService
    {
        /// <summary>
        /// Raised with the whole current list of event types whenever it changes.
        /// </summary>
        event EventHandler<IEnumerable<InspectionEvent>> EventsUpdated;
    }
}
