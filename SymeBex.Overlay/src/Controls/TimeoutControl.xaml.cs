using System.Windows;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls;

/// <summary>
/// Interaction logic for TimeoutControl.xaml
/// </summary>
public partial class TimeoutControl : UserControl
{
    /// <summary>
    /// Code-behind for the timeout control; its layout is defined in XAML.
    /// </summary>
    public TimeoutControl()
    {
        InitializeComponent();
    }
}
