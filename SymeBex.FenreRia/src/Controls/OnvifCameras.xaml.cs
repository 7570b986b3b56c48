namespace SymeBex.FenreRia.Controls;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for OnvifCameras.xaml
/// </summary>
public partial class OnvifCameras : UserControl
{
	/// <summary>
	/// A view with no code-behind logic; everything comes from its XAML and bindings.
	/// </summary>
	public OnvifCameras() => InitializeComponent();
}
