using System.Windows.Controls;

namespace SymeBex.DVROverlay.Views
{
    public partial class Output : UserControl
    {
        /// <summary>
        /// Builds the view from its markup, which wires the scroll viewer's mouse-wheel handler.
        /// </summary>
        public Output()
        {
            InitializeComponent();
        }
    }
}
