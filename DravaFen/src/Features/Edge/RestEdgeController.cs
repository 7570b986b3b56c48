/*
 * HTTP GET endpoints that start or stop every edge output channel at once. StartAll first checks
 * that the edge server is connected and that at least one channel has a started input, and returns
 * 400 Bad Request otherwise. StopAll calls stop on each channel with no checks.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravaFen.Features.Edge
{
	[Obfuscation(Exclude = true)]
	public class RestEdgeController : WebApiController
	{
		private readonly IEnumerable<EdgeOutputService> edgeOutputs;
		private readonly EdgeSourcesService edgeSourcesService;

		public RestEdgeController(IEnumerable<EdgeOutputService> edgeOutputs, EdgeSourcesService edgeSourcesService)
		{
			this.edgeOutputs = edgeOutputs;
			this.edgeSourcesService = edgeSourcesService;
		}

		[Route(HttpVerbs.Get, "/startall")]
		public void StartAll()
		{
			if (!edgeSourcesService.IsConnected)
				throw HttpException.BadRequest("Not connected to edge server.");

			// One started input is enough; channels without an input are still sent the start
			// call.
			if (!edgeOutputs.Any(e => e.IsInputStarted))
				throw HttpException.BadRequest("There are no inputs started on any channels.");

			foreach (var output in edgeOutputs)
			{
				try
				{
					// An ArgumentNullException skips this channel and moves on to the next. An
					// EdgeStreamingException ends the loop with a 400 carrying its message, so
					// later channels are not started.
					output.StartAsync();
				}
				catch (ArgumentNullException)
				{
				}
				catch (EdgeStreamingException e)
				{
					throw HttpException.BadRequest(e.Message);
				}
			}
		}

		[Route(HttpVerbs.Get, "/stopall")]
		public void StopAll()
		{
			foreach (var output in edgeOutputs)
				output.StopAsync();
		}
	}
}
