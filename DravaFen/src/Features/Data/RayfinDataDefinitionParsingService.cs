/*
 * Wraps another parsing service and re-raises its DataDefined events with this wrapper as the
 * sender. An event from a RayfinDataListener whose name contains "Rayfin" passes only if the name
 * contains the configured IPAddress. Every other event passes unchanged.
 */
using System.Collections.Generic;
using SoldeNia.Core.Features.DefinedData;
using DravaFen.Features.Rayfin;
using System;

namespace DravaFen.Features.Data;

internal class RayfinDataDefinitionParsingService : IDataDefinitionParsingService
{
    private readonly RayfinRTSPInputVM? rayfin;

    public RayfinDataDefinitionParsingService(RayfinRTSPInputVM? rayfin, IDataDefinitionParsingService parsingService) {
        parsingService.DataDefined += ParsingService_DataDefinitionParsed;
        this.rayfin = rayfin;
    }

    public event EventHandler<Dictionary<string, string>>? DataDefined;

    private void ParsingService_DataDefinitionParsed(object? sender, Dictionary<string, string> e) {
        // Definitions from any other listener type pass through unfiltered.
        if (sender is not RayfinDataListener listener) {
            DataDefined?.Invoke(this, e);
            return;
        }

        if (!listener.ToString().Contains("Rayfin")) {
            DataDefined?.Invoke(this, e);
            return;
        }

        // A null rayfin or null IPAddress drops every Rayfin-named definition.
        if (rayfin?.IPAddress is null || !listener.ToString().Contains(rayfin.IPAddress)) return;
        DataDefined?.Invoke(this, e);
    }
}
