using System.Windows.Controls;

namespace DravaFen.Features.Output
{
  /// <summary>
  /// Interaction logic for WebRTCOutputView.xaml
  /// </summary>
  public partial class WebRTCOutputView : UserControl
  {
    public WebRTCOutputView()
    {
      InitializeComponent();
    }
  }
}
