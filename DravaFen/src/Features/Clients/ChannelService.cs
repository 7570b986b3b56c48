/*
 * Reads and applies the setup of a fixed number of numbered channels. GetChannel builds a Channel
 * snapshot from the live state of each slot's source view models. ExecuteChannelAsync applies a
 * requested Channel: it stops the slot's inputs, starts the selected input, then configures and
 * starts the slot's streamer. Slot objects are found in two ways: the view model arrays by an Id
 * equal to index + 1, and ethernetSources, channelNameVMs and networkStatsServices by array
 * position. ExecuteChannelAsync and StopAsync both use ExecuteStopInputProfileAsync, which waits
 * until every input reports stopped.
 */
using System.Text.RegularExpressions;
using SoldeNia.Core.Enums;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Models;
using DravaFen.Features.Channels;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;

namespace DravaFen.Features.Clients;

public class ChannelService
{
	/// <summary>
	/// Supplies the camera list that TryParseIpCam searches by IP address to tell an IP camera from
	/// a plain RTSP address.
	/// </summary>
	private readonly OnvifCameraService cameraFinder;
	private readonly CaptureSourceVM[] captureSources;
	private readonly ChannelNameVM[] channelNameVMs;
	private readonly PresentationInputVM[] cloudSources;
	private readonly IDispatcher dispatcher;
	private readonly SoldeNiaFileClass[] ethernetSources;
	private readonly LiveSourceVM[] livesources;
	private readonly NetworkStatsService[] networkStatsServices;
	/// <summary>
	/// Upper bound for GetChannels and StopAllAsync; slots are numbered 0 to numberOfChannels - 1.
	/// </summary>
	private readonly int numberOfChannels;
	private readonly PresentationSourcesService presentationService;
	private readonly ProgressService progressService;
	private readonly RayfinService[] rayfinServices;
	private readonly IRTSPGrabber rtspGrabber;
	private readonly SoldeNiaMultiStreamingVM[] streamingVMs;
	/// <summary>
	/// Holds the presentations fetched during the most recent streaming setup in
	/// ExecuteChannelAsync.
	/// </summary>
	private IEnumerable<Presentation>? presentations;

	public ChannelService(
		LiveSourceVM[] livesources,
		SoldeNiaFileClass[] ethernetSources,
		CaptureSourceVM[] captureSources,
		PresentationInputVM[] cloudSources,
		IDispatcher dispatcher,
		SoldeNiaMultiStreamingVM[] streamingVMs,
		NetworkStatsService[] networkStatsServices,
		PresentationSourcesService presentationService,
		OnvifCameraService cameraFinder,
		ProgressService progressService,
		IRTSPGrabber rtspGrabber,
		int numberOfChannels,
		ChannelNameVM[] channelNameVMs,
		RayfinService[] rayfinServices
	)
	{
		this.livesources = livesources;
		// ethernetSources is the only argument checked for null here; the other arrays are stored
		// as given.
		this.ethernetSources = ethernetSources ?? throw new ArgumentNullException(nameof(ethernetSources));
		this.captureSources = captureSources;
		this.cloudSources = cloudSources;
		this.dispatcher = dispatcher;
		this.streamingVMs = streamingVMs;
		this.networkStatsServices = networkStatsServices;
		this.presentationService = presentationService;
		this.cameraFinder = cameraFinder;
		this.progressService = progressService;
		this.rtspGrabber = rtspGrabber;
		this.numberOfChannels = numberOfChannels;
		this.channelNameVMs = channelNameVMs;
		this.rayfinServices = rayfinServices;
	}

