/*
 * Exposes read-only sequences of bit rates, frame rates and resolutions for stream configuration.
 */
using System.Collections.Generic;
using System.Drawing;

namespace DravaFen.Features.Output
{
    public interface IStreamConfiguration
    {
        IEnumerable<int> BitRates { get; }
        IEnumerable<double> FrameRates { get; }
        IEnumerable<Size> Resolutions { get; }
    }
}
