using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for MultiRecording.xaml
/// </summary>
public partial class MultiRecording : UserControl
{
    /// <summary>
    /// The recording view lives entirely in XAML.
    /// </summary>
    public MultiRecording()
    {
        InitializeComponent();
    }
}