	/// <summary>
	/// Applies a requested channel to slot index. When it differs from the current snapshot, the
	/// slot's inputs are stopped and the chosen input is started. The output settings are then
	/// pushed to the streamer, which is started if startStream is set. Failures surface as
	/// exceptions thrown by SetError.
	/// </summary>
	public async Task ExecuteChannelAsync(int index, Channel channel, bool startStream = true)
	{
		// Screen capture and Rayfin requests are silently ignored when the product variant hides
		// them, so nothing is stopped or started.
		if (channel.SelectedType == InputTypes.ScreenCapture && (!SKUService.ShowScreenCapture || captureSources == null))
		{
			return;
		}

		if (channel.SelectedType == InputTypes.Rayfin && !SKUService.ShowRayfin)
		{
			return;
		}

		if (streamingVMs != null && !streamingVMs.Any())
		{
			return;
		}

		// These flags are captured by the progress predicates below; an entry counts as done once
		// its flag turns false.
		var stopping = true;
		var starting = true;
		// Streaming view models carry 1-based Ids, so slot 0 matches Id 1.
		var streamingVM = streamingVMs.First(l => l.Id == index + 1);
		var channelVM = channelNameVMs[index];

		// Compares against a fresh snapshot, so inputs are only restarted when the input setup
		// actually changed; an equal channel skips straight to the streaming section.
		if (!channel.Equals(GetChannel(index)))
		{
			progressService.Add(new Tuple<Func<bool>, string>(() => !stopping, $"Stopping channel {channel.Name}..."));
			var livesource = livesources.First(l => l.Id == index + 1);
			var ethernetSource = ethernetSources[index];
			var cloudSource = cloudSources.First(l => l.Id == index + 1);
			var captureSource = captureSources.Any() ? captureSources.First(c => c.Id == index + 1) : null;
			var rayfinSource = rayfinServices.First(l => l.RayfinInput.Id == index + 1)?.RayfinInput;

			// The stream is stopped before the inputs so it is not left running on an input that
			// is being torn down.
			await streamingVM.StopAsync();
			channelVM.ChannelName = channel.Name;
			// Stops every input of the slot, whatever its type, because a channel may switch
			// between types that use different view models.
			await ExecuteStopInputProfileAsync(livesource, ethernetSource, captureSource, cloudSource, rayfinSource);
			stopping = false;

			// Choosing None only clears the slot: inputs stay stopped and no streaming is
			// configured.
			if (channel.SelectedType == InputTypes.None)
			{
				progressService.EvaluateTriggers();
				return;
			}

			progressService.Add(new Tuple<Func<bool>, string>(() => !starting, $"Starting Channel {channel.Name}..."));
			switch (channel.SelectedType)
			{
				case InputTypes.LiveSource:
				{
					try
					{
						// Applies the saved device, input and format before starting; a failure in
						// either step is reported as "Unable to start capture card."
						ExecuteLivesourceProfile(channel.LivesourceState!, livesource);

						await livesource.StartAsync();
					}
					catch
					{
						SetError("Unable to start capture card.");
					}
					if (livesource.IsStarted == false)
					{
						SetError("Failed to start capture card.");
					}
				}
					break;
				case InputTypes.IpCam:
				{
					// Missing credentials end the call here with an exception, before any
					// connection attempt.
					if (channel.IPCameraState!.Username == null || channel.IPCameraState.Password == null)
					{
						SetError("Username or password cannot be null.");
					}

					try
					{
						await ExecuteIPCameraProfileAsync(channel.IPCameraState!, ethernetSource);
					}
					catch
					{
						SetError("Unable to start IP Camera.");
					}
				}
					break;
				case InputTypes.RTSP:
				{
					try
					{
						string advanced;
						// The transport option is added only for non-SRT addresses with a chosen
						// protocol. For example, Protocol TCP and Advanced "-stimeout 5" yield
						// "rtsp_transport=tcp -stimeout 5", which CreateRTSPAddressState later
						// splits back into protocol and extras.
						if (!channel.RTSPAddressState.RTSPAddress.StartsWith("srt")
							&& channel.RTSPAddressState.Protocol != CommunicationProtocols.None
							)
						{
							advanced = "rtsp_transport=" + channel.RTSPAddressState.Protocol.ToString().ToLower();
						}
						else
						{
							advanced = string.Empty;
						}

						if (!string.IsNullOrEmpty(channel.RTSPAddressState.Advanced))
						{
							advanced = advanced + " " + channel.RTSPAddressState.Advanced;
						}

						await ethernetSource.StartAsync(channel.RTSPAddressState.RTSPAddress, advanced);
					}
					catch
					{
						SetError("Unable to start RTSP stream.");
					}
				}
					break;
				case InputTypes.Rayfin:
				{
					try
					{
						await rayfinSource.StartAsync(channel.RayfinInputState.IP);
					}
					catch (Exception e)
					{
						SetError("Unable to start Rayfin input.");
					}

					if (rayfinSource?.IsStarted != true)
					{
						SetError("Unable to start Rayfin input.");
					}
				}
					break;
				case InputTypes.ScreenCapture:
				{
					try
					{
						// Screen and window capture share one capture view model per slot; the
						// VideoDevice string picks the mode, and GetInputType reads it back to
						// tell them apart.
						captureSource.VideoDevice = "Screen Capture";
						await captureSource.StartAsync();
					}
					catch
					{
						SetError("Unable to start screen capture.");
					}
					if (captureSource.IsStarted == false)
					{
						SetError("Unable to start screen capture.");
					}
				}
					break;
				case InputTypes.WindowCapture:
				{
					captureSource.VideoDevice = "Window Capture";
					// The window is identified by its saved name and handle, with the handle
					// passed as a string.
					captureSource.SelectedWindow = new WindowDescription(channel.WindowCaptureState.WindowName,
						channel.WindowCaptureState.Pointer.ToString());

					try
					{
						await captureSource.StartAsync();
					}
					catch
					{
						SetError("Unable to start window capture.");
					}
					if (captureSource.IsStarted == false)
					{
						SetError("Unable to start window capture.");
					}
				}
					break;
				case InputTypes.OneTimeStream:
					// The one-time URL is set before StartOneTimeAsync, which starts from the
					// Address property.
					cloudSource.Address = channel.PresentationInputState.OneTimeURL;
					try
					{
						await cloudSource.StartOneTimeAsync();
					}
					catch
					{
						SetError("Unable to start one-time stream input.");
					}

					break;
				case InputTypes.PresentationInput:
				{
					// Presentation sources are refreshed first so that the saved presentation and
					// stream key can be matched against current data.
					await cloudSource.RefreshPresentationSourceAsync();
					cloudSource.SelectedPresentation = cloudSource.PresentationSources.FirstOrDefault(p => p.Presentation.Id == channel.PresentationInputState.Presentation.Id);
					// The output channel is found by stream key across all presentations, not only
					// the selected one.
					var outputChannel = cloudSource.PresentationSources.SelectMany(p => p.Channels).FirstOrDefault(c => c.Output.StreamKey == channel.PresentationInputState.Channel.Output.StreamKey);
					if (outputChannel is null)
					{
						SetError("Unable to start presentation input. No matching channels found.");
					}

					cloudSource.Channel = outputChannel;

					try
					{
						await cloudSource.StartAsync();
					}
					catch
					{
						SetError("Unable to start presentation input.");
					}
					evaluateTrigger();
				}
					// Presentation input returns here, so the streaming section below is never run
					// for it.
					return;
				default:
					evaluateTrigger();
					return;
			}

			livesource = null;
			ethernetSource = null;
			cloudSource = null;
			captureSource = null;
			rayfinSource = null;
		}

		// Streaming is configured only in variants that show it; otherwise the method just
		// finishes the progress entry.
		if (SKUService.ShowStreaming)
		{
			var presentationSources = await presentationService.GetPresentationSourcesAsync();
			if (presentationSources == null || !presentationSources.Any())
			{
				evaluateTrigger();
				throw new Exception("PresentationSources is null or empty.");
			}

			presentations = presentationSources.Select(p => p.Presentation);

			// Output settings from the requested channel are copied onto the streamer; latency
			// applies only when the selected streamer is an SRT one.
			streamingVM.SetTransmissionType(channel.Output.TransmissionType);
			streamingVM.FrameRate = channel.Output.Framerate;
			streamingVM.Resolution = channel.Output.Resolution;
			streamingVM.SelectedStreamer.BitRate = channel.Output.Bitrate;
			streamingVM.SelectedStreamer.Encoder = channel.Output.Encoder;
			if (streamingVM.SelectedStreamer is SRTStreamer srt)
			{
				srt.Latency = channel.Output.Latency;
			}

			// If the saved presentation Id is no longer listed, the first listed presentation is
			// used instead.
			var presentation = presentations?.FirstOrDefault(p => p.Id == channel.PresentationId) ?? presentations?.FirstOrDefault();
			if (presentation is null)
			{
				evaluateTrigger();
				throw new NullReferenceException($"Presentation with Id {channel.PresentationId} no longer exists. Was it deleted, or archived?");
			}
			if(presentation.IsArchived)
			{
				evaluateTrigger();
				throw new ArgumentOutOfRangeException($"Presentation with Id {channel.PresentationId} is archived. Please restore it before trying to stream to it.");
			}
			streamingVM.Presentation = presentation;
			// A null saved server, or one not in the list, leaves SelectedServer null.
			var server = streamingVM.Servers.FirstOrDefault(s => s.Id == channel.Output.Server?.Id);
			streamingVM.SelectedServer = server;
			if (startStream)
			{
				// Start is tried up to five times with a one-second pause between tries: attempts
				// 1 to 4 are followed by a delay when they fail, and attempt 5 breaks out, so at
				// most five StartAsync calls and four delays happen.
				var timer = 0;
				while (streamingVM.IsStreaming is false)
				{
					timer++;
					await streamingVM.StartAsync();
					if (streamingVM.IsStreaming is not false) continue;
					if (timer < 5)
					{
						await Task.Delay(1000);
					}
					else break;
				}

				if (streamingVM.IsStreaming is false)
				{
					SetError("Failed to start streaming.");
				}
			}
		}

		evaluateTrigger();
		return;

		// Marks the start phase done, waits half a second, then asks the progress service to
		// re-check its entries so the "Starting" message can clear.
		async void evaluateTrigger()
		{
			starting = false;
			await Task.Delay(500);
			progressService.EvaluateTriggers();
		}

		// Closes the progress entry and then throws, so every error path ends the call with an
		// exception that carries the message.
		void SetError(string error)
		{
			evaluateTrigger();
			throw new Exception(error);
		}
	}

