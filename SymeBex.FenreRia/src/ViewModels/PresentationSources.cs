/*
 * Pairs a presentation with its channels; Channels is excluded from JSON, so only Presentation is
 * serialized or restored.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using SoldeNia.Core.Features.Client;
using SoldeNia.Standard.Models;

namespace SymeBex.FenreRia.ViewModels
{
    public record PresentationSources
	{
		public Presentation Presentation { get; set; }
		[JsonIgnore]
		public IEnumerable<Channel> Channels { get; set; }
	}
}
