/*
 * Code-behind for the Text XAML user control. It adds no logic beyond loading its markup through
 * InitializeComponent in the constructor.
 */
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Controls.Overlays.Interfaces;
using SymeBex.Overlay.Enums;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for Text.xaml
    /// </summary>
    public partial class Text : UserControl
    {
        public Text()
        {
            InitializeComponent();
        }
    }
}
