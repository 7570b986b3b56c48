/*
 * Base for overlays drawn through a CoMLCharGen item. It keeps the generator, the item id and a
 * percent scale. Setup calls the subclass's Clear first, so each override resets its own state
 * before the composition description is reloaded, displayed and sized by the scale.
 */
using MLCHARGENLib;
using System;
using System.Drawing;

namespace SymeBex.Overlay
{
    public abstract class GraphicalOverlayBase
    {
        private CoMLCharGen charGen;
        private string id;

        public GraphicalOverlayBase(CoMLCharGen charGen, string id, int scale = 100)
        {
            this.charGen = charGen;
            this.id = id;
            Scale = scale;
        }

        public string ID { get { return id; } }
        public double PercentScale { get { return Convert.ToDouble(Scale) / 100.0; } }

        public int Scale { get; set; }
        protected CoMLCharGen CharGen { get { return charGen; } }

        public virtual void Setup(string id, string desc, Size dimension)
        {
            Clear();
            this.id = id;

            charGen.CompositionsLoadAll(desc, 1);
            charGen.CompositionsDisplay(id + "-composition", "", 0, 0, 0);
            charGen.SetItemProperties(id, "cg-props::pixel-ar", "0", "", 0); // don't force 1:1 aspect ratio
            // Size.Empty leaves the size the composition defines; otherwise a 400x200 dimension at
            // Scale 150 becomes 600x300.
            if (dimension != Size.Empty)
            {
                charGen.SetItemProperties(id, "cg-props::width", Convert.ToInt32(dimension.Width * PercentScale).ToString(), "", 0);
                charGen.SetItemProperties(id, "cg-props::height", Convert.ToInt32(dimension.Height * PercentScale).ToString(), "", 0);
            }
        }

        public abstract void Clear();
    }
}
