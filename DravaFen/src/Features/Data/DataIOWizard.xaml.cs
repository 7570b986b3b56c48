using System.Windows.Controls;

namespace DravaFen.Features.Data
{
    /// <summary>
    /// Interaction logic for DataIOWizard.xaml
    /// </summary>
    public partial class DataIOWizard : UserControl
    {
        public DataIOWizard()
        {
            // Loads the XAML-defined layout for this control.
            InitializeComponent();
        }
    }
}
