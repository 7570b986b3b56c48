using System.Windows.Controls;

namespace SymeBex.Overlay.Views
{
    /// <summary>
    /// Interaction logic for Overlay.xaml
    /// </summary>
    public partial class Overlay : UserControl
    {
        /// <summary>
        /// The view holds only the OverlayTypes combo box.
        /// </summary>
        public Overlay()
        {
            InitializeComponent();
        }
    }
}
