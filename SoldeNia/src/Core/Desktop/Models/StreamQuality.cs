/*
 * Read-only pairing of frame size and bitrate, used for the stream presets and when starting the
 * video feed.
 */
using System.Drawing;

namespace SoldeNia.Core.Desktop.Models;

public class StreamQuality
{
    private          Size resolution;
    private readonly int  bitrate;
    public StreamQuality(Size resolution, int bitrate)
    {
        this.resolution = resolution;
        this.bitrate    = bitrate;
    }
    public Size Resolution => resolution;
    public int  Bitrate    => bitrate;
}
