using System;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls.Overlays
{
    /// <summary>
    /// Interaction logic for DateTime.xaml
    /// </summary>
    public partial class DateTime : UserControl
    {
        /// <summary>
        /// The name matches System.DateTime, so the system type needs qualifying here.
        /// </summary>
        public DateTime()
        {
            InitializeComponent();
        }
    }
}
