using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.API.Interfaces;
using SoldeNia.Core.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DravaFen.API.Models;

namespace DravaFen.API.Controllers
{
    /// <summary>
    /// Routine recorder endpoints. They wrap the same recorder interface as the anomaly controller,
    /// with their own route names.
    /// </summary>
    public class RecordingController : WebApiController
    {
        private readonly IIntegrityElementsRecorder recorder;

        public RecordingController(IIntegrityElementsRecorder recorder)
        {
            this.recorder = recorder;
        }

        [Route(HttpVerbs.Get, "/getroutinevideofileextension")]
        [Route(HttpVerbs.Get, "/getvideofileextension")]
        [Route(HttpVerbs.Get, "/getfileextension")]
        [Route(HttpVerbs.Get, "/fileextension")]
        [Route(HttpVerbs.Get, "/getextension")]
        public Dictionary<string, string> GetFileExtension()
        {
            // The extension is whatever follows the last dot of the current filename, e.g.
            // "run.mp4" gives "mp4". A name without a dot is returned whole.
            var splitFilename = recorder.GetFilename().Split('.');
            string ext = splitFilename.Last();

            return new Dictionary<string, string>()
            {
                { "FileExtension", ext }
            };
        }

        [Route(HttpVerbs.Get, "/getcurrentfilename")]
        [Route(HttpVerbs.Get, "/getfilename")]
        [Route(HttpVerbs.Get, "/filename")]
        public Dictionary<string, string> GetFilename() => new()
        {
            { "Filename", recorder.GetFilename() }
        };

        [Route(HttpVerbs.Get, "/routinestatuscheck")]
        [Route(HttpVerbs.Get, "/getstatus")]
        [Route(HttpVerbs.Get, "/status")]
        public string GetStatus() => recorder.GetStatus();

        [Route(HttpVerbs.Get, "/encoderrunning")]
        [Route(HttpVerbs.Get, "/isrecording")]
        public Dictionary<string, bool> IsRecording()
        {
            return new Dictionary<string, bool>()
            {
                { "IsRecording", recorder.IsRecording }
            };
        }

        [Route(HttpVerbs.Post, "/setroutinevideopath")]
        [Route(HttpVerbs.Post, "/setfilename")]
        [Route(HttpVerbs.Post, "/filename")]
        public async Task SetFilename()
        {
            string? filename;

            // The body is bound by EmbedIO's request deserializer. A missing body or a missing
            // Filename leaves filename null.
            var routineFile = await HttpContext.GetRequestDataAsync<RoutineFile>();

            filename = routineFile?.Filename;

            if(filename == null) throw HttpException.BadRequest($"Filename: {filename??string.Empty} is invalid.");

            try
            {
                // Any exception from the recorder is reported to the client as a 400 for this
                // filename.
                recorder.SetFilenameIE(filename);
            }
            catch
            {
                throw HttpException.BadRequest($"Filename: {filename ?? string.Empty} is invalid.");
            }
        }

        [Route(HttpVerbs.Get, "/startrecording")]
        [Route(HttpVerbs.Get, "/startroutineencoding")]
        [Route(HttpVerbs.Get, "/start")]
        public async Task StartRecording()
        {
            string filename = recorder.GetFilename();

            try
            {
                // Constructed only so that a malformed stored path throws here and is answered
                // with a 400 before StartAsync runs.
                var test = new FileInfo(filename);
            }
            catch
            {
                throw HttpException.BadRequest($"Filename: {filename} is invalid.");
            }

            // Starts the recorder with the filename it already holds. SetFilename must have been
            // called first for a chosen path.
            await recorder.StartAsync();
        }

        [Route(HttpVerbs.Get, "/stoprecording")]
        [Route(HttpVerbs.Get, "/stoproutineencoding")]
        [Route(HttpVerbs.Get, "/stop")]
        public async Task StopRecording()
        {
            try
            {
                string outputFile = await recorder.StopRecordingAsync();
                await HttpContext.SendDataAsync(new { outputFile });
            }
            catch(Exception e)
            {
                // A stop failure is sent back as a 500 with the exception message as JSON.
                HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                await HttpContext.SendDataAsync(new { e.Message });
            }
        }
    }
}
