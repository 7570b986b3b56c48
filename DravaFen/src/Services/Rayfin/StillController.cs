/*
 * Exposes an HTTP GET route that runs the take-picture command of one channel's PictureTakingVM,
 * chosen by a 1-based channel number in the path.
 */
using EmbedIO;
using DravaFen.Features.Stills;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace DravaFen.Services.Rayfin
{
    public class StillController : WebApiController
    {
        private readonly PictureTakingVM[] takePicture;
        public StillController(PictureTakingVM[] takePicture)
        {
            this.takePicture = takePicture;
        }

        [Route(HttpVerbs.Get, "/take/{channelID}")]
        public void Take(int channelID)
        {
            try
            {
                // Channel 1 maps to index 0. A value of 0 or one above the array length throws,
                // and any failure becomes a 400 response.
                takePicture[channelID - 1].TakePictureCmd.Execute(null);
            }
            catch
            {
                throw HttpException.BadRequest($"Please enter a channel input number betweeen {takePicture.Length} channel/s");
            }
        }
    }
}