	/// <summary>
	/// Builds a snapshot of slot index from the live state of its view models. ExecuteChannelAsync
	/// compares it with a requested channel, and GetChannels lists it.
	/// </summary>
	public Channel GetChannel(int index)
	{
		var address = ethernetSources[index].GetAddress();
		// The ethernet source's address decides between IP camera and RTSP; the same flag feeds
		// the IP camera state, the RTSP state and the input type.
		var isIpCam = TryParseIpCam(address, out var ipCam);

		var livesourceState = CreateLiveSourceState(index);
		var ipCamState = CreateIPCameraState(index, isIpCam, ipCam);
		var rtspAddress = CreateRTSPAddressState(index, address, isIpCam);
		var screenCaptureState = CreateScreenCaptureState(index);
		var windowCaptureState = CreateWindowCaptureState(index);
		var presentationInputState = CreatePresentationInputState(index);
		var rayfinInputState = CreateRayfinInputState(index);
		var output = CreateOutput(index);
		var selectedType = GetInputType(index, isIpCam);

		var channel = new Channel(index)
		{
			Name = channelNameVMs[index].ChannelName,
			LivesourceState = livesourceState,
			RTSPAddressState = rtspAddress,
			IPCameraState = ipCamState,
			ScreenCaptureState = screenCaptureState,
			WindowCaptureState = windowCaptureState,
			PresentationInputState = presentationInputState,
			Output = output,
			SelectedType = selectedType,
			PresentationId = streamingVMs.FirstOrDefault(s => s.Id == index + 1)?.Presentation?.Id ?? 0,
			RayfinInputState = rayfinInputState
		};
		return channel;
	}

