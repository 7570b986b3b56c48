/*
 * Histogram preset for altitude: 5-wide bars with 2-high tips, a "-altitude" suffix, a height
 * factor of 15 per unit above the minimum and a 48-line limit.
 */
using MLCHARGENLib;

namespace SymeBex.Overlay
{
    public class SoldeNiaAltimeterOverlay : HistogramOverlay
    {
        public SoldeNiaAltimeterOverlay(CoMLCharGen charGen, string id) : base(charGen, id, 5, 2)
        {
            valueSuffix = "-altitude";
            measurement = "m";
            lineColor = "White(200)";
            groupID = "layer-001";
            alignment = "top-left";
            heightOffsetFactor = 15;
            widthOffsetFactor = 1;
            deltaRange = 5;
            range = 10;
            yOffset = 5;
            maxLines = 48;
        }
    }
}
