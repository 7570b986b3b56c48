/*
 * Code-behind for the activation page; it opens clicked hyperlinks with the system's default
 * handler.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for ActivationPage.xaml
/// </summary>
public partial class ActivationPage : UserControl
{
    public ActivationPage() => InitializeComponent();

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell launch the URL on .NET Core, and setting Handled stops
        // the page from navigating itself.
        _ = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
