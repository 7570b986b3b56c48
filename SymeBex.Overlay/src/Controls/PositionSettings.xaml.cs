using System.Windows;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls;

/// <summary>
/// Interaction logic for PositionSettings.xaml
/// </summary>
public partial class PositionSettings : UserControl
{
    /// <summary>
    /// Code-behind for the position settings control; layout lives in XAML.
    /// </summary>
    public PositionSettings()
    {
        InitializeComponent();
    }
}
