using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using DravaFen.Services;
using SymeBex.Enums;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace DravaFen.Features.Inspector;

/// <summary>
/// Controller for handling recording inspection between SoldeNia stream and this REST API.
/// </summary>
[Obfuscation(Exclude = true)]
public class RestInspectorController : WebApiController
{
    private readonly InspectorService inspectorService;

    #region Constructors 

    public RestInspectorController(InspectorService inspectorService)
    {
        this.inspectorService = inspectorService;
    }

    #endregion Constructors

    #region Methods 

    /// <summary>
    /// Creates a new event that is available after beginning the next inspection.
    /// </summary>
    [Route(HttpVerbs.Post, "/addevent/{eventName}")]
    [Route(HttpVerbs.Post, "/createevent/{eventName}")]
    public void AddEvent(string eventName)
    {
        inspectorService.CreateEvent(eventName);
    }

    /// <summary>
    /// Creates a new event with custom field names that is available after beginning the next inspection.
    /// </summary>
    /// <param name="eventName">Name of the event.</param>
    /// <param name="fieldNames">List of field names separated by ",".</param>
    [Route(HttpVerbs.Post, "/addevent/{eventName}/{fieldNames}")]
    [Route(HttpVerbs.Post, "/createevent/{eventName}/{fieldNames}")]
    public void AddEvent(string eventName, string fieldNames)
    {
        inspectorService.CreateEvent(eventName, fieldNames);
    }

    /// <summary>
    /// Configures inspection.
    /// </summary>
    [Route(HttpVerbs.Put, "/configureinspection")]
    public async Task ConfigureInspectionAsync()
    {
        Dictionary<string, string>? configuration;
        try
        {
            configuration = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        }
        catch (NullReferenceException)
        {
            throw HttpException.BadRequest("Unable to access inspection configuration.");
        }

        if (configuration == null)
        {
            throw HttpException.BadRequest("Inspection configuration is invalid.");
        }

        inspectorService.ConfigureInspection(configuration);
    }

    /// <summary>
    /// Returns the number of inputs.
    /// </summary>
    [Route(HttpVerbs.Post, "/countinputs")]
    public int CountInputs()
    {
        return inspectorService.CountInputs();
    }

