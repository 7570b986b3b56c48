using System.Windows.Controls;

namespace DravaFen.Features.Rayfin;

/// <summary>
/// Interaction logic for IMU.xaml
/// </summary>
public partial class IMU : UserControl
{
	/// <summary>
	/// Builds the control from its XAML; the view model is supplied through DataContext, not
	/// created here.
	/// </summary>
	public IMU()
	{
		InitializeComponent();
	}
}
