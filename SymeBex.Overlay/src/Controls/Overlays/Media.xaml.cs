using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for Media.xaml
    /// </summary>
    public partial class Media : UserControl
    {
        /// <summary>
        /// Code-behind for the Media overlay control; layout is defined in XAML.
        /// </summary>
        public Media()
        {
            InitializeComponent();
        }
    }
}
