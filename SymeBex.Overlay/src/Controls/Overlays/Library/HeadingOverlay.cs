/*
 * Supplies the markup for a compass heading overlay as name/XML pairs: BaseItem gives a 400x50
 * layer group, and Items gives the four children drawn inside it. Each child's fractional pos and
 * size are scaled by that 400x50 box, so _highlight's pos-x of 0.415 times 400 gives its pixel
 * pos-x of 166. Both getters build new objects on every read.
 */
using System;
using System.Collections.Generic;

namespace SymeBex.Overlay.Controls.Overlays.Library
{
    internal class HeadingOverlay
    {
        /// <summary>
        /// The ID is stored exactly as given, with no validation, and is readable afterwards but
        /// cannot be reassigned from outside the class.
        /// </summary>
        public HeadingOverlay(string ID)
        {
            this.ID = ID;
        }

        /// <summary>
        /// The fractional size 0.2083 by 0.0463 equals 400/1920 by 50/1080, which matches the 400
        /// by 50 pixel width and height in cg-props. The item is anchored to the screen's top-left.
        /// </summary>
        public Tuple<string, string> BaseItem
        {
            get
            {
                return new Tuple<string, string>("_base", "<cg-item group-type='layer' pos-x='0.' pos-y='0.' size-x='0.20833333333333334' size-y='4.6296296296296294e-002'><layer/><cg-props pos-x='0' pos-y='0' width='400' height='50' show='yes' move-type='accel-both' alpha='255' bg-color='Black(0)' pixel-ar='0.' play-mode='loop' interlace='auto' scale='fit-ar' align='center' pause='no' edges-smooth='0'><indent left='0' right='0' top='0' bottom='0' use-for-bg='no'/><group-indent left='0' right='0' top='0' bottom='0'/></cg-props><anchor item='auto' screen='top-left'/></cg-item>");
            }
        }
        public string ID { get; private set; }

        /// <summary>
        /// _background fills the whole box. _highlight spans 166 to 236 px, which is centered on
        /// the 200 px midpoint. _scale is 1378 px wide (3.445 times 400), far wider than the box,
        /// with pixel pos-x 301 (0.7525 times 400) and pos-y -3 (-0.06 times 50). Its text repeats
        /// the compass points so that a wide strip is available.
        /// </summary>
        public IEnumerable<Tuple<string, string>> Items
        {
            get
            {
                // A fresh list is returned on each read, so changing it does not affect what later
                // reads return.
                return new List<Tuple<string, string>>() {
                    {new Tuple<string, string>("_background", "<cg-item group-eos='yes' pos-x='0.' pos-y='0.' size-x='1.' size-y='1.'><graphics type='rect' round-corners='0' color-angle='-45' sides='0' star-inset='0.' outline='1' outline-color='White' color='Black'/><cg-props pos-x='0' pos-y='0' show='yes' move-type='accel-both' alpha='255' bg-color='Black(0)' pixel-ar='0.' play-mode='loop' interlace='auto' scale='fit-ar' align='top-left' width='400' height='50' pause='no' edges-smooth='0'><indent left='0' right='0' top='0' bottom='0' use-for-bg='no'/><group-indent left='0' right='0' top='0' bottom='0'/></cg-props><anchor item='auto' screen='center'/></cg-item>")},
                    {new Tuple<string, string>("_value", "<cg-item group-eos='yes' pos-x='0.' pos-y='0.' size-x='0.1875' size-y='0.64000000000000001'><text type='text' font='Segoe UIl' font-size='20' color='White' word-break='no'>0°</text><cg-props scale='no-scale' align='center' edges-smooth='0' pos-x='0' pos-y='0' show='yes' move-type='accel-both' alpha='255' bg-color='Black(0)' pixel-ar='0.' play-mode='loop' interlace='auto' width='75' height='32' pause='no'><indent left='0' right='0' top='0' bottom='0' use-for-bg='no'/><group-indent left='0' right='0' top='0' bottom='0'/></cg-props><anchor item='auto' screen='center'/></cg-item>")},
                    {new Tuple<string, string>("_highlight", "<cg-item group-eos='yes' pos-x='0.41499999999999998' pos-y='0.' size-x='0.17499999999999999' size-y='1.'><graphics type='rect' round-corners='0' color-angle='-45' sides='0' star-inset='0.' outline='1' outline-color='White' color='Black'/><cg-props pos-x='166' pos-y='0' show='yes' move-type='accel-both' alpha='255' bg-color='Black(0)' pixel-ar='0.' play-mode='loop' interlace='auto' scale='fit-ar' align='top-left' width='70' height='50' pause='no' edges-smooth='0'><indent left='0' right='0' top='0' bottom='0' use-for-bg='no'/><group-indent left='0' right='0' top='0' bottom='0'/></cg-props></cg-item>")},
                    {new Tuple<string, string>("_scale", "<cg-item group-eos='yes' pos-x='0.75249999999999995' pos-y='-5.9999999999999998e-002' size-x='3.4449999999999998' size-y='0.7799999999999998'><text type='text' font='Segoe UI' font-size='20' color='White' word-break='no'>S  |  |  SW  |  |  W  |  |  NW  |  |  N  |  |  NE  |  |  E  |  |  SE  |  |  S  |  |  SW  |  |  W  |  |  NW  |  |  N  |  |  NE  |  |  E  |  |  SE  |  |  S  |  |</text><cg-props scale='fit-ar' align='center' edges-smooth='0' pos-x='301' pos-y='-3' show='yes' move-type='accel-both' alpha='255' bg-color='Black(0)' pixel-ar='0.' play-mode='loop' interlace='auto' width='1378' height='39' pause='no'><indent left='0' right='0' top='0' bottom='0' use-for-bg='no'/><group-indent left='0' right='0' top='0' bottom='0'/></cg-props><anchor item='auto' screen='center'/></cg-item>")}
                };
            }
        }
    }
}
