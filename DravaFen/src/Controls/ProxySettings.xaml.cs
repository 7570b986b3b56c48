using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for ProxySettings.xaml
/// </summary>
public partial class ProxySettings : UserControl
{
    /// <summary>
    /// Proxy settings view with no code-behind logic.
    /// </summary>
    public ProxySettings()
    {
        InitializeComponent();
    }
}
