using System.Windows.Controls;
using System.Windows;

namespace SymeBex.Overlay.Controls;

/// <summary>
/// Interaction logic for FontSettings.xaml
/// </summary>
public partial class FontSettings : UserControl
{
    /// <summary>
    /// Code-behind for the font settings control; its layout is in XAML.
    /// </summary>
    public FontSettings()
    {
        InitializeComponent();
    }
}
