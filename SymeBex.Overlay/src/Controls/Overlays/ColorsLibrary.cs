/*
 * Supplies color names for pickers. Colors builds a fresh ten-name list on each read. BGColors
 * takes one of those copies and appends "Transparent", giving eleven entries without changing what
 * later reads of Colors return.
 */
using SymeBex.Overlay.ViewModels.Overlays;
using System.Collections.Generic;

namespace SymeBex.Overlay.Controls.Overlays
{
    public static class ColorsLibrary
    {
        public static List<string> Colors
        {
            get => new List<string>()
            {
                "Black",
                "White",
                "Red",
                "Orange",
                "Yellow",
                "Lime",
                "Green",
                "Cyan",
                "Blue",
                "Purple",
            };
        }
        
        public static List<string> BGColors
        {
            get
            {
                var colors = Colors;
                colors.Add("Transparent");

                return colors;
            }
        }


    }
}
