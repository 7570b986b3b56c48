/*
 * Code-behind for a WPF user control; its constructor only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for RayfinRecordingSettings.xaml
    /// </summary>
    public partial class RayfinRecordingSettings : UserControl
    {
        public RayfinRecordingSettings()
        {
            InitializeComponent();
        }
    }
}
