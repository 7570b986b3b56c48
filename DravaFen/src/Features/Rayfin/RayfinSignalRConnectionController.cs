/*
 * Registers two SignalR hub handlers that each reply to the caller identified by the string
 * argument. "GetRayfins" replies with the name and IP of each detected camera. "PostStartRayfin"
 * waits one second, then replies with a fixed streaming status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Hub;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Rayfin
{
	public class RayfinSignalRConnectionController
	{
		public RayfinSignalRConnectionController(HubConnection connection, HubService hubService, RayfinDetectionService rayfinDetectionService, RayfinRTSPInputVM rayfinInput, DravaFen.ViewModels.SoldeNiaMultiStreamingVM streaming)
		{
			connection.On<string>("GetRayfins", async (c) =>
			{
				// ToArray takes a snapshot, so detection changes during the loop do not affect
				// this reply.
				var cameras = rayfinDetectionService.Cameras.ToArray();
				var rayfins = new List<Dictionary<string, string>>();

				foreach (var camera in cameras)
				{
					var rayfin = new Dictionary<string, string>() { { "Name", camera.Camera.CameraName }, { "IP", camera.Camera.IPAddress } };
					rayfins.Add(rayfin);
				}
				await hubService.Post(c, "Rayfins", rayfins);
			});
			
			connection.On<string>("PostStartRayfin", async (c) =>
			{
				await Task.Delay(TimeSpan.FromSeconds(1));

				// The reply is fixed: index 0 with state true.
				bool state = true;
				int selectedIndex = 0;
				await hubService.Post(c, "IsStreaming", new Tuple<int, bool?>(selectedIndex, state));
			});
		}
	}
}
