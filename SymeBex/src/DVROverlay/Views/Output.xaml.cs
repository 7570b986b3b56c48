using System.Windows.Controls;
using System.Windows.Input;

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

        /// <summary>
        /// Scrolls the view by the wheel's turn and keeps the turn from the controls inside it, so
        /// the wheel scrolls the whole view wherever the pointer rests.
        /// </summary>
        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
