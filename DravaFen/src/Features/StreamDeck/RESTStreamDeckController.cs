/*
 * EmbedIO Web API controller whose GET takestill route runs PictureTakingVM's take-picture command
 * with a null parameter and sends no response body.
 */
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.Features.Stills;
using Log = System.Diagnostics.Trace;
using EmbedIO;
using GalaSoft.MvvmLight.CommandWpf;
using DravaFen.Features.Recording;
using System.Windows;
using System.Timers;
using GalaSoft.MvvmLight.Threading;

namespace DravaFen.Features.StreamDeck;

public class RESTStreamDeckController : WebApiController
{
    private readonly PictureTakingVM asyncPictureTaker;

    public RESTStreamDeckController(PictureTakingVM asyncPictureTaker)
    {
        this.asyncPictureTaker = asyncPictureTaker;
    }

    [Route(HttpVerbs.Get, "/takestill")]
    public void TakeStill()
    {
        asyncPictureTaker.TakePictureCmd.Execute(null);
    }
}
