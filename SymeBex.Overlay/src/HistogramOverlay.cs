/*
 * Draws a scrolling bar chart of numeric readings inside a character-generator group.
 * UpdateDataValue and UpdateMinimum set the current value and the floor. Each AddLine then adds a
 * bar and a fixed-height tip, scaled to the value above the minimum, and moves the whole group
 * sideways by half a line width. Bar and tip names wait in two queues, so the oldest pair can be
 * removed once maxLines is reached. UpdateMaximum moves the group vertically instead of redrawing
 * bars. Group positions are read back from the generator, so when they don't parse as integers the
 * shifts do nothing.
 */
using MLCHARGENLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace SymeBex.Overlay
{
    public class HistogramOverlay : GraphicalOverlayBase
    {
        protected readonly int lineWidth;
        protected readonly int tipHeight;
        protected const string minSuffix = "-min";
        protected const string maxSuffix = "-max";
        protected const string posX = "cg-props::pos-x";
        protected const string posY = "cg-props::pos-y";
        protected const string width = "cg-props::width";
        protected const string height = "cg-props::height";
        protected double currentValue;
        protected double xOffset;
        protected double yOffset;
        protected double heightOffsetFactor = 1.0;
        protected double widthOffsetFactor = 1.0;
        protected Size dimension;
        protected string measurement = "m";
        protected string lineColor = "White";
        protected string groupID = "group-000";
        protected string valueSuffix;
        protected string tipSuffix = "-tip";
        protected string alignment = "top-left";
        /// <summary>
        /// Names in creation order; the front of each queue is the oldest item, which RemoveLines
        /// takes out.
        /// </summary>
        protected Queue<string> lineTips = new Queue<string>();
        protected Queue<string> lines = new Queue<string>();
        protected int minimum;
        protected int maximum;
        protected int maxLines = 100;
        protected int range = 100;
        protected int deltaRange = 50;
        protected int totalLines;
        protected string LineGroupID { get { return ID + "-view-area-group"; } }

        public HistogramOverlay(CoMLCharGen charGen, string id, int lineWidth = 2, int tipHeight = 2) : base(charGen, id)
        {
            this.tipHeight = tipHeight;
            this.lineWidth = lineWidth;
        }

        public void UpdateLineScale()
        {
            ShiftLinesY(0);
        }

        public void UpdateScale(string id, string newScale)
        {
            Scale = int.TryParse(newScale, out int scale) ? scale : Scale;
            UpdateLineScale();
        }

        internal void AddLine(string value)
        {
            // Set name unique id for line
            int number = totalLines++;
            string lineName = ID + number + valueSuffix;
            string lineTipName = ID + number + valueSuffix + tipSuffix;
            // Value 12, minimum 2, heightOffsetFactor 15 and Scale 100 give a bar 150 high; a
            // value below the minimum gives a negative height.
            double height = (currentValue - minimum) * heightOffsetFactor * PercentScale;
            string lineData = "<graphics color='" + lineColor + "(255)' width='" + lineWidth + "' height='" + height + "'/>";
            string lineTipData = "<graphics color='White' width='" + lineWidth + "' height='" + tipHeight + "'/>";
            // The tip sits at the bar's height above yOffset, where the bar itself is placed.
            double newY = ((currentValue - minimum) * heightOffsetFactor * PercentScale) + yOffset;

            // Add names to the line queue
            lines.Enqueue(lineName);
            lineTips.Enqueue(lineTipName);

            // Add line to view area
            CharGen.AddNewItem(lineData, 0, 0, 1, 0, ref lineName);
            string newTipName = lineTipName;
            CharGen.AddNewItem(lineTipData, 0, 0, 1, 0, ref newTipName);
            CharGen.SetItemProperties(lineName, "anchor::screen", alignment);
            CharGen.SetItemProperties(lineTipName, "anchor::screen", alignment);
            CharGen.SetItemAlpha(lineName, 255, 0);
            CharGen.SetItemAlpha(lineTipName, 255, 0);
            CharGen.GetItemProperties(LineGroupID, posX, out string groupPosX);
            // Each new item gets the negated group x. Every AddLine then shifts the group, so
            // successive items step apart: a group at 10 gives -10, and after a shift to 11 the
            // next item gets -11.
            if (int.TryParse(groupPosX, out int x))
            {
                x = -x;
                string xPos = x.ToString();
                CharGen.SetItemProperties(lineName, posX, xPos);
                CharGen.SetItemProperties(lineTipName, posX, xPos);
            }
            CharGen.SetItemProperties(lineTipName, posY, newY.ToString());
            CharGen.SetItemProperties(lineName, posY, yOffset.ToString());

            // Add to group
            string groupName = LineGroupID;
            CharGen.GroupAddItem(lineName, 0, "", ref groupName);
            CharGen.GroupAddItem(lineTipName, 0, "", ref groupName);

            // Show items
            CharGen.ShowItem(lineName, 1);
            CharGen.ShowItem(lineTipName, 1);

            // Integer division: lineWidth 5 moves the group by 2.
            ShiftLinesX(lineWidth / 2);
            RemoveLines();
        }

        internal void RemoveLines()
        {

            // Removes only one pair per call. Because it runs after each enqueue, a queue reaching
            // maxLines drops straight back to maxLines - 1.
            if (lines.Count < maxLines || lineTips.Count < maxLines)
            {
                return;
            }

            string lineName = lines.Dequeue();
            string lineTipName = lineTips.Dequeue();

            if (!string.IsNullOrEmpty(lineName))
            {
                CharGen.RemoveItem(lineName);
            }
            if (!string.IsNullOrEmpty(lineTipName))
            {
                CharGen.RemoveItem(lineTipName);
            }
        }

        internal void UpdateDataValue(string id, string value)
        {
            // A failed parse sets currentValue to 0 and leaves the label unchanged, so the next
            // bar is drawn for 0.
            if (double.TryParse(value, out currentValue))
            {
                CharGen.SetItemProperties(id + valueSuffix, "text", value + measurement);
            }
        }

        internal void UpdateLineColor(string id, string value)
        {
            lineColor = value;
            foreach (string line in lines)
            {
                CharGen.SetItemProperties(line, "graphics::color", lineColor);
            }
        }

        internal void UpdateMaximum(string id, string value)
        {
            if (int.TryParse(value, out int max))
            {
                // Compares with the old maximum before storing the new one. A higher maximum
                // shifts by deltaRange, and a lower or equal one by its negative; starting from 0,
                // any positive maximum counts as higher.
                ShiftLinesY(maximum < max ? deltaRange : -deltaRange);
                maximum = max;
                CharGen.SetItemProperties(id + maxSuffix, "text", maximum + measurement);
            }
        }

        internal void UpdateMinimum(string id, string value)
        {
            // Parses straight into the field, so a failed parse sets minimum to 0 without touching
            // the label.
            if (int.TryParse(value, out minimum))
            {
                CharGen.SetItemProperties(id + minSuffix, "text", minimum + measurement);
            }
        }

        protected void ShiftLinesX(int shift)
        {
            CharGen.GetItemProperties(LineGroupID, posX, out string x);
            if (int.TryParse(x, out int xShift))
            {
                xShift += shift;
                CharGen.SetItemProperties(LineGroupID, posX, xShift.ToString());
            }
        }

        protected async Task ShiftLinesXAsync(int shift)
        {
            await Task.Run(() =>
            {
                ShiftLinesX(shift);
            });
        }

        protected void ShiftLinesY(int range)
        {
            // The cast truncates: deltaRange 5 with factor 15 gives 75, moving a group at y 100 to
            // 25. A range of 0, as UpdateLineScale passes, writes the same y back.
            int adjustedRange = (int)(range * heightOffsetFactor);
            CharGen.GetItemProperties(LineGroupID, posY, out string y);
            if (int.TryParse(y, out int yShift))
            {
                yShift -= adjustedRange;
                CharGen.SetItemProperties(LineGroupID, posY, yShift.ToString());
            }
        }

        protected async Task ShiftLinesYAsync(int range)
        {
            await Task.Run(() =>
            {
                ShiftLinesY(range);
            });
        }

        public override void Clear()
        {
            try
            {
                lines.Clear();
                lineTips.Clear();
                // Base Setup triggers this reset before reloading the composition.
                Scale = 100;
            }
            catch (Exception)
            {
                // nothing
            }
        }

        public override void Setup(string id, string desc, Size dimension)
        {
            base.Setup(id, desc, dimension);
            this.dimension = dimension;
        }
    }
}
