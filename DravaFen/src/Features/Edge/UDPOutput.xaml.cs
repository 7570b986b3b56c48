using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for UDPOutput.xaml
    /// </summary>
    public partial class UDPOutput : UserControl
    {
        public UDPOutput()
        {
            // Loads the XAML-defined layout for this control.
            InitializeComponent();
        }
    }
}
