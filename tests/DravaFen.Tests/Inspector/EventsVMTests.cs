/*
 * Feeds inspection events through a hand-raised service and a dispatcher that holds posted work.
 * This shows that EventsVM changes its list only when the dispatcher runs, and that each update
 * replaces the list rather than adding to it. A second test covers InspectionEvent.TryParse, where
 * the first comma-separated part is the name and the rest are fields.
 */
using SoldeNia.Inspector.WPF.UI.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using SoldeNia.Inspector.WPF.UI.Services;
using SoldeNia.Inspector.WPF.UI.ViewModels;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Tests.Inspector
{
    public class EventsVMTests
    {
        class EventsService : IEventsService
        {
            public event EventHandler<IEnumerable<InspectionEvent>> EventsUpdated;

            /// <summary>
            /// Each line is parsed with TryParse and the test fails at once if any is rejected, so
            /// Raise only ever sends valid events.
            /// </summary>
            public void Raise(params string[] lines) => EventsUpdated?.Invoke(this, lines.Select(l =>
            {
                Assert.True(InspectionEvent.TryParse(l, out var e));
                return e;
            }).ToList());
        }

        /// <summary>
        /// Holds the work until Run, as a UI thread would.
        /// </summary>
        class QueueDispatcher : IDispatcher
        {
            public readonly List<Action> Queue = new List<Action>();

            /// <summary>
            /// Value requests throw, so the view model is shown not to ask this dispatcher for a
            /// result on these paths.
            /// </summary>
            public T Invoke<T>(Func<T> func) => throw new NotSupportedException();

            public void Invoke(Action action) => Queue.Add(action);

            public void Run()
            {
                // Runs everything queued so far, then empties the queue so the next Run does not
                // replay it.
                Queue.ForEach(a => a());
                Queue.Clear();
            }
        }

        [Fact]
        public void EventsFollowTheServiceThroughTheDispatcher()
        {
            var service = new EventsService();
            var dispatcher = new QueueDispatcher();
            var vm = new EventsVM(service, new SnackbarService(), dispatcher);

            service.Raise("dive,depth,time", "note");
            // The update is only queued, so the list stays empty until Run.
            Assert.Empty(vm.Events);
            dispatcher.Run();
            // The first part of each line becomes the name, and a line with no commas gets no
            // fields.
            Assert.Equal(new[] { "dive", "note" }, vm.Events.Select(e => e.Name));
            Assert.Equal(new[] { "depth", "time" }, vm.Events[0].Fields);
            Assert.Empty(vm.Events[1].Fields);

            // A later update replaces the list, so only anomaly remains.
            service.Raise("anomaly,heading");
            dispatcher.Run();
            Assert.Equal("anomaly", Assert.Single(vm.Events).Name);
        }

        [Fact]
        public void TryParseKeepsEmptyFieldsAndRejectsEmptyLines()
        {
            Assert.True(InspectionEvent.TryParse("a,,b", out var e));
            // An empty middle part is kept as an empty field rather than dropped.
            Assert.Equal(new[] { "", "b" }, e.Fields);
            Assert.False(InspectionEvent.TryParse("", out e));
            // On failure the out value is null.
            Assert.Null(e);
        }
    }
}