	public List<Channel> GetChannels()
	{
		var channels = new List<Channel>();
		for (var i = 0; i < numberOfChannels; i++)
		{
			channels.Add(GetChannel(i));
		}

		// Channels are already added in index order; the sort keeps the list ordered by Index.
		return channels.OrderBy(c => c.Index).ToList();
	}

	/// <summary>
	/// Stops slots one after another, each waiting until its inputs report stopped before the next
	/// begins.
	/// </summary>
	public async Task StopAllAsync()
	{
		for (var i = 0; i < numberOfChannels; i++)
		{
			await StopAsync(i);
		}
	}

	public async Task StopAsync(int index)
	{
		// Stops the stream first, then the slot's inputs, in the same order ExecuteChannelAsync
		// uses.
		await streamingVMs.First(l => l.Id == index + 1).StopAsync();
		await ExecuteStopInputProfileAsync(
			livesources.First(l => l.Id == index + 1),
			ethernetSources[index],
			captureSources.Length > index ? captureSources.First(c => c.Id == index + 1) : null,
			cloudSources.First(c => c.Id == index + 1),
			rayfinServices.First(r => r.RayfinInput.Id == index + 1)?.RayfinInput
		);
	}

	/// <summary>
	/// Returns a blank, uninitialized state when the address matched no known camera, so the
	/// snapshot always has an IP camera state outside Rayfin-only variants.
	/// </summary>
	private IPCameraState? CreateIPCameraState(int index, bool isIpCam, OnvifCameraControlVM? ipCam)
	{
		if (SKUService.ShowRayfinOnly)
			return null;
		if (ipCam is null || !isIpCam)
		{
			return new IPCameraState
						{
				Username = string.Empty,
				Password = string.Empty,
				CameraName = string.Empty,
				IPAddress = string.Empty,
				IsInitialized = false,
			};
		}

		return new IPCameraState
					{
			Username = ipCam.Username,
			Password = ipCam.Password,
			CameraName = ipCam.Camera.CameraName,
			IPAddress = ipCam.Camera.IPAddress,
			IsInitialized = ethernetSources[index].IsStarted ?? false
		};
	}

