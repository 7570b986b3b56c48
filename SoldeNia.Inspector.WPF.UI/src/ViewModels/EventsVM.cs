/*
 * Keeps a bindable list of inspection events in step with the events service. It subscribes to
 * EventsUpdated at construction and replaces the whole list on every update.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Inspector.WPF.UI.Extensions;
using SoldeNia.Inspector.WPF.UI.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using SoldeNia.Inspector.WPF.UI.Services;
using SymeBex.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoldeNia.Inspector.WPF.UI.ViewModels
{
    public class EventsVM : ObservableObject
    {
        #region ctors

        public EventsVM(IEventsService eventsService, SnackbarService snackbarService, IDispatcher dispatcher)
        {
            this.eventsService = eventsService;
            this.snackbarService = snackbarService;
            this.dispatcher = dispatcher;
            eventsService.EventsUpdated += EventLoader_EventsUpdated;
        }

        #endregion ctors

        #region fields

        readonly IDispatcher dispatcher;
        readonly IEventsService eventsService;
        readonly SnackbarService snackbarService;
        private RelayCommand<string> createEventCmd = null;
        private RelayCommand<string> removeEventCmd = null;
        private RelayCommand<string> takeEventCmd = null;

        #endregion fields

        #region props

        public ObservableCollection<InspectionEvent> Events { get; } = new ObservableCollection<InspectionEvent>();

        #endregion props

        #region methods

        /// <summary>
        /// Each update is treated as a full snapshot, so the collection is cleared and refilled
        /// rather than merged. This runs inside dispatcher.Invoke, so the bound collection is
        /// changed through the dispatcher instead of directly in the raising call.
        /// </summary>
        private void EventLoader_EventsUpdated(object? sender, IEnumerable<InspectionEvent> e)
        {
            dispatcher.Invoke(() =>
            {
                Events.Clear();
                Events.AddRange(e);
            });
        }

        #endregion methods
    }
}
