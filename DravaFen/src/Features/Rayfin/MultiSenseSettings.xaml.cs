/*
 * Code-behind for a WPF user control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin;

public partial class MultiSenseSettings : UserControl
{
    public MultiSenseSettings()
    {
        InitializeComponent();
    }
}