	/// <summary>
	/// Captures the live source's current device, input and format, so they can be replayed by
	/// ExecuteLivesourceProfile.
	/// </summary>
	private LivesourceState? CreateLiveSourceState(int index)
	{
		if (SKUService.ShowRayfinOnly)
			return null;
		var livesource = livesources.First(l => l.Id == index + 1);
		if (livesource == null)
		{
			return null;
		}

		return new LivesourceState
		{
			DeviceName = livesource.VideoDevice,
			Input = livesource.VideoInput,
			Format = livesource.VideoFormat,
			IsInitialized = livesource.IsStarted,
		};
	}

	private SoldeNia.Core.Features.Client.Output? CreateOutput(int index)
	{
		var streamer = streamingVMs.First(s => s.Id == index + 1);
		if (streamer == null)
		{
			return null;
		}

		var output = new SoldeNia.Core.Features.Client.Output()
		{
			Bitrate = streamer.SelectedStreamer?.BitRate ?? 256,
			Resolution = streamer.Resolution,
			Server = streamer.SelectedServer,
			ServerPingTime = networkStatsServices[index].Latency,
			ServerPacketLoss = networkStatsServices[index].PacketLoss,
			IsStreaming = streamer.IsStreaming,
			TransmissionType = streamer.SelectedStreamer.TransmissionType,
			Encoder = streamer.SelectedStreamer.Encoder,
			Framerate = streamer.FrameRate,
			Latency = streamer.SelectedStreamer is SRTStreamer srt ? srt.Latency : 1,
			Room = streamer.GetStreamKey(),
			StreamKey = streamer.GetStreamKey(),
			IsDataEmbedded = streamer.IsDataEmbedded,
			EmbeddedDataFrequency = streamer.DataEmbedFrequency,
			SourceResolution = streamer.SourceResolution,
			SourceResolutionString = streamer.SourceResolution.ToString()
		};

		return output;
	}

