using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SoldeNia.Core.Enums;
using DravaFen.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DravaFen.API.Models;
using System.IO;
using Newtonsoft.Json;

namespace DravaFen.API.Controllers
{
    /// <summary>
    /// Takes still frames on request. The target path is supplied in the request body.
    /// </summary>
    public class PictureController : WebApiController
    {
        private readonly IInspectionFramegrabService pictureTaker;

        public PictureController(IInspectionFramegrabService pictureTaker)
        {
            this.pictureTaker = pictureTaker;
        }

        [Route(HttpVerbs.Get, "/getanomalyphotofileextension")]
        [Route(HttpVerbs.Get, "/fileextension")]
        public Dictionary<string, string> GetFileExtension()
        {
            // The extension comes from the frame-grab service, not from any path.
            var ext = pictureTaker.GetFileExtension();

            return new Dictionary<string, string>()
            {
                { "FileExtension", ext }
            };
        }

        [Route(HttpVerbs.Post, "/grabanomalyphoto")]
        [Route(HttpVerbs.Post, "/take")]
        public async Task TakePicture()
        {
            var pictureData = await HttpContext.GetRequestDataAsync<PictureData>();

            string? path = pictureData?.Path;

            try
            {
                // The FileInfo constructor throws on a null, empty or malformed path. So a missing
                // Path ends here as a 400, and the null-forgiving use below only runs with a
                // non-null path.
                var test = new FileInfo(path!);
            }
            catch
            {
                throw HttpException.BadRequest($"Filename: {path??string.Empty} is invalid.");
            }

            await pictureTaker.TakePicture(path!);
        }
    }
}
