/*
 * Code-behind for the AuxDevices control; it only loads the XAML layout.
 */
namespace DravaFen.Features.Rayfin
{
    using System.Windows.Controls;

    public partial class AuxDevices : UserControl
    {
        public AuxDevices()
        {
            this.InitializeComponent();
        }
    }
}
