/*
 * Compass-style heading overlay. After Setup it records the positions of four items suffixed "-n",
 * "-w", "-e" and "-s", keeping both the unscaled positions and copies multiplied by PercentScale.
 * UpdateDegrees rotates all four about the origin by the difference between the shown heading and
 * the new one. UpdateScale resizes the dial, recomputes the ring outline widths and rescales the
 * stored points. Clear runs from base Setup, so a repeated Setup starts from empty lists.
 */
using MLCHARGENLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Size = System.Drawing.Size;

namespace SymeBex.Overlay
{
    public class SoldeNiaHeadingOverlay : GraphicalOverlayBase
    {
        /// <summary>
        /// Dial side at 100 percent; Scale 150 sets both height and width to 288.
        /// </summary>
        private const int headingDefaultDiameter = 192;
        private List<Point> points = new List<Point>();
        /// <summary>
        /// Index i in both lists is the same item, with 0 to 3 being n, w, e and s in Setup's
        /// order, which UpdateDegrees relies on.
        /// </summary>
        private List<Point> adjustedPoints = new List<Point>();
        private int headingOuterSize = 39;
        private int headingMiddleSize = 6;
        private int headingInnerSize = 47;

        public SoldeNiaHeadingOverlay(CoMLCharGen charGen, string id) : base(charGen, id)
        {
        }

        public int HeadingOuterThickness { get => headingOuterSize; set => headingOuterSize = value; }
        public int HeadingMiddleThickness { get => headingMiddleSize; set => headingMiddleSize = value; }
        public int HeadingInnerThickness { get => headingInnerSize; set => headingInnerSize = value; }

        public override void Clear()
        {
            // With no points stored, Scale is left as it is; otherwise it returns to 100.
            if (points.Count == 0 && adjustedPoints.Count == 0)
            {
                return;
            }
            this.points.Clear();
            this.adjustedPoints.Clear();
            Scale = 100;
        }

        public override void Setup(string id, string desc, Size dimension)
        {
            base.Setup(id, desc, dimension);

            AddPoint(id + "-n");
            AddPoint(id + "-w");
            AddPoint(id + "-e");
            AddPoint(id + "-s");
            UpdateFill(id);
        }

        private void AddPoint(string id)
        {
            CharGen.GetItemProperties(id, "cg-props::pos-x", out string x);
            CharGen.GetItemProperties(id, "cg-props::pos-y", out string y);

            // Invariant culture, so "12.5" parses under any locale. If either value fails, the
            // point is skipped and later points move down an index.
            if (!double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double finalX) || !double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out double finalY))
            {
                return;
            }

            points.Add(new Point(finalX, finalY));
            adjustedPoints.Add(new Point(finalX * PercentScale, finalY * PercentScale));
        }

        public void UpdateScale(string id, string scale)
        {
            Scale = int.TryParse(scale, out int newScale) ? newScale : Scale;

            CharGen.SetItemProperties(id, "cg-props::height", (headingDefaultDiameter * PercentScale).ToString(CultureInfo.InvariantCulture));
            CharGen.SetItemProperties(id, "cg-props::width", (headingDefaultDiameter * PercentScale).ToString(CultureInfo.InvariantCulture));
            UpdateFill(id);

            // Recomputed from the unscaled points, which RotateElementAround rotates too, so the
            // current rotation survives a scale change.
            for (int i = 0; i < points.Count; i++)
            {
                var p = new Point(points[i].X * PercentScale, points[i].Y * PercentScale);
                adjustedPoints[i] = p;
            }
        }

        public void UpdateFill(string id)
        {
            // Ceiling keeps ring widths whole: outer 39 at 50 percent is 19.5, written as 20.
            double outer = Math.Ceiling(headingOuterSize * PercentScale);
            double inner = Math.Ceiling(headingInnerSize * PercentScale);
            double middle = Math.Ceiling(headingMiddleSize * PercentScale);
            CharGen.SetItemProperties(id + "-outer", "graphics::outline", outer.ToString());
            CharGen.SetItemProperties(id + "-middle", "graphics::outline", middle.ToString());
            CharGen.SetItemProperties(id + "-inner", "graphics::outline", inner.ToString());
        }

        public void UpdateDegrees(string id, string degrees)
        {
            // The last character, such as a degree sign, is dropped: "90°" parses as 90.
            if (!double.TryParse(degrees.Substring(0, degrees.Length - 1), out double newDegTurn))
            {
                return;
            }

            CG_TEXT_PROPS textProps = default;
            CharGen.TextGetProps(id + "-value", ref textProps);
            string currentText = textProps.bsTextString;
            // The shown text is read the same way. Shown "30°" and new "90°" give a turn of -60,
            // and unparseable shown text leaves the full new value as the turn.
            if (double.TryParse(currentText.Substring(0,currentText.Length - 1), out double currentValue))
            {
                newDegTurn = currentValue - newDegTurn;
            }
            RotateElementAround(id + "-n", 0, newDegTurn, 0, 0);
            RotateElementAround(id + "-w", 1, newDegTurn, 0, 0);
            RotateElementAround(id + "-e", 2, newDegTurn, 0, 0);
            RotateElementAround(id + "-s", 3, newDegTurn, 0, 0);
        }

        /// <summary>
        /// Rotates an element around the given object pass and rotates it by a given amount
        /// </summary>
        /// <param name="id"> Element ID that we are rotating </param>
        /// <param name="arrayIndex"> Index of the element in the points lists </param>
        /// <param name="degrees"> Degrees that the element will be rotated </param>
        /// <param name="pointX"> X pos of the point we are rotating around </param>
        /// <param name="pointY"> Y pos of the point we are rotating around </param>
        private void RotateElementAround(string id, int arrayIndex, double degrees, double pointX, double pointY)
        {
            // Standard 2D rotation about (pointX, pointY): (10, 0) turned 90 degrees about the
            // origin gives about (0, 10). Both lists rotate in step, and only the scaled position
            // goes to the generator.
            double radians = degrees * (Math.PI / 180);
            double sinTheta = Math.Sin(radians);
            double cosTheta = Math.Cos(radians);
            double arrayX = adjustedPoints[arrayIndex].X;
            double arrayY = adjustedPoints[arrayIndex].Y;
            double newAdjustedPointX = cosTheta * (arrayX - pointX) - sinTheta * (arrayY - pointY) + pointX;
            double newAdjustedPointY = sinTheta * (arrayX - pointX) + cosTheta * (arrayY - pointY) + pointY;
            points[arrayIndex] = new Point(cosTheta * (points[arrayIndex].X - pointX) - sinTheta * (points[arrayIndex].Y - pointY) + pointX,
                                           sinTheta * (points[arrayIndex].X - pointX) + cosTheta * (points[arrayIndex].Y - pointY) + pointY);
            adjustedPoints[arrayIndex] = new Point(newAdjustedPointX, newAdjustedPointY);
            // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            int x = (int)Math.Round(newAdjustedPointX, 0);
            int y = (int)Math.Round(newAdjustedPointY, 0);
            CharGen.SetItemPos(id, x, y);
        }
    }
}
