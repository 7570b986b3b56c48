/*
 * Code-behind for a WPF user control; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
	public partial class RayfinSettings : UserControl
	{
		public RayfinSettings()
		{
			InitializeComponent();
		}
	}
}
