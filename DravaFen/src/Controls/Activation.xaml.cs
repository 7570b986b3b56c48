/*
 * Code-behind for an activation view whose one handler opens a clicked hyperlink's target outside
 * the app.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for Activation.xaml
/// </summary>
public partial class Activation : UserControl
{
    public Activation()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the operating system pick the handler for the URI, and marking the
        // event handled stops further routing.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
