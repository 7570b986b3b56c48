using System.Windows;
using System.Windows.Controls;

namespace SymeBex.Overlay.Controls;

/// <summary>
/// Interaction logic for OrderControl.xaml
/// </summary>
public partial class OrderControl : UserControl
{
    /// <summary>
    /// Code-behind for the order control; its behaviour lives in XAML.
    /// </summary>
    public OrderControl()
    {
        InitializeComponent();
    }
}
