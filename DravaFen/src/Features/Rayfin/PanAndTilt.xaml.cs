/*
 * WPF user control for pan and tilt. It exposes two bindable switches that its XAML can use to
 * show only the buttons or to show a keyboard, and both default to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Rayfin;

public partial class PanAndTilt : UserControl
{
    /// <summary>
    /// Registered as a dependency property so markup can set or bind it. The CLR wrapper only reads
    /// and writes the stored value.
    /// </summary>
    public static readonly DependencyProperty ShowButtonsOnlyProperty =
        DependencyProperty.Register(nameof(ShowButtonsOnly), typeof(bool), typeof(PanAndTilt), new PropertyMetadata(false));

    public bool ShowButtonsOnly
    {
        get => (bool)GetValue(ShowButtonsOnlyProperty);
        set => SetValue(ShowButtonsOnlyProperty, value);
    }

    public static readonly DependencyProperty ShowKeyboardProperty =
        DependencyProperty.Register(nameof(ShowKeyboard), typeof(bool), typeof(PanAndTilt), new PropertyMetadata(false));

    public bool ShowKeyboard
    {
        get => (bool)GetValue(ShowKeyboardProperty);
        set => SetValue(ShowKeyboardProperty, value);
    }

    public PanAndTilt()
    {
        InitializeComponent();
    }
}
