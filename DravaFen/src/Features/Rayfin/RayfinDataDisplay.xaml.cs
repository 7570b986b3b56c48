/*
 * Code-behind for a WPF user control whose constructor only loads the control's XAML through
 * InitializeComponent.
 */
using System.Collections.Concurrent;
using System.Windows.Controls;
using SymeBex.Extensions;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for RayfinDataDisplay.xaml
    /// </summary>
    public partial class RayfinDataDisplay : UserControl
    {
        public RayfinDataDisplay()
        {
            InitializeComponent();
        }
    }
}