	private PresentationInputState? CreatePresentationInputState(int index)
	{
		if (SKUService.ShowRayfinOnly)
			return null;
		var presentation = cloudSources.First(p => p.Id == index + 1);
		if (presentation == null)
		{
			return null;
		}

		return new PresentationInputState
		{
			IsInitialized = presentation.IsStarted,
			Presentation = presentation.SelectedPresentation?.Presentation,
			Channel = presentation.Channel,
		};
	}

	/// <summary>
	/// Rayfin state depends only on ShowRayfin, unlike the other states, which are dropped in
	/// Rayfin-only variants.
	/// </summary>
	private RayfinInputState? CreateRayfinInputState(int index)
	{
		if (!SKUService.ShowRayfin)
			return null;
		var source = rayfinServices.First(r => r.RayfinInput.Id == index + 1);
		if (source == null)
		{
			return null;
		}

		return new RayfinInputState()
		{
			IsInitialized = source.RayfinInput.IsStarted,
			IP = source.RayfinInput.IPAddress,
			Name = source.RayfinInput.CameraName,
		};
	}

	private RTSPAddressState? CreateRTSPAddressState(int index, string address, bool isIpCam)
	{
		if (SKUService.ShowRayfinOnly)
			return null;
		// Starts with no protocol and no extras, then fills both from the ethernet source's stored
		// parameters when there are any.
		var protocol = CommunicationProtocols.None;
		var advanced = string.Empty;
		var rtspAddr = new RTSPAddressState
			{
				RTSPAddress = address,
				IsInitialized = ethernetSources[index].IsStarted == true && !isIpCam,
				Protocol = protocol,
				Advanced = advanced
			};
		if (string.IsNullOrEmpty(ethernetSources[index].Parameters))
		{
			return rtspAddr;
		}

		// Group 1 takes a three-letter transport after "rtsp_transport=" and group 2 takes the
		// rest. For example, "rtsp_transport=udp -stimeout 5" gives "udp" and " -stimeout 5"; text
		// without the prefix leaves group 1 empty and puts everything in group 2.
		var rtspMatch = Regex.Match(ethernetSources[index].Parameters, @"(?:rtsp_transport=(\w\w\w))?(.*)");
		if (!rtspMatch.Success)
		{
			return rtspAddr;
		}

		rtspAddr.Protocol = GetRtspProtocol(rtspMatch);
		rtspAddr.Advanced = GetRtspParameters(rtspMatch);

		return rtspAddr;
	}

	private ScreenCaptureState? CreateScreenCaptureState(int index)
	{
		if (!SKUService.ShowScreenCapture || SKUService.ShowRayfinOnly)
			return null;
		var captureSource = captureSources.FirstOrDefault(c => c.Id == index + 1);
		if (captureSource == null)
		{
			return null;
		}

		return new ScreenCaptureState
		{
			Monitor = "0",
			IsInitialized = captureSources.Length != 0 && captureSource.IsStarted == true &&
			                captureSource.VideoDevice == "Screen Capture",
		};
	}