    /// <summary>
    /// Scans for IP addresses based on subnet.
    /// </summary>
    [Route(HttpVerbs.Put, "/createaddresses")]
    public async Task<Dictionary<int, string>> CreateAddressesAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input?.ContainsKey("IPAddress") == true)
        {
            return await inspectorService.CreateAddressesAsync(input["IPAddress"]);
        }

        return new Dictionary<int, string>();
    }

    /// <summary>
    /// Creates a directory.
    /// </summary>
    [Route(HttpVerbs.Put, "/createdirectory")]
    public async Task CreateDirectoryAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input.TryGetValue("Directory", out string? directory))
        {
            inspectorService.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Returns a list of local SoldeNia inspection directories, that could be used for BlackBox.
    /// </summary>
    [Route(HttpVerbs.Post, "/getdirectories")]
    public IEnumerable<string> GetAllDirectories()
    {
        return inspectorService.GetAllInspectionDirectories();
    }

    /// <summary>
    /// Returns all drives on the Pi. Key - drive value, Value - sub-directories.
    /// </summary>
    [Route(HttpVerbs.Post, "/getdrives")]
    public Dictionary<string, IEnumerable<string>> GetAllDrives()
    {
        return inspectorService.GetAllDrives();
    }

    /// <summary>
    /// Returns a list of additional data field names.
    /// </summary>
    [Route(HttpVerbs.Post, "/getdatafields")]
    public IEnumerable<string> GetDataFields()
    {
        return inspectorService.GetDataFields();
    }

    /// <summary>
    /// Returns the events for an inspection in CSV format.
    /// </summary>
    [Route(HttpVerbs.Post, "/getdataforeventcsv/{eventName}")]
    public string GetDataForEventCSV(string eventName)
    {
        return inspectorService.GetDataForEventCSV(eventName);
    }

    /// <summary>
    /// Returns a list of directories in the provided path.
    /// </summary>
    [Route(HttpVerbs.Put, "/getdirectories")]
    public async Task<Dictionary<string, IEnumerable<string>>> GetDirectoriesAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input == null)
        {
            throw new HttpException(HttpStatusCode.BadRequest);
        }
        if (input.TryGetValue("Directory", out string? directory))
        {
            return inspectorService.GetDirectories(directory);
        }
        else
        {
            throw HttpException.BadRequest("Directory is invalid.");
        }
    }

    /// <summary>
    /// Returns a list of directories in the provided path.
    /// </summary>
    [Route(HttpVerbs.Put, "/getdirectoriesrecursive")]
    public async Task<Dictionary<string, string>> GetDirectoriesRecursiveAsync()
    {
        if (await HttpContext.GetRequestBodyAsStringAsync() is string input)
        {
            return inspectorService.GetDirectoriesRecursive(input);
        }
        else
        {
            throw new HttpException(HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// Returns the current inspection directory.
    /// </summary>
    [Route(HttpVerbs.Post, "/inspection")]
    public Dictionary<string, string> GetDirectory()
    {
        return new Dictionary<string, string>() { { "Directory", inspectorService.InspectionDirectory } };
    }

    /// <summary>
    /// Returns the file count and total size in MB of a directory.
    /// </summary>
    [Route(HttpVerbs.Put, "/getdirectorycontentscount")]
    public async Task<Dictionary<string, int>> GetDirectoryContentsCountAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input != null)
        {
            if (input.TryGetValue("Directory", out string? directory))
            {
                return inspectorService.GetDirectoryContentsCount(directory);
            }
        }
        throw HttpException.BadRequest("Directory is invalid.");
    }

    /// <summary>
    /// Returns additional inspection information for a provided event.
    /// </summary>
    [Route(HttpVerbs.Post, "/getdatainfo/{eventName}")]
    [Route(HttpVerbs.Post, "/beginevent/{eventName}")]
    public Dictionary<string, string> GetEventInfo(string eventName)
    {
        return inspectorService.GetEventInfo(eventName);
    }

    /// <summary>
    /// Returns a list of configured event names.
    /// </summary>
    [Route(HttpVerbs.Post, "/getevents")]
    public async Task<IEnumerable<string>> GetEventsAsync()
    {
        return await inspectorService.GetEventsAsync();
    }

    /// <summary>
    /// Returns the configuration file for the provided inspection.
    /// </summary>
    [Route(HttpVerbs.Post, "/getinspectionconfiguration")]
    public Dictionary<string, string> GetInspectionConfiguration()
    {
        return inspectorService.GetInspectionConfiguration();
    }

    /// <summary>
    /// Returns folder names for all previous inspections.
    /// </summary>
    [Route(HttpVerbs.Post, "/previousinspections")]
    public IEnumerable<string> GetPreviousInspections()
    {
        return inspectorService.GetPreviousInspections();
    }

    /// <summary>
    /// Returns the state of the first channel.
    /// </summary>
    [Route(HttpVerbs.Post, "/getrecordingstate")]
    public RecordingStates GetRecordingState()
    {
        return inspectorService.GetRecordingState();
    }

    /// <summary>
    /// Returns the state of every channel, with the channel number as the dictionary key, starting at 1.
    /// </summary>
    [Route(HttpVerbs.Post, "/getrecordingstates")]
    public Dictionary<int, RecordingStates> GetRecordingStates()
    {
        return inspectorService.GetRecordingStates();
    }

    /// <summary>
    /// Returns a dictionary where the channel number is the key, starting at 1, and the name is the value.
    /// </summary>
    [Route(HttpVerbs.Post, "/getstartedchannelnames")]
    public Dictionary<int, string> GetStartedChannelNames()
    {
        return inspectorService.GetStartedChannelNames();
    }

    /// <summary>
    /// Gets an updated timestamp.
    /// </summary>
    [Route(HttpVerbs.Post, "/timestamp")]
    public string GetTimestamp()
    {
        return inspectorService.GetTimestamp();
    }

    /// <summary>
    /// Returns true if the main audio stream is connected.
    /// </summary>
    [Route(HttpVerbs.Post, "/isaudioconnected")]
    public bool IsAudioConnected()
    {
        return inspectorService.IsAudioConnected();
    }

    /// <summary>
    /// Returns true if audio is being recorded.
    /// </summary>
    [Route(HttpVerbs.Post, "/isaudiorecording")]
    public bool IsAudioRecording()
    {
        return inspectorService.IsAudioRecording();
    }

    /// <summary>
    /// Returns true if the inspection is recording.
    /// </summary>
    [Route(HttpVerbs.Post, "/isrecording")]
    public bool IsRecording()
    {
        return inspectorService.IsRecording();
    }

    /// <summary>
    /// Logs a new event with data.
    /// </summary>
    /// <returns>Path to clip file if clipping is enabled.</returns>
    [Route(HttpVerbs.Put, "/logevent/{eventName}")]
    [Route(HttpVerbs.Put, "/takeevent/{eventName}")]
    public async Task<string> LogEventAsync(string eventName)
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        var note = string.Empty;
        var timestamp = default(DateTime);
        var data = string.Empty;

        if (input == null)
        {
            throw HttpException.BadRequest("Invalid input.");
        }

        if (input.ContainsKey("Note"))
        {
            note = input["Note"];
        }

        if (input.ContainsKey("Timestamp"))
        {
            DateTime.TryParseExact(input["Timestamp"], "yyyy-MM-dd HHmmss.fff", new CultureInfo("en-US"), DateTimeStyles.None, out timestamp);
        }

        if (input.ContainsKey("Data"))
        {
            data = input["Data"];
        }

        return await inspectorService.LogEventAsync(timestamp, eventName, note, data);
    }

    /// <summary>
    /// Opens an audio streaming connection.
    /// </summary>
    [Route(HttpVerbs.Put, "/openaudio")]
    public async Task OpenAudioAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input.TryGetValue("Address", out string? address))
        {
            inspectorService.OpenAudioStream(address);
        }
    }

    [Route(HttpVerbs.Post, "/reevaluatetags/{value}")]
    public void ReevaluateTags(bool value)
    {
        inspectorService.SetReevaluateTags(value);
    }

    /// <summary>
    /// Removes inspection at provided directory.
    /// </summary>
    [Route(HttpVerbs.Put, "/removeinspection")]
    public async Task RemoveInspectionAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input.TryGetValue("Directory", out string? directory))
        {
            inspectorService.RemoveInspection(directory);
        }
    }

    /// <summary>
    /// Sets the SoldeNia base inspection directory.
    /// </summary>
    [Route(HttpVerbs.Put, "/inspectiondirectory")]
    [Route(HttpVerbs.Put, "/recordingdirectory")]
    public async Task SetInspectionDirectoryAsync()
    {
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input == null || !input.TryGetValue("Directory", out string? directory))
        {
            throw HttpException.BadRequest("Directory is invalid.");
        }
        inspectorService.SetInspectionDirectory(directory);
    }

    [Route(HttpVerbs.Post, "/splittime/{splitTime}")]
    public void SetSplitTime(int splitTime)
    {
        inspectorService.SetFileSplit(splitTime);
    }

    /// <summary>
    /// Starts the clip recording.
    /// </summary>
    [Route(HttpVerbs.Post, "/startclip")]
    public async Task StartClip()
    {
        await inspectorService.StartClip();
    }

    /// <summary>
    /// Starts an inspection.
    /// </summary>
    [Route(HttpVerbs.Put, "/startinspection")]
    public async Task StartInspectionAsync()
    {
        Dictionary<string, string>? input = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();
        if (input != null && input.TryGetValue("Directory", out string? directory))
        {
            inspectorService.StartInspection(directory);
        }
        else
        {
            throw HttpException.BadRequest("Directory is invalid.");
        }
    }

    /// <summary>
    /// Starts SoldeNia recording.
    /// </summary>
    [Route(HttpVerbs.Post, "/startrecording")]
    public async Task StartRecordingAsync()
    {
        await inspectorService.StartRecordingAsync();
    }

    /// <summary>
    /// Starts a streaming connection.
    /// </summary>
    [Route(HttpVerbs.Put, "/startstreaming")]
    public async Task<string> StartStreamingAsync()
    {
        var input = await HttpContext.GetRequestBodyAsStringAsync();
        if (!int.TryParse(input, out int port))
        {
            throw new HttpException(HttpStatusCode.BadRequest);
        }

        return await inspectorService.StartStreamingAsync(port);
    }

    /// <summary>
    /// Stops the clip recording.
    /// </summary>
    [Route(HttpVerbs.Post, "/stopclip")]
    public async Task StopClip()
    {
        await inspectorService.StopClip();
    }

    /// <summary>
    /// Stops SoldeNia recording.
    /// </summary>
    [Route(HttpVerbs.Post, "/stoprecording")]
    public async Task StopRecording()
    {
        await inspectorService.StopRecordingAsync();
    }

    /// <summary>
    /// Stops a streaming connection.
    /// </summary>
    [Route(HttpVerbs.Post, "/stopstreaming")]
    public void StopStreaming()
    {
        inspectorService.StopStreaming();
    }

    /// <summary>
    /// Logs a new event and returns a timestamp.
    /// </summary>
    /// <returns>Path to clip file if clipping is enabled.</returns>
    [Route(HttpVerbs.Post, "/logevent/{eventName}")]
    [Route(HttpVerbs.Post, "/takeevent/{eventName}")]
    public async Task<string> TakeEventAsync(string eventName)
    {
        return await inspectorService.TakeEventAsync(eventName);
    }

    [Route(HttpVerbs.Post, "/takeframegrab")]
    public bool TakeFramegrab()
    {
        return inspectorService.TakeFramegrab();
    }

    #endregion Methods
}
