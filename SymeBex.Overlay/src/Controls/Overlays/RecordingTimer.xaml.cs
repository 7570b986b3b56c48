using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for RecordingTimer.xaml
    /// </summary>
    public partial class RecordingTimer : UserControl
    {
        /// <summary>
        /// Code-behind for the recording timer control; it only loads its XAML.
        /// </summary>
        public RecordingTimer()
        {
            InitializeComponent();
        }
    }
}
