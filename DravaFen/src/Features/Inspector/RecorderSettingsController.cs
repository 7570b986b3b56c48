/*
 * Exposes a REST interface, through EmbedIO's Web API routing, for changing settings on a fixed
 * array of recorders and for starting or stopping them together. PUT /apply reads a JSON object of
 * setting names to values. If an Id is given, it narrows the targets to one recorder, then passes
 * the targets and the object to ApplySettings, which parses and assigns each recognised key in
 * turn. Invalid values become HTTP 400 responses through HttpException.BadRequest. The start and
 * stop routes act on every recorder, one after another.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.Features.Recording;
using DravaFen.Services;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace DravaFen.Features.Inspector;

/// <summary>
/// Controller for handling recording settings between SoldeNia stream and this REST API.
/// </summary>
[Obfuscation(Exclude = true)]
public class RecorderSettingsController : WebApiController
{
    #region Fields

    /// <summary>
    /// The recorders this controller acts on. A recorder's position in this array is the Id that
    /// /apply accepts, counting from 0.
    /// </summary>
    private readonly SoldeNiaRecorder[] recordingVMs;

    #endregion Fields

    #region Constructors 

    public RecorderSettingsController(SoldeNiaRecorder[] recordingVMs)
    {
        this.recordingVMs = recordingVMs;
    }

    #endregion Constructors

    #region Methods 

    /// <summary>
    /// Applies settings to individual recording instances or all simultaneously.
    /// </summary>
    /// <exception cref="HttpException"></exception>
    [Route(HttpVerbs.Put, "/apply")]
    public async Task ApplySettingsAsync()
    {
        // Keys that ApplySettings does not check are ignored.
        var input = await HttpContext.GetRequestDataAsync<Dictionary<string, object>>();
        // With no Id key, the settings go to every recorder.
        SoldeNiaRecorder[] targets = recordingVMs;
        if (input.ContainsKey("Id"))
        {
            // The Id value is converted to text before parsing, so a number or a numeric string
            // both work. Text such as "abc" gets a 400.
            if (int.TryParse(input["Id"].ToString(), out int targetId))
            {
                // Rejects Ids outside 0 to count-1. With three recorders, an Id of 3 or -1 gives a
                // 400.
                if (targetId < 0 || recordingVMs.Count() <= targetId)
                {
                    throw HttpException.BadRequest($"No recording VM found with Id {targetId}.");
                }
                // Wraps the selected recorder in a one-element array so ApplySettings handles one
                // target and all targets the same way.
                targets = new SoldeNiaRecorder[] { recordingVMs.ToArray()[targetId] };
            }
            else
            {
                throw HttpException.BadRequest("Id is invalid.");
            }
        }

        ApplySettings(targets, input);
    }

    /// <summary>
    /// Starts all recording channels.
    /// </summary>
    [Route(HttpVerbs.Post, "/startall")]
    public async Task StartAllAsync()
    {
        // Recorders are started one at a time, each awaited before the next. If one throws, the
        // recorders after it are not started.
        foreach (SoldeNiaRecorder recordingVM in recordingVMs)
        {
            await recordingVM.StartAsync();
        }
    }

    /// <summary>
    /// Stops all recording channels.
    /// </summary>
    [Route(HttpVerbs.Post, "/stopall")]
    public async Task StopAllAsync()
    {
        // Same sequential order as StartAllAsync. An exception ends the loop at the recorder that
        // threw.
        foreach (SoldeNiaRecorder recordingVM in recordingVMs)
        {
            await recordingVM.StopAsync();
        }
    }

    /// <summary>
    /// Handles keys in a fixed order: Bitrate, Directory, DirectoryTemplate, Encoder,
    /// FilenameTemplate, FrameRate, IsSmartEncoding, ReevaluateTagsOnSplit, Resolution,
    /// SplitTimeMinutes. Each value is applied straight away. So when a later key is invalid and a
    /// 400 is thrown, settings from earlier keys are already on the recorders.
    /// </summary>
    private void ApplySettings(SoldeNiaRecorder[] recordingVMs, Dictionary<string, object> input)
    {
        if (input.ContainsKey("Bitrate"))
        {
            // Numeric settings, including FrameRate and SplitTimeMinutes below, must parse as a
            // whole number. A value of 5000 is applied, while 29.97 or "fast" is rejected before
            // any recorder is changed.
            if (int.TryParse(input["Bitrate"].ToString(), out int targetBitrate))
            {
                foreach (var recordingVM in recordingVMs)
                {
                    recordingVM.Bitrate = targetBitrate;
                }
            }
            else
            {
                throw HttpException.BadRequest($"Bitrate {input["Bitrate"]} is invalid.");
            }
        }

        if (input.ContainsKey("Directory"))
        {
            foreach (var recordingVM in recordingVMs)
            {
                // Any exception from building the DirectoryInfo or from the recorder's setter
                // becomes a 400. With several targets, recorders earlier in the loop keep the new
                // value.
                try
                {
                    recordingVM.Directory = new DirectoryInfo(input["Directory"].ToString());
                }
                catch
                {
                    throw HttpException.BadRequest($"Directory {input["Directory"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("DirectoryTemplate"))
        {
            foreach (var recordingVM in recordingVMs)
            {
                try
                {
                    recordingVM.DirectoryTemplate = input["DirectoryTemplate"].ToString();
                }
                catch
                {
                    throw HttpException.BadRequest($"Directory template {input["DirectoryTemplate"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("Encoder"))
        {
            foreach (var recordingVM in recordingVMs)
            {
                // String settings are passed through as text. They are rejected only if the
                // recorder's setter or the conversion throws.
                try
                {
                    recordingVM.Encoder = input["Encoder"].ToString();
                }
                catch
                {
                    throw HttpException.BadRequest($"Encoder {input["Encoder"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("FilenameTemplate"))
        {
            foreach (var recordingVM in recordingVMs)
            {
                try
                {
                    recordingVM.FilenameTemplate = input["FilenameTemplate"].ToString();
                }
                catch
                {
                    throw HttpException.BadRequest($"Filename {input["FilenameTemplate"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("FrameRate"))
        {
            if (int.TryParse(input["FrameRate"].ToString(), out int targetFrameRate))
            {
                foreach (var recordingVM in recordingVMs)
                {
                    recordingVM.FrameRate = targetFrameRate;
                }
            }
            else
            {
                throw HttpException.BadRequest($"Frame rate {input["FrameRate"]} is invalid.");
            }
        }

        if (input.ContainsKey("IsSmartEncoding"))
        {
            // Accepts a value whose text is "true" or "false" in any letter case. A value such as
            // "1" or "yes" fails to parse and gets a 400.
            if (bool.TryParse(input["IsSmartEncoding"].ToString(), out bool targetEncode))
            {
                foreach (var recordingVM in recordingVMs)
                {
                    recordingVM.IsSmartEncoding = targetEncode;
                }
            }
            else
            {
                throw HttpException.BadRequest($"IsSmartRecording {input["IsSmartEncoding"]} is invalid.");
            }
        }

        if (input.ContainsKey("ReevaluateTagsOnSplit"))
        {
            if (bool.TryParse(input["ReevaluateTagsOnSplit"].ToString(), out bool reevaluateTags))
            {
                foreach (var recordingVM in recordingVMs)
                {
                    recordingVM.ReevaluateTagsOnSplit = reevaluateTags;
                }
            }
            else
            {
                throw HttpException.BadRequest($"ReevaluateTagsOnSplit {input["ReevaluateTagsOnSplit"]} is invalid.");
            }
        }

        if (input.ContainsKey("Resolution"))
        {
            foreach (var recordingVM in recordingVMs)
            {
                try
                {
                    // Size.Parse reads a width and height from text such as "1920,1080". The
                    // doubles are cast to int, which drops any fraction, so "1280.7,720" becomes
                    // 1280 by 720.
                    var targetResolution = System.Windows.Size.Parse(input["Resolution"].ToString());
                    recordingVM.Resolution = new System.Drawing.Size((int)targetResolution.Width, (int)targetResolution.Height);
                }
                catch
                {
                    throw HttpException.BadRequest($"Resolution {input["Resolution"]} is invalid.");
                }
            }
        }

        if (input.ContainsKey("SplitTimeMinutes"))
        {
            if (int.TryParse(input["SplitTimeMinutes"].ToString(), out int targetSplitTime))
            {
                foreach (var recordingVM in recordingVMs)
                {
                    recordingVM.SplitTimeMinutes = targetSplitTime;
                }
            }
            else
            {
                throw HttpException.BadRequest($"SplitTimeInMinutes {input["SplitTimeMinutes"]} is invalid.");
            }
        }
    }

    #endregion Methods
}
