using System;
using System.Collections.Generic;
using SymeBex.Services;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Defines every message the relay service carries and raises DataDefined with the source the
    /// message came from as sender; a message that no definition names raises nothing.
    /// </summary>
    public class DataDefinitionParsingService : IDataDefinitionParsingService
    {
        private readonly DataDefiningService definingService;

        public DataDefinitionParsingService(DataRelayService relayService, DataDefiningService definingService)
        {
            this.definingService = definingService;
            relayService.DataReceived += RelayService_DataReceived;
        }

        public event EventHandler<Dictionary<string, string>> DataDefined;

        private void RelayService_DataReceived(object sender, string e)
        {
            var defined = definingService.Define(e);
            if (defined.Count == 0)
            {
                return;
            }

            DataDefined?.Invoke(sender, defined);
        }
    }
}
