using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for NDIInput.xaml
    /// </summary>
    public partial class NDIInput : UserControl
    {
        public NDIInput()
        {
            // Loads the XAML-defined layout for this control.
            InitializeComponent();
        }
    }
}
