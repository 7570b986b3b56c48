using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for Data.xaml
    /// </summary>
    public partial class Data : UserControl
    {
        /// <summary>
        /// Code-behind for the Data overlay control; layout is defined in its XAML.
        /// </summary>
        public Data()
        {
            InitializeComponent();
        }
    }
}
