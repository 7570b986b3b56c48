// Stand-in for the video engine's character generator COM interop library (MLCHARGENLib): the
// character generator plugin. It keeps its items (description, text, position, size, anchor, alpha,
// z-order, visibility, named properties, group members) and the compositions it was given; it draws
// nothing.
using System;
using System.Collections.Generic;

namespace MLCHARGENLib
{
    /// <summary>
    /// Holds items in memory and draws nothing on any frame, unlike the engine's plugin, which
    /// renders them over video; every flag and parameter argument is ignored.
    /// </summary>
    public class CoMLCharGenClass : CoMLCharGen
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private readonly List<string> order = new List<string>();
        private readonly List<string> compositions = new List<string>();
        private string displayedComposition;
        private int nextId;

        public void CompositionsLoadAll(string bsDescription, int nFlags)
        {
            lock (sync)
            {
                compositions.Add(bsDescription);
            }
        }

        /// <summary>
        /// Only records the id, without checking that a composition was loaded and without showing
        /// anything; the position is ignored.
        /// </summary>
        public void CompositionsDisplay(string bsCompositionID, string bsParam, int nFlags, int nX, int nY)
        {
            displayedComposition = bsCompositionID;
        }

        /// <summary>
        /// An empty id gets a new one; an id in use is given to the new item.
        /// </summary>
        public void AddNewItem(string bsDescription, int nX, int nY, int nFlags, int bShow, ref string pbsItemID)
        {
            pbsItemID = Add(new Item(bsDescription, nX, nY, bShow != 0), pbsItemID);
        }

        public void AddNewTextItem(ref CG_TEXT_PROPS pTextProps, int nX, int nY, int nFlags, int bShow, ref string pbsItemID)
        {
            pbsItemID = Add(new Item("text", nX, nY, bShow != 0) { TextProps = pTextProps }, pbsItemID);
        }

        /// <summary>
        /// The picture behind the handle is not kept, as nothing is drawn.
        /// </summary>
        public void AddImageByHandle(int hBitmap, double dblX, double dblY, int nFlags, int bShow, ref string pbsItemID)
        {
            // Fractional positions are cut toward zero, so 12.9 becomes 12.
            pbsItemID = Add(new Item("image", (int)dblX, (int)dblY, bShow != 0), pbsItemID);
        }

        /// <summary>
        /// Creates the group when it does not exist yet; an empty group id gets a new one.
        /// </summary>
        public void GroupAddItem(string bsItemID, int nFlags, string bsParam, ref string pbsGroupID)
        {
            lock (sync)
            {
                Get(bsItemID);
                if (string.IsNullOrEmpty(pbsGroupID) || !items.ContainsKey(pbsGroupID))
                {
                    pbsGroupID = Add(new Item("group", 0, 0, true), pbsGroupID);
                }

                items[pbsGroupID].Members.Add(bsItemID);
            }
        }

        public void RemoveItem(string bsItemID, int nFlags = 0)
        {
            lock (sync)
            {
                Get(bsItemID);
                items.Remove(bsItemID);
                order.Remove(bsItemID);
            }
        }

        public void GetItemsCount(out int pnCount)
        {
            lock (sync)
            {
                pnCount = order.Count;
            }
        }

        public void GetItem(int nIndex, ref string pbsItemID)
        {
            lock (sync)
            {
                pbsItemID = order[nIndex];
            }
        }

        public void ShowItem(string bsItemID, int bShow, int nFlags = 0)
        {
            lock (sync)
            {
                Get(bsItemID).Visible = bShow != 0;
            }
        }

        public void SetItemPos(string bsItemID, int nX, int nY)
        {
            lock (sync)
            {
                Get(bsItemID).BaseProps.ptPos = new tagPOINT { x = nX, y = nY };
            }
        }

        public void SetItemSize(string bsItemID, double dblWidth, double dblHeight, int nFlags, int nParam)
        {
            lock (sync)
            {
                var item = Get(bsItemID);
                item.Width = dblWidth;
                item.Height = dblHeight;
            }
        }

