/*
 * Histogram preset for depth: 4-wide bars with 2-high tips, a "-depth" suffix, a height factor of
 * 1 and a 110-line limit.
 */
using MLCHARGENLib;

namespace SymeBex.Overlay
{
    public class SoldeNiaDepthOverlay : HistogramOverlay
    {
        public SoldeNiaDepthOverlay(CoMLCharGen charGen, string id) : base(charGen, id, 4, 2)
        {
            valueSuffix = "-depth";
            measurement = "m";
            lineColor = "White";
            groupID = "group-004";
            alignment = "top-left";
            maxLines = 110;
        }
    }
}
