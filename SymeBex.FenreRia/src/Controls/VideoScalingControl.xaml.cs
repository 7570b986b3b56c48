using System.Windows.Controls;

namespace SymeBex.FenreRia.Controls
{
    /// <summary>
    /// Interaction logic for VideoScalingControl.xaml
    /// </summary>
    public partial class VideoScalingControl : UserControl
    {
        /// <summary>
        /// There is no code-behind logic here; all behaviour is declared in the XAML.
        /// </summary>
        public VideoScalingControl()
        {
            InitializeComponent();
        }
    }
}