	private WindowCaptureState? CreateWindowCaptureState(int index)
	{
		if (!SKUService.ShowScreenCapture || SKUService.ShowRayfinOnly)
			return null;
		var captureSource = captureSources.FirstOrDefault(c => c.Id == index + 1);
		if (captureSource == null)
		{
			return null;
		}

		return new WindowCaptureState
		{
			WindowName = captureSources.Length == 0 ? string.Empty : captureSource.SelectedWindow?.Name ?? string.Empty,
			Pointer = captureSources.Length == 0 ? string.Empty : captureSource.SelectedWindow?.WindowHandle ?? string.Empty,
			IsInitialized = captureSources.Length != 0 && captureSource.IsStarted == true &&
			                captureSource.VideoDevice == "Window Capture",
		};
	}

	/// <summary>
	/// Resolves the camera's stream URI and starts the ethernet source on it.
	/// </summary>
	private async Task ExecuteIPCameraProfileAsync(IPCameraState state, SoldeNiaFileClass ethernetVM)
	{
		var address = state.IPAddress;
		var username = state.Username;
		var password = state.Password;

		Uri uri;
		if (state.CameraName.Contains("Rayfin"))
			uri = new Uri("rtsp://" + address + ":5540/ch0");
		else
			uri = await rtspGrabber.GetRTSPUriAsync(username, password, address);
		if (uri == null)
		{
			throw new Exception("Failed to connect to IP Camera.");
		}

		// The absolute URI string is passed to the ethernet source, which therefore also reports
		// it as its address to GetChannel.
		await ethernetVM.StartAsync(uri.AbsoluteUri);
	}

	/// <summary>
	/// Sets device, input and format in that order. Any exception propagates to
	/// ExecuteChannelAsync, which reports it as a capture card failure.
	/// </summary>
	private void ExecuteLivesourceProfile(LivesourceState state, LiveSourceVM livesource)
	{
		var device = state.DeviceName;
		var input = state.Input;
		var format = state.Format;

		livesource.SetVideoDevice(device);
		livesource.SetVideoInput(input);
		try
		{
			livesource.SetVideoFormat(format);
		}
		catch
		{
			throw;
		}
	}

	/// <summary>
	/// Stops every given input and completes only once all non-null inputs report IsStarted false,
	/// using their IsStartedChanged events.
	/// </summary>
	private async Task ExecuteStopInputProfileAsync(LiveSourceVM livesource, IFileClass? ethernetSource, CaptureSourceVM captureSource,
		PresentationInputVM cloudSource, RayfinRTSPInputVM? rayfinSource)
	{
		// Returns at once when everything is already stopped, since no change event would then
		// arrive to complete the wait.
		if (checkStopped())
		{
			return;
		}

		// Create a TaskCompletionSource to wait for the streams to stop.
		var tcs = new TaskCompletionSource();
		// Each change event re-checks all inputs; TrySetResult tolerates later events after
		// completion.
		EventHandler<bool?> handler = (_, _) =>
		{
			if (checkStopped())
			{
				tcs.TrySetResult();
			}
		};

		// Handlers are attached before any stop is issued, so a quick change event is not missed.
		if (livesource != null) livesource.IsStartedChanged += handler;
		if (ethernetSource != null) ethernetSource.IsStartedChanged += handler;
		if (captureSource != null) captureSource.IsStartedChanged += handler;
		if (cloudSource != null) cloudSource.IsStartedChanged += handler;
		if (rayfinSource != null) rayfinSource.IsStartedChanged += handler;

		// Start to stop the input sources.
		livesource?.StopAsync();
		ethernetSource?.StopAsync();
		captureSource?.StopAsync();
		cloudSource?.StopAsync();
		rayfinSource?.StopAsync();

		//WAIT HERE, it WILL hang till all the inputs return IsStarted as false
		await tcs.Task;

		livesource.IsStartedChanged -= handler;
		ethernetSource.IsStartedChanged -= handler;
		if (captureSource != null) captureSource.IsStartedChanged -= handler;
		cloudSource.IsStartedChanged -= handler;
		rayfinSource.IsStartedChanged -= handler;

		return;

		//Checks to see if all needed inputs stopped.
		bool checkStopped() => (livesource == null || livesource.IsStarted == false) &&
		                       (ethernetSource == null || ethernetSource.IsStarted == false) &&
		                       (captureSource == null || captureSource.IsStarted == false) &&
		                       (cloudSource == null || cloudSource.IsStarted == false) &&
		                       (rayfinSource == null || rayfinSource.IsStarted == false);
	}

