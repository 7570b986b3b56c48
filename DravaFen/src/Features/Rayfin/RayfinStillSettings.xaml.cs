/*
 * Code-behind for a XAML settings control; the constructor only loads the markup through
 * InitializeComponent.
 */
using SymeBex.FenreRia.Services;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Interaction logic for RayfinStillSettings.xaml
    /// </summary>
    public partial class RayfinStillSettings : UserControl
    {
        public RayfinStillSettings()
        {
            InitializeComponent();
        }
    }
}
