/*
 * Code-behind for the Shape XAML user control. Its constructor only loads the markup through
 * InitializeComponent.
 */
using SymeBex.Overlay.Attributes;
using SymeBex.Overlay.Enums;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for Shape.xaml
    /// </summary>
    public partial class Shape : UserControl
    {
        public Shape()
        {
            InitializeComponent();
        }
    }
}
