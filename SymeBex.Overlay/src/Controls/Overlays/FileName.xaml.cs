using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for FileName.xaml
    /// </summary>
    public partial class FileName : UserControl
    {
        /// <summary>
        /// Code-behind for the FileName overlay control; only loads its XAML.
        /// </summary>
        public FileName()
        {
            InitializeComponent();
        }
    }
}
