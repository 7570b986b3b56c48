/*
 * Mixes the currently started previews through a VideoMixer and streams the mix via the first
 * registered streamer to a fixed address; StartCmd just awaits StartAsync.
 */
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.VideoSync;

public class StreamSyncVM
{
    private readonly IEnumerable<SoldeNiaPreview> previews;
    private readonly IEnumerable<ISoldeNiaStream> streamers;
    private RelayCommand startCmd;

    public StreamSyncVM(IEnumerable<SoldeNiaPreview> previews, IEnumerable<ISoldeNiaStream> streamers)
    {
        this.previews = previews;
        this.streamers = streamers;
    }

    public RelayCommand StartCmd => startCmd ??= new(async () =>
    {
        await StartAsync();
    });

    public async Task StartAsync()
    {
        VideoMixer mixer = new VideoMixer(previews.Where(p => p.IsStarted == true));
        var mix = mixer.Mixer;
        // First throws when no streamer is registered.
        var streamer = streamers.First();
        string server = "https://sync.example/synctest/synctest";
        // The address property is set before starting so the stream is sent there.
        streamer.PropsSet("soldenia:address", server);
        await streamer.StartAsync(mix);
    }
}