	/// <summary>
	/// Infers the running input type by priority: live source, then IP camera, then RTSP, then
	/// window capture, then screen capture, then presentation input, then Rayfin. The first started
	/// source wins, and None is returned when nothing is started.
	/// </summary>
	private InputTypes GetInputType(int index, bool isIpCam)
	{
		var captureSource = captureSources.FirstOrDefault(c => c.Id == index + 1);
		var liveSource = livesources.FirstOrDefault(l => l.Id == index + 1);
		if (liveSource?.IsStarted == true)
		{
			return InputTypes.LiveSource;
		}

		// One ethernet source serves both IP camera and RTSP; the address check made in
		// TryParseIpCam decides which one is reported.
		if (isIpCam && ethernetSources[index].IsStarted == true)
		{
			return InputTypes.IpCam;
		}

		if (!isIpCam && ethernetSources[index].IsStarted == true)
		{
			return InputTypes.RTSP;
		}

		if (captureSources.Length > index && captureSource != null && captureSource.IsStarted == true)
		{
			if (captureSource?.VideoDevice == "Window Capture")
			{
				return InputTypes.WindowCapture;
			}
		}

		if (captureSources.Length > index && captureSource != null && captureSource.IsStarted == true)
		{
			if (captureSource?.VideoDevice == "Screen Capture")
			{
				return InputTypes.ScreenCapture;
			}
		}

		var presentationSources = cloudSources.FirstOrDefault(p => p.Id == index + 1);
		if (presentationSources?.IsStarted == true)
		{
			return InputTypes.PresentationInput;
		}


		var rayfinSource = rayfinServices.FirstOrDefault(r => r.RayfinInput.Id == index + 1);
		if (rayfinSource?.RayfinInput.IsStarted == true)
		{
			return InputTypes.Rayfin;
		}


		return InputTypes.None;
	}

	/// <summary>
	/// Returns the trimmed extra parameters from group 2, or an empty string when there are none.
	/// </summary>
	private string? GetRtspParameters(Match rtspMatch)
	{
		if (!string.IsNullOrEmpty(rtspMatch.Groups[2].Value))
		{
			return rtspMatch.Groups[2].Value.Trim();
		}

		return string.Empty;
	}

	/// <summary>
	/// Maps group 1 to TCP or UDP, ignoring case; an empty or other value gives None.
	/// </summary>
	private CommunicationProtocols GetRtspProtocol(Match rtspMatch)
	{
		if (rtspMatch.Groups[1]?.Value == null)
		{
			return CommunicationProtocols.None;
		}

		if (rtspMatch.Groups[1].Value.Equals("TCP", StringComparison.InvariantCultureIgnoreCase))
		{
			return CommunicationProtocols.TCP;
		}

		if (rtspMatch.Groups[1].Value.Equals("UDP", StringComparison.InvariantCultureIgnoreCase))
		{
			return CommunicationProtocols.UDP;
		}

		return CommunicationProtocols.None;
	}

	private bool TryParseIpCam(string address, out OnvifCameraControlVM? ipCam)
	{
		OnvifCameraControlVM? cam = null;
		var match = Regex.Match(address, @"(\d+.\d+.\d+.\d+)");
		var ipAddress = match.Success ? match.Groups[1].Value : string.Empty;
		// The camera list is read through the dispatcher, and the result is passed out through the
		// captured local.
		dispatcher.Invoke(() =>
		{
			cam = cameraFinder.Cameras.FirstOrDefault(a => a.Camera.IPAddress == ipAddress);
		});

		ipCam = cam;
		return ipCam != null;
	}
}
