/*
 * Code-behind for the overlay page; it exposes a bindable PreviewVM dependency property that
 * defaults to null.
 */
using System.Windows;
using System.Windows.Controls;
using SymeBex.FenreRia.ViewModels;

namespace DravaFen.Pages;

/// <summary>
/// Interaction logic for OverlayPage.xaml
/// </summary>
public partial class OverlayPage : UserControl
{
    public OverlayPage() => InitializeComponent();

    public PreviewVM PreviewVM
    {
        get => (PreviewVM)GetValue(PreviewVMProperty);
        set => SetValue(PreviewVMProperty, value);
    }

    /// <summary>
    /// Registered under the name PreviewVM so XAML bindings and the CLR wrapper above read and
    /// write one stored value.
    /// </summary>
    public static readonly DependencyProperty PreviewVMProperty =
        DependencyProperty.Register("PreviewVM", typeof(PreviewVM), typeof(OverlayPage), new PropertyMetadata(null));
}
