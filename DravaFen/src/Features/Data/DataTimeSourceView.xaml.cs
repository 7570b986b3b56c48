using System.Windows.Controls;

namespace DravaFen.Features.Data;

/// <summary>
/// Interaction logic for DataTimeSourceView.xaml
/// </summary>
public partial class DataTimeSourceView : UserControl
{
    /// <summary>
    /// Code-behind only; the view binds to DataTimeSourceVM.
    /// </summary>
    public DataTimeSourceView() {
        InitializeComponent();
    }
}