        public void SetItemAnchorPos(string bsItemID, eCG_Align eAlignItem, eCG_Align eAlignScreen)
        {
            lock (sync)
            {
                var item = Get(bsItemID);
                item.AlignItem = eAlignItem;
                item.AlignScreen = eAlignScreen;
            }
        }

        public void SetItemAlpha(string bsItemID, int nAlpha, int nFlags)
        {
            lock (sync)
            {
                Get(bsItemID).Alpha = nAlpha;
            }
        }

        public void ChangeItemZOrder(string bsItemID, int nChange)
        {
            lock (sync)
            {
                Get(bsItemID).ZOrder += nChange;
            }
        }

        public void SetItemProperties(string bsItemID, string bsName, string bsValue, string bsParam = "", int nFlags = 0)
        {
            lock (sync)
            {
                Get(bsItemID).Props[bsName] = bsValue;
            }
        }

        /// <summary>
        /// A property that was never set reads as null.
        /// </summary>
        public void GetItemProperties(string bsItemID, string bsName, out string pbsValue)
        {
            lock (sync)
            {
                Get(bsItemID).Props.TryGetValue(bsName, out pbsValue);
            }
        }

        public void GetItemBaseProps(string bsItemID, out string pbsDescription, out CG_ITEM_PROPS pItemProps)
        {
            lock (sync)
            {
                var item = Get(bsItemID);
                pbsDescription = item.Description;
                pItemProps = item.BaseProps;
            }
        }

        public void SetItemBaseProps(string bsItemID, ref CG_ITEM_PROPS pItemProps, int nFlags)
        {
            lock (sync)
            {
                Get(bsItemID).BaseProps = pItemProps;
            }
        }

        public void TextGetProps(string bsItemID, out CG_TEXT_PROPS pTextProps)
        {
            lock (sync)
            {
                pTextProps = Get(bsItemID).TextProps;
            }
        }

        /// <summary>
        /// The overlays read the text props by ref through CoMLCharGen, the rest of the program by
        /// out on the class.
        /// </summary>
        void CoMLCharGen.TextGetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps)
        {
            TextGetProps(bsItemID, out pTextProps);
        }

        public void TextSetProps(string bsItemID, ref CG_TEXT_PROPS pTextProps, int nFlags, int nParam)
        {
            lock (sync)
            {
                Get(bsItemID).TextProps = pTextProps;
            }
        }

        private string Add(Item item, string id)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(id))
                {
                    do
                    {
                        // Generated ids have this stub's own form: the first is item-001, and an
                        // id that a caller already took is skipped, so item-002 follows a taken
                        // item-001.
                        id = $"item-{++nextId:000}";
                    }
                    while (items.ContainsKey(id));
                }

                if (!items.ContainsKey(id))
                {
                    order.Add(id);
                }

                items[id] = item;
                return id;
            }
        }

        /// <summary>
        /// Unknown or null ids throw ArgumentException, whereas a failing call on the real COM
        /// object surfaces as COMException.
        /// </summary>
        private Item Get(string id)
        {
            if (id == null || !items.TryGetValue(id, out var item))
            {
                throw new ArgumentException($"There is no item '{id}'.", nameof(id));
            }

            return item;
        }

        private sealed class Item
        {
            public Item(string description, int x, int y, bool visible)
            {
                Description = description;
                BaseProps.ptPos = new tagPOINT { x = x, y = y };
                Visible = visible;
            }

            public string Description { get; }
            public CG_ITEM_PROPS BaseProps;
            public CG_TEXT_PROPS TextProps;
            public Dictionary<string, string> Props { get; } = new Dictionary<string, string>();
            public List<string> Members { get; } = new List<string>();
            public bool Visible { get; set; }
            public int Alpha { get; set; } = 255;
            public int ZOrder { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public eCG_Align AlignItem { get; set; }
            public eCG_Align AlignScreen { get; set; }
        }
    }
}
