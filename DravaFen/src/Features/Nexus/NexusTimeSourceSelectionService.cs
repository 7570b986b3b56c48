using System.Collections.Generic;
using System.Linq;
using SoldeNia.Core;
using SymeBex.Interfaces;

namespace DravaFen.Features.Nexus
{
    /// <summary>
    /// Makes the Nexus survey time the program's time as soon as a Nexus client sends one to any
    /// channel's server; the selection is made on the UI thread, where the time sources are bound.
    /// </summary>
    public class NexusTimeSourceSelectionService
    {
        private const string SurveyTimeMessage = "ServerSendSurveyTimeMessage";
        private readonly CompositeTimeSource compositeTimeSource;
        private readonly IDispatcher dispatcher;

        public NexusTimeSourceSelectionService(CompositeTimeSource compositeTimeSource, IEnumerable<NexusTCPServer> servers, IDispatcher dispatcher)
        {
            this.compositeTimeSource = compositeTimeSource;
            this.dispatcher = dispatcher;

            foreach (var server in servers)
                server.MessageReceived += Server_MessageReceived;
        }

        private void Server_MessageReceived(object sender, string message)
        {
            if (message?.Contains(SurveyTimeMessage) != true) return;

            dispatcher.Invoke(() =>
            {
                var nexusTime = compositeTimeSource.TimeSourceServices.OfType<CompositeNexusTimeSource>().FirstOrDefault();
                if (nexusTime != null)
                    compositeTimeSource.SelectedTimeSource = nexusTime;
            });
        }
    }
}
