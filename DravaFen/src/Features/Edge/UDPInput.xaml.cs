using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for UDPInput.xaml
    /// </summary>
    public partial class UDPInput : UserControl
    {
        public UDPInput()
        {
            // Loads the XAML-defined layout for this control.
            InitializeComponent();
        }
    }
}
