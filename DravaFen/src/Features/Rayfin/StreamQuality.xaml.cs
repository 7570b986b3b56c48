using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin {
	/// <summary>
	/// Interaction logic for StreamQuality.xaml
	/// </summary>
	public partial class StreamQuality : UserControl {
		/// <summary>
		/// Loads the XAML layout with the bitrate slider and the quality and RTSP buttons.
		/// </summary>
		public StreamQuality() {
			InitializeComponent();
		}
	}
}
