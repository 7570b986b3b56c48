/*
 * EmbedIO Web API controller with a POST /start endpoint that reads a string dictionary from the
 * request body. When that dictionary has an "Address" entry, the endpoint starts the shared file
 * object on that address with low network delay.
 */
using EmbedIO;
using EmbedIO.WebApi;
using System.Net.Http;
using SymeBex.FenreRia.Models;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DravaFen.Features.AudioInput;

public class RemoteAudioController : WebApiController
{
    private readonly SoldeNiaFileClass mFileClass;

    public RemoteAudioController(SoldeNiaFileClass mFileClass)
    {
        this.mFileClass = mFileClass;
    }

    [EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Post, "/start")]
    public async Task CreateDirectoryAsync()
    {
        var data = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();

        if (data.TryGetValue("Address", out var address))
        {
            // StartAsync is not awaited, so the request ends before playback starts; a body
            // without "Address" does nothing.
            mFileClass.StartAsync(
                address,
                "network.low_delay=true",
                30,
                MPLATFORMLib.eMFCC.eMFCC_Default);
        }
    }
}
