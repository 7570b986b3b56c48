using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin {
	/// <summary>
	/// Interaction logic for StaticIPConfiguration.xaml
	/// </summary>
	public partial class StaticIPConfiguration : UserControl {
		/// <summary>
		/// Loads the layout defined in the XAML file; the layout holds only an empty Grid.
		/// </summary>
		public StaticIPConfiguration() {
			InitializeComponent();
		}
	}
}
