using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MLCHARGENLib;
using NexusServer;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Features.Nexus
{
    /// <summary>
    /// Draws the overlay layouts that a Nexus client sends onto a channel's character generator.
    /// Layouts are kept by their GUID; selecting one draws its regions as text items, each with
    /// its prefix, text and suffix, and the values the client sends later replace the text of the
    /// region whose field key they name. Only one layout is drawn at a time, on the character
    /// generator of the channel's preview.
    /// </summary>
    public class NexusOverlayer : INexusOverlay
    {
        private const string ItemPrefix = "Nexus";
        private readonly CoMLCharGenClass charGen;
        private readonly Dictionary<Guid, Layout> layouts = new();
        private readonly Dictionary<string, (Region Region, string ItemId)> drawn = new();
        private readonly object sync = new();
        private List<OverlayField> fields = new();
        private Guid? drawnLayout;

        public NexusOverlayer(PreviewVM preview, CoMLCharGenClass charGen)
        {
            this.charGen = charGen;
        }

        public string ChannelName { get; set; }

        public void AddLayout(Layout layout)
        {
            lock (sync)
                layouts[layout.Guid] = layout;
        }

        public void ClearAll()
        {
            lock (sync)
            {
                layouts.Clear();
                RemoveDrawnItems();
            }
        }

        public void Overlay(Layout layout)
        {
            lock (sync)
            {
                RemoveDrawnItems();
                foreach (var region in layout.Regions ?? new List<Region>())
                {
                    var itemId = ItemPrefix + region.Guid;
                    var props = new CG_TEXT_PROPS
                    {
                        bsTextString = region.Prefix + region.Text + region.Suffix,
                        nTextColor = ToColor(region.FontColour),
                        nFontHeight = region.FontSize,
                        nOutlineColor = 0,
                        dblOutlineWidth = 2
                    };
                    charGen.AddNewTextItem(ref props, region.Left, region.Top, 0, 1, ref itemId);
                    drawn[region.FieldKey ?? region.Guid.ToString()] = (region, itemId);
                }
                drawnLayout = layout.Guid;
            }
        }

        /// <summary>
        /// A region without its own prefix or suffix takes the one of the field of its key.
        /// </summary>
        public void OverlayRegions(IEnumerable<TServerRegion> regions)
        {
            lock (sync)
            {
                foreach (var value in regions ?? Enumerable.Empty<TServerRegion>())
                {
                    if (value.OverlayKey == null || !drawn.TryGetValue(value.OverlayKey, out var item)) continue;

                    var field = fields.FirstOrDefault(f => f.FieldName == value.OverlayKey);
                    charGen.TextGetProps(item.ItemId, out var props);
                    props.bsTextString = (item.Region.Prefix ?? field?.Prefix) + value.DisplayText + (item.Region.Suffix ?? field?.Suffix);
                    charGen.TextSetProps(item.ItemId, ref props, 1, 0);
                }
            }
        }

        public void RemoveLayout(Guid guid)
        {
            lock (sync)
            {
                layouts.Remove(guid);
                if (drawnLayout == guid)
                    RemoveDrawnItems();
            }
        }

        public void SelectLayout(Guid guid)
        {
            Layout layout;
            lock (sync)
                layouts.TryGetValue(guid, out layout);

            if (layout != null)
                Overlay(layout);
        }

        public void SetOverlayFields(IEnumerable<OverlayField> fields)
        {
            lock (sync)
                this.fields = fields?.ToList() ?? new List<OverlayField>();
        }

        private void RemoveDrawnItems()
        {
            foreach (var item in drawn.Values)
                charGen.RemoveItem(item.ItemId);
            drawn.Clear();
            drawnLayout = null;
        }

        private static int ToColor(string colour)
        {
            try
            {
                return ColorTranslator.FromHtml(string.IsNullOrEmpty(colour) ? "#FFFFFF" : colour).ToArgb();
            }
            catch (Exception)
            {
                return Color.White.ToArgb();
            }
        }
    }
}
