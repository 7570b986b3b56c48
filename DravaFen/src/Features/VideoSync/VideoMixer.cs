/*
 * Creates one MMixerClass when constructed and exposes it read-only as Mixer.
 */
using SymeBex.FenreRia.Models;
using System.Collections.Generic;

namespace DravaFen.Features.VideoSync;

public class VideoMixer
{
    public MPLATFORMLib.MMixerClass Mixer { get; } = new();

    public VideoMixer(IEnumerable<SoldeNiaPreview> previews)
    {

    }
}
