using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for PiPSplit.xaml
    /// </summary>
    public partial class PiPSplit : UserControl
    {
        /// <summary>
        /// Code-behind for the PiPSplit settings control; only loads its XAML.
        /// </summary>
        public PiPSplit()
        {
            InitializeComponent();
        }
    }
}
