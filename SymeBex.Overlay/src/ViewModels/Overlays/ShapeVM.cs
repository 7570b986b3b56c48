/*
 * View model for a drawn shape overlay. ShapeKey picks a display name from ShapeTypes and derives
 * ShapeType from it, and size changes recompute the maximum border thickness. Position and
 * Transparency sub-models share the overlay's SettingsID and are reset with it. ToString renders
 * the current values as a graphics element whose type, size, outline and colors come from these
 * properties.
 */
using System.Collections.Generic;
using System.Linq;
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using SymeBex.Interfaces;

namespace SymeBex.Overlay.ViewModels.Overlays
{
    public class ShapeVM : BaseOverlayVM
    {
        public ShapeVM(string id, ISettingsService settings, IDispatcher dispatcher) : base(id, settings, dispatcher)
        {
            // Both sub-models are registered in Components alongside this overlay, which the base
            // constructor has already added.
            Components.Add(Position = new PositionVM(SettingsID, settings, dispatcher));
            Components.Add(Transparency = new TransparencyVM(SettingsID, settings, dispatcher));
            Components.Add(this);

        }

        #region - Variables -

        private string color = "Black";
        private int maxOverlayBorderThickness = 50;
        private string overlayBorderColor = "White";
        private int overlayBorderThickness;
        private int overlayHeight = 100;
        private int overlayWidth = 100;
        private string shapeKey = "Rectangle";
        private string shapeType = "rect";
        #endregion

        #region - Properties -

        /// <summary>
        /// Gets and sets the background color of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.FillColor)]
        public string Color { get => color; set => Set(nameof(Color), ref color, value); }

        /// <summary>
        /// Display names map to the type strings written by ToString. ShapeKey must match a key
        /// exactly, spacing included.
        /// </summary>
        public Dictionary<string, string> ShapeTypes { get; } = new Dictionary<string, string>() 
            { 
                {"Rectangle", "rect" }, 
                {"Angle Banner", "block-1" }, 
                {"Round Banner", "block-2" }, 
                {"Left-Curve Banner", "block-3" }, 
                {"Right-Curve Banner", "block-4" }, 
                {"Point Banner ", "block-5" }, 
                {"Plaque Banner", "block-6" }, 
                {"Ellipse", "ellipse" }, 
                {"Triangle", "triangle" }, 
                {"Polygon", "polygon" }, 
                {"Star", "star" },
            };

        public int MaxBorderThickness
        {
            get => maxOverlayBorderThickness;
            // The passed value is not stored. The setter keeps half the smaller of height and
            // width, using integer division, so height 100 and width 45 give 22. The OverlayHeight
            // and OverlayWidth setters call it only when their value actually changed.
            set => Set(nameof(MaxBorderThickness), ref maxOverlayBorderThickness, System.Math.Min(OverlayHeight, OverlayWidth) / 2);
        }

        /// <summary>
        /// Gets and sets the border color of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.BorderColor)]
        public string OverlayBorderColor { get => overlayBorderColor; set => Set(nameof(OverlayBorderColor), ref overlayBorderColor, value); }

        /// <summary>
        /// Gets and sets the border thickness of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.BorderThickness)]
        public int OverlayBorderThickness { get => overlayBorderThickness; set => Set(nameof(OverlayBorderThickness), ref overlayBorderThickness, value); }

        /// <summary>
        /// Gets and sets the height of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Height)]
        public int OverlayHeight { get => overlayHeight; set { if (Set(nameof(OverlayHeight), ref overlayHeight, value)) MaxBorderThickness = value; } }

        /// <summary>
        /// Gets and sets the width of the overlay.
        /// </summary>
        [Savable]
        [OverlayPropertyType(OverlayPropertyTypes.Width)]
        public int OverlayWidth { get => overlayWidth; set { if (Set(nameof(OverlayWidth), ref overlayWidth, value)) MaxBorderThickness = value; } }

        public PositionVM Position { get; }

        /// <summary>
        /// Position of ShapeKey among the dictionary keys, or -1 if it is absent.
        /// </summary>
        public int ShapeIndex { get => ShapeTypes.Keys.ToList().IndexOf(ShapeKey); }

        /// <summary>
        /// Gets and sets the shape for the overlay.
        /// </summary>
        [Savable]
        public string ShapeKey
        {
            get => shapeKey;
            set
            {
                Set(nameof(ShapeKey), ref shapeKey, value);
                // The key is stored before the lookup. A key missing from ShapeTypes stays stored
                // while the lookup throws KeyNotFoundException, and ShapeType keeps its old value.
                ShapeType = ShapeTypes[shapeKey];
            }
        }

        [OverlayPropertyType(OverlayPropertyTypes.Shape)]
        public string ShapeType { get => shapeType; set => Set(nameof(ShapeType), ref shapeType, value); }

        public TransparencyVM Transparency { get; }

        #endregion

        /// <summary>
        /// Leaves out Color and the derived ShapeType.
        /// </summary>
        public override object GetPropertyObject() => new { ShapeKey, OverlayBorderColor, OverlayBorderThickness, OverlayHeight, OverlayWidth };

        public override void Reset()
        {
            // Setting the key also sets ShapeType back to "rect".
            ShapeKey = "Rectangle";
            OverlayBorderThickness = 0;
            OverlayBorderColor = "White";
            Color = "Black";
            // Each size assignment recomputes MaxBorderThickness when it changes the value, ending
            // at 50 for 100 by 100.
            OverlayWidth = 100;
            OverlayHeight = 100;
            Position.Reset();
            Transparency.Reset();

            // Runs last so the refresh sees every reset value.
            base.Reset();
        }

        /// <summary>
        /// Size, outline and outline color come from the backing fields, and both round-corner
        /// values are fixed at 0.0.
        /// </summary>
        public override string ToString() => $"<graphics type='{ShapeType}' width ='{overlayWidth}' height='{overlayHeight}' outline='{overlayBorderThickness}' outline-color='{overlayBorderColor}' color='{Color}' round-corner='0.0' border-round-corner='0.0'/>";
    }
}
