/*
 * Exchanges XML messages with clients of a TCP server and drives a recorder, a preview and an
 * overlay component from them. Incoming text fragments are buffered until the text ends with a
 * closing ServerMessages tag. The text is then split into envelopes, and each envelope is
 * deserialized into ServerMessages and dispatched on its first non-null property, either to a
 * recorder or overlay action or to a reply. A repeating ten-second timer sends a status reply. A
 * one-shot ten-second timer, restarted by every fragment, stops a running recording when no data
 * arrives in time. Replies are serialized as single-line XML with no declaration and no
 * namespaces, then passed to the server's BroadcastMessage.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using SoldeNia.Core.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using System.Text;

namespace NexusServer
{
	/// <summary>
	/// Envelope for every message in both directions: each property maps one child element.
	/// ProcessMessageAsync checks the properties in a fixed order, so if an envelope holds several
	/// elements, only the first one matched is acted on.
	/// </summary>
	[XmlRoot("ServerMessages")]
	public class ServerMessages
	{
		[XmlElement("ServerAvailableFieldsMessage")]
		public ServerAvailableFieldsMessage? ServerAvailableFieldsMessage { get; set; }
		[XmlElement("ServerCapabilitiesReply")]
		public ServerCapabilitiesReply? ServerCapabilitiesReply { get; set; }
		/// <summary>
		/// The XML element name, not the property name, is what travels: an incoming request
		/// arrives as a ServerCapabilitiesMessage element.
		/// </summary>
		[XmlElement("ServerCapabilitiesMessage")]
		public ServerCapabilitiesMessage? ServerCapabilitiesRequest { get; set; }
		[XmlElement("ServerChangeChannelMessage")]
		public ServerChangeChannelMessage? ServerChangeChannelMessage { get; set; }
		[XmlElement("ServerChangeOverlayMessage")]
		public ServerChangeOverlayMessage? ServerChangeOverlayMessage { get; set; }
		[XmlElement("ServerChangeRecordFolder")]
		public ServerChangeRecordFolder? ServerChangeRecordFolder { get; set; }
		[XmlElement("ServerClearOverlayMessage")]
		public ServerClearOverlayMessage? ServerClearOverlayMessage { get; set; }
		[XmlElement("ServerDeleteOverlayMessage")]
		public ServerDeleteOverlayMessage? ServerDeleteOverlayMessage { get; set; }
		[XmlElement("ServerFrameMessage")]
		public ServerFrameMessage? ServerFrameMessage { get; set; }
		[XmlElement("ServerFrameReply")]
		public ServerFrameReply? ServerFrameReply { get; set; }
		[XmlElement("ServerOverlaySendCompleteMessage")]
		public ServerOverlaySendCompleteMessage? ServerOverlaySendCompleteMessage { get; set; }
		[XmlElement("ServerRecordMessage")]
		public ServerRecordMessage? ServerRecordMessage { get; set; }
		[XmlElement("ServerRequestReply")]
		public ServerRequestReply? ServerRequestReply { get; set; }
		[XmlElement("ServerSendDeviceNameMessage")]
		public ServerSendDeviceNameMessage? ServerSendDeviceNameMessage { get; set; }
		[XmlElement("ServerSendOverlayMessage")]
		public ServerSendOverlayMessage? ServerSendOverlayMessage { get; set; }
		[XmlElement("ServerSendRegionsMessage")]
		public ServerSendRegionsMessage? ServerSendRegionsMessage { get; set; }
		[XmlElement("ServerSendROVNameMessage")]
		public ServerSendROVNameMessage? ServerSendROVNameMessage { get; set; }
		[XmlElement("ServerSendSurveyTimeMessage")]
		public ServerSendSurveyTimeMessage? ServerSendSurveyTimeMessage { get; set; }
		[XmlElement("ServerStopMessage")]
		public ServerStopMessage? ServerStopMessage { get; set; }
	}
}

/// <summary>
/// These message types sit in the global namespace, while the envelope is in NexusServer. When they
/// are nested in the envelope, the XmlElement names on ServerMessages decide the tags, and their
/// own XmlRoot only applies if one is serialized on its own.
/// </summary>
[XmlRoot("ServerChangeChannelMessage")]
public class ServerChangeChannelMessage
{
	[XmlAttribute(AttributeName = "ChannelName")]
	public string ChannelName { get; set; }
}

[XmlRoot("ServerChangeRecordFolder")]
public class ServerChangeRecordFolder
{
	[XmlAttribute(AttributeName = "RecordFolder")]
	public string RecordFolder { get; set; }
}

[XmlRoot("ServerDeleteOverlayMessage")]
public class ServerDeleteOverlayMessage
{
	[XmlAttribute(AttributeName = "OverlayGUID")]
	public Guid OverlayGUID { get; set; }
}

public class ServerFrameMessage
{
	[XmlAttribute(AttributeName = "ImageFormat")]
	public string ImageFormat { get; set; }
}

public class ServerFrameReply
{
	[XmlAttribute(AttributeName = "State")]
	public string State { get; set; }
    [XmlAttribute(AttributeName = "ImageFormat")]
    public string ImageFormat { get; set; }
    /// <summary>
    /// In a reply this carries one string, the base64-encoded still image.
    /// </summary>
    [XmlElement("ServerStrings")]
	public NexusServer.ServerStrings ServerStrings { get; set; }
}

/// <summary>
/// Has no content: an empty element is enough to yield a non-null instance, and only that presence
/// is tested.
/// </summary>
[XmlRoot("ServerOverlaySendCompleteMessage")]
public class ServerOverlaySendCompleteMessage
{
}

public class ServerRecordMessage
{
	[XmlAttribute(AttributeName = "FileName")]
	public string FileName { get; set; }
	/// <summary>
	/// Kept as text and converted with DateTime.Parse when dispatched, which uses the current
	/// culture's date formats.
	/// </summary>
	[XmlAttribute(AttributeName = "RecordTime")]
	public string RecordTime { get; set; }
}

[XmlRoot("ServerSendDeviceNameMessage")]
public class ServerSendDeviceNameMessage
{
	[XmlAttribute(AttributeName = "DeviceName")]
	public string DeviceName { get; set; }
}

[XmlRoot("ServerSendOverlayMessage")]
public class ServerSendOverlayMessage
{
	/// <summary>
	/// Holds a complete XML document of its own as attribute text, which ProcessMessageAsync
	/// deserializes separately into a Layout.
	/// </summary>
	[XmlAttribute(AttributeName = "Layout")]
	public string Layout { get; set; }
}

[XmlRoot("ServerSendROVNameMessage")]
public class ServerSendROVNameMessage
{
	[XmlAttribute(AttributeName = "ROV")]
	public string ROV { get; set; }
}

[XmlRoot("ServerSendSurveyTimeMessage")]
public class ServerSendSurveyTimeMessage
{
	[XmlAttribute(AttributeName = "SurveyTimeGMT")]
	public string SurveyTimeGMT { get; set; }
	[XmlAttribute(AttributeName = "UTCOffset")]
	public string UTCOffset { get; set; }
	/// <summary>
	/// Of the three time attributes, only SurveyTime is forwarded to the recorder.
	/// </summary>
	[XmlAttribute(AttributeName = "SurveyTime")]
	public string SurveyTime { get; set; }
}

[XmlRoot("ServerStopMessage")]
public class ServerStopMessage
{
}

namespace NexusServer
{
	public class OverlayField
	{
		[XmlAttribute(AttributeName = "FieldName")]
		public string FieldName { get; set; }
		/// <summary>
		/// Prefix and Suffix have no attribute mapping, so XmlSerializer reads them as child
		/// elements rather than attributes.
		/// </summary>
		public string Prefix { get; set; }
		[XmlAttribute(AttributeName = "RegionType")]
		public string RegionType { get; set; }
		public string Suffix { get; set; }
	}

	public class OverlayFields
	{
		/// <summary>
		/// XmlElement on the list means each OverlayField appears directly under OverlayFields,
		/// with no wrapping collection element.
		/// </summary>
		[XmlElement("OverlayField")]
		public List<OverlayField> Fields { get; set; }
		[XmlAttribute(AttributeName = "object-name")]
		public string ObjectName { get; set; }

		public OverlayFields()
		{
		}
	}

	[XmlRoot("ServerAvailableFieldsMessage")]
	public class ServerAvailableFieldsMessage
	{
		[XmlElement("OverlayFields")]
		public OverlayFields OverlayFields { get; set; }
	}

	public class ServerCapabilitiesMessage
	{
		[XmlAttribute(AttributeName = "Version")]
		public string Version { get; set; }
	}

	public class ServerCapabilitiesReply
	{
		[XmlAttribute(AttributeName = "DVRProduct")]
		public string DVRProduct { get; set; }
		[XmlAttribute(AttributeName = "DVRVersion")]
		public string DVRVersion { get; set; }
		[XmlElement("ServerStrings")]
		public ServerStrings ServerStrings { get; set; }
		[XmlAttribute(AttributeName = "Version")]
		public string Version { get; set; }
	}

	[XmlRoot("ServerChangeOverlayMessage")]
	public class ServerChangeOverlayMessage
	{
		[XmlAttribute(AttributeName = "OverlayGUID")]
		public Guid OverlayGUID { get; set; }
	}

	[XmlRoot("ServerClearOverlayMessage")]
	public class ServerClearOverlayMessage
	{
	}

	/// <summary>
	/// Status reply. Every value is a string, and UpdateStatus fills only some of them;
	/// XmlSerializer writes no attribute for a property left null.
	/// </summary>
	[XmlRoot("ServerRequestReply")]
	public class ServerRequestReply
	{
		[XmlAttribute(AttributeName = "AlertLevel")]
		public string AlertLevel { get; set; }
		[XmlAttribute(AttributeName = "AlertText")]
		public string AlertText { get; set; }
		[XmlAttribute(AttributeName = "AudioLevel")]
		public string AudioLevel { get; set; }
		[XmlAttribute(AttributeName = "CapturedFrames")]
		public string CapturedFrames { get; set; }
		[XmlAttribute(AttributeName = "ChannelName")]
		public string ChannelName { get; set; }
		[XmlAttribute(AttributeName = "DroppedFrames")]
		public string DroppedFrames { get; set; }
		[XmlAttribute(AttributeName = "Duration")]
		public string Duration { get; set; }
		[XmlAttribute(AttributeName = "Filename")]
		public string Filename { get; set; }
		[XmlAttribute(AttributeName = "HardDiskSpace")]
		public string HardDiskSpace { get; set; }
		[XmlAttribute(AttributeName = "OverlayGUID")]
		public string OverlayGUID { get; set; }
		[XmlAttribute(AttributeName = "OverlayName")]
		public string OverlayName { get; set; }
		[XmlAttribute(AttributeName = "ProjectPath")]
		public string ProjectPath { get; set; }
		[XmlAttribute(AttributeName = "State")]
		public string State { get; set; }
    }

    [XmlRoot("ServerSendRegionsMessage")]
	public class ServerSendRegionsMessage
	{
		[XmlElement("ServerRegions")]
		public ServerRegions ServerRegions { get; set; }
	}

	public class ServerRegions
	{
		[XmlAttribute(AttributeName = "object-name")]
		public string ObjectName { get; set; }
		/// <summary>
		/// Regions are repeated TServerRegion elements directly under ServerRegions, and the list
		/// is handed to the overlay component unchanged.
		/// </summary>
		[XmlElement("TServerRegion")]
		public List<TServerRegion> Regions { get; set; }

		public ServerRegions()
		{
		}
	}

	public class ServerString
	{
		[XmlAttribute(AttributeName = "value")]
		public string Value { get; set; }
	}

	public class ServerStrings
	{
		[XmlAttribute(AttributeName = "object-name")]
		public string ObjectName { get; set; }
		/// <summary>
		/// Each entry is written as a string element carrying a value attribute; capability names
		/// and encoded images both use this shape.
		/// </summary>
		[XmlElement("string")]
		public List<ServerString> Strings { get; set; }

		public ServerStrings()
		{
		}
	}

	public class TServerRegion
	{
		[XmlAttribute(AttributeName = "DisplayText")]
		public string DisplayText { get; set; }
		[XmlAttribute(AttributeName = "OverlayKey")]
		public string OverlayKey { get; set; }
	}
}




public class NexusService
{
	/// <summary>
	/// Collaborators are supplied by the constructor and never reassigned.
	/// </summary>
	private readonly INexusOverlay overlayer;
	private readonly INexusPreview preview;
	private readonly NexusRecordingService recorder;
	private readonly NexusTCPServer server;

	/// <summary>
	/// Holds received text until it ends with a closing envelope tag; OnMessageReceived is the only
	/// code that reads or clears it.
	/// </summary>
	private readonly StringBuilder buffer = new();
	/// <summary>
	/// AutoReset false makes it fire at most once per Start, so it measures ten seconds of silence
	/// since the last received fragment.
	/// </summary>
	private readonly Timer connectionTimeout = new(TimeSpan.FromSeconds(10).TotalMilliseconds)
	{
		AutoReset = false
	};
	/// <summary>
	/// Repeats every ten seconds (AutoReset defaults to true) for the whole life of the service.
	/// </summary>
	private readonly Timer statusTimer = new(TimeSpan.FromSeconds(10).TotalMilliseconds);

	/// <summary>
	/// The initializer value is replaced by the constructor's dvrVersion argument.
	/// </summary>
	public string DVRVersion { get; } = "v7.4.2";

	public NexusService(INexusPreview preview,
		NexusRecordingService recorder,
		NexusTCPServer nexusTCPServer,
		INexusOverlay overlayer,
		string dvrVersion)
	{
		this.preview = preview;
		this.recorder = recorder;
		this.overlayer = overlayer;

		server = nexusTCPServer;
		// Every fragment the server receives flows into OnMessageReceived, which is the single
		// entry point for client traffic.
		server.MessageReceived += OnMessageReceived;
		statusTimer.Start();
		statusTimer.Elapsed += (sender, e) => UpdateStatus();
		connectionTimeout.Elapsed += ConnectionTimeout_Elapsed;
		DVRVersion = dvrVersion;
	}

	private async void ConnectionTimeout_Elapsed(object? sender, ElapsedEventArgs e)
	{
		// When nothing is recording, the timeout has no effect.
		if (recorder.IsRecording)
		{
			await recorder.StopAsync();
		}
	}

	private void OnMessageReceived(object? sender, string e)
	{
		// Stopping and then starting resets the one-shot countdown to a full ten seconds on every
		// fragment.
		connectionTimeout.Stop();
		connectionTimeout.Start();

		buffer.Append(e);

		// The whole buffer is checked, since a read can end inside the closing tag.
		var received = buffer.ToString();
		// An incomplete envelope stays in the buffer and is completed by later fragments.
		if (!received.EndsWith("</ServerMessages>")) return;

		// For example,
		// "<ServerMessages><A/></ServerMessages><ServerMessages><B/></ServerMessages>" splits into
		// two pieces without closing tags, and RemoveEmptyEntries drops the empty string that
		// follows the final tag.
		var messages = received.Split(new[] { "</ServerMessages>" }, StringSplitOptions.RemoveEmptyEntries);
		// Cleared before parsing, so a piece that fails to parse is not kept for a retry.
		buffer.Clear();

		foreach (var message in messages)
		{
			// Restores the closing tag that Split removed, so the text is a whole document again.
			var test = message + "</ServerMessages>";

			NexusServer.ServerMessages? serverMessage = null;
			var xmlSerializer = new XmlSerializer(typeof(NexusServer.ServerMessages));
			using TextReader reader = new StringReader(test);
			try
			{
				serverMessage = xmlSerializer.Deserialize(reader) as NexusServer.ServerMessages;
			}
			catch
			{
				// A parse failure also drops every later envelope from the same batch, not only
				// the bad one.
				break;
			}

			// The returned task is not awaited, so the next envelope is dispatched without waiting
			// for this one to finish.
			ProcessMessageAsync(serverMessage!);
		}
	}

	private async Task ProcessMessageAsync(NexusServer.ServerMessages serverMessage)
	{
		// This else-if chain acts on exactly one element per envelope, in the order written.
		if (serverMessage.ServerCapabilitiesRequest != null)
		{
			// Advertises a fixed protocol version of 1.13 and the command names this dispatcher
			// handles.
			var reply = new NexusServer.ServerCapabilitiesReply
			{
				DVRProduct = "SoldeNia DVR+Overlay",
				DVRVersion = DVRVersion,
				Version = "1.13",
				ServerStrings = new NexusServer.ServerStrings
				{
					ObjectName = "Capabilities",
					Strings = new List<NexusServer.ServerString>
					{
						new () { Value = "Record" },
						new () { Value = "Stop" },
						new () { Value = "Status" },
						new () { Value = "InstantFrame" },
						new () { Value = "RecordFolder" },
						new () { Value = "ChangeChannel" },
						new () { Value = "ReceiveROV" },
						new () { Value = "ReceiveDeviceName" },
						new () { Value = "ReceiveSurveyTime" },
						new () { Value = "ReceiveOverlay" },
						new () { Value = "ReceiveOverlayRegions" },
						new () { Value = "ChangeOverlay" }
					}
				}
			};

			var message = new NexusServer.ServerMessages { ServerCapabilitiesReply = reply };
			Write(message);
		}
		else if (serverMessage.ServerRecordMessage != null)
		{
			// The returned task is not awaited, and a RecordTime that cannot be parsed throws
			// inside this async method.
			recorder.StartAsync(DateTime.Parse(serverMessage.ServerRecordMessage.RecordTime));
		}
		else if (serverMessage.ServerStopMessage != null)
		{
			recorder.StopAsync();
		}
		else if (serverMessage.ServerSendROVNameMessage != null)
		{
			recorder.ROV = serverMessage.ServerSendROVNameMessage.ROV;
		}
		else if (serverMessage.ServerChangeChannelMessage != null)
		{
			// The channel name goes to both the recorder and the overlay, so the two stay in step.
			recorder.ChannelName = serverMessage.ServerChangeChannelMessage.ChannelName;
            overlayer.ChannelName = serverMessage.ServerChangeChannelMessage.ChannelName;
        }
		else if (serverMessage.ServerChangeRecordFolder != null)
		{
			recorder.SetRecordFolderAsync(serverMessage.ServerChangeRecordFolder.RecordFolder);
		}
		else if (serverMessage.ServerFrameMessage != null)
		{
            // The still is returned as bytes, base64-encoded into the single string of the reply.
            var encodedData = Convert.ToBase64String(recorder.TakeStill());
            var stringblock = new NexusServer.ServerStrings
            {
                ObjectName = "EncodedImages",
                Strings = [new NexusServer.ServerString { Value = encodedData }]
            };
			// State is always reported as Previewing, whatever the recorder is doing.
			var reply = new ServerFrameReply
			{
				State = "Previewing",
                ImageFormat = "PNG",
				ServerStrings = stringblock
			};

			var message = new NexusServer.ServerMessages { ServerFrameReply = reply };
			Write(message);
		}
		else if (serverMessage.ServerSendSurveyTimeMessage != null)
		{
			recorder.SurveyTime = serverMessage.ServerSendSurveyTimeMessage.SurveyTime;
		}
		else if (serverMessage.ServerSendDeviceNameMessage != null)
		{
			recorder.DeviceName = serverMessage.ServerSendDeviceNameMessage.DeviceName;
		}
		else if (serverMessage.ServerSendOverlayMessage != null)
		{
			// The Layout attribute text is parsed as a separate XML document. Invalid layout XML
			// throws out of this async method instead of being caught here.
			var xmlSerializer = new XmlSerializer(typeof(Layout));
			using (var reader = new StringReader(serverMessage.ServerSendOverlayMessage.Layout))
			{
				var layout = (Layout?)xmlSerializer.Deserialize(reader);
                overlayer.AddLayout(layout!);
            }
		}
		else if (serverMessage.ServerOverlaySendCompleteMessage != null)
		{
			// Completion of an overlay transfer is only logged; no other state changes.
			await Console.Out.WriteLineAsync("Finished with the overlays");
		}
		else if (serverMessage.ServerClearOverlayMessage != null)
		{
			overlayer.ClearAll();
		}
		else if (serverMessage.ServerDeleteOverlayMessage != null)
		{
			overlayer.RemoveLayout(serverMessage.ServerDeleteOverlayMessage.OverlayGUID);
		}
		else if (serverMessage.ServerChangeOverlayMessage != null)
		{
			overlayer.SelectLayout(serverMessage.ServerChangeOverlayMessage.OverlayGUID);
		}
		else if (serverMessage.ServerSendRegionsMessage != null)
		{
			// If the ServerRegions element is absent, this dereference throws.
			overlayer.OverlayRegions(serverMessage.ServerSendRegionsMessage.ServerRegions.Regions);
		}
		else if (serverMessage.ServerAvailableFieldsMessage != null)
		{
			overlayer.SetOverlayFields(serverMessage.ServerAvailableFieldsMessage.OverlayFields.Fields);
		}
		else
		{
			// Reached when the envelope contains none of the known elements, for example an empty
			// ServerMessages.
			Console.WriteLine($"Unknown message: {serverMessage}");
		}
	}

	private void UpdateStatus()
	{
		var reply = new NexusServer.ServerRequestReply
		{
			State = recorder.IsRecording ? "Recording" : preview.IsStarted ? "Previewing" : "Idle",
			ChannelName = recorder.ChannelName,
			ProjectPath = recorder.ProjectPath,
			Duration = recorder.Duration.ToString(@"hh\:mm\:ss"),
			Filename = recorder.Filename,
			AlertText = recorder.AlertText,
			AlertLevel = recorder.AlertLevel
		};

		var message = new NexusServer.ServerMessages { ServerRequestReply = reply };
		Write(message);
	}

	private void Write(NexusServer.ServerMessages serverMessage)
	{
		// Produces the same framing that OnMessageReceived expects: one line ending in the closing
		// ServerMessages tag.
		var xmlSerializer = new XmlSerializer(typeof(NexusServer.ServerMessages));
		string serializedMessage;
		var settings = new XmlWriterSettings
		{
			Indent = false,
			NewLineHandling = NewLineHandling.None,
			OmitXmlDeclaration = true,
		};
		var namespaces = new XmlSerializerNamespaces();
		// The empty prefix mapping stops XmlSerializer from adding its default xsi and xsd
		// namespace declarations to the root.
		namespaces.Add("", "");

		using (var stringWriter = new StringWriter())
		using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
		{
			xmlSerializer.Serialize(xmlWriter, serverMessage, namespaces);
			serializedMessage = stringWriter.ToString();
		}

		// Every reply, including status updates and capability or frame answers, is sent through
		// the broadcast call, not to a single requesting connection.
		server.BroadcastMessage(serializedMessage);
	}
}
