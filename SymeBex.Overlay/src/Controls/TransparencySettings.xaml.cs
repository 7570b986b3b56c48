using System.Windows;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls;

/// <summary>
/// Interaction logic for TransparencySettings.xaml
/// </summary>
public partial class TransparencySettings : UserControl
{
    /// <summary>
    /// Code-behind for the transparency settings control; only loads its XAML.
    /// </summary>
    public TransparencySettings()
    {
        InitializeComponent();
    }
}
