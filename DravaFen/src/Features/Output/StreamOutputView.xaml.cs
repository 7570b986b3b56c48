using System.Windows.Controls;

namespace DravaFen.Features.Output
{
  /// <summary>
  /// Interaction logic for StreamOutputView.xaml
  /// </summary>
  public partial class StreamOutputView : UserControl
  {
    public StreamOutputView()
    {
      InitializeComponent();
    }
  }
}
