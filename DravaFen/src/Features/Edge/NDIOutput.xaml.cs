using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Interaction logic for NDIOutput.xaml
    /// </summary>
    public partial class NDIOutput : UserControl
    {
        public NDIOutput()
        {
            // Loads the XAML-defined layout for this control.
            InitializeComponent();
        }
    }
}
