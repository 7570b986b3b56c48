using System.Windows.Controls;

namespace DravaFen.Features.Data;

/// <summary>
/// Interaction logic for DataOutputWizard.xaml
/// </summary>
public partial class DataOutputWizard : UserControl
{
    /// <summary>
    /// Code-behind only; the wizard has no logic of its own.
    /// </summary>
    public DataOutputWizard() {
        InitializeComponent();
    }
}
