/*
 * Declares two dependency properties for the control: IO, a string defaulting to "Input", and
 * ShowTitle, a bool defaulting to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Data;

/// <summary>
/// Interaction logic for ExistingDataInputs.xaml
/// </summary>
public partial class ExistingDataInputs : UserControl
{
    /// <summary>
    /// The default applies until the user supplies another string.
    /// </summary>
    public static readonly DependencyProperty IOProperty =
        DependencyProperty.Register(nameof(IO), typeof(string), typeof(ExistingDataInputs),
            new PropertyMetadata("Input"));

    public static readonly DependencyProperty ShowTitleProperty =
        DependencyProperty.Register(nameof(ShowTitle), typeof(bool), typeof(ExistingDataInputs),
            new PropertyMetadata(true));

    public ExistingDataInputs() {
        InitializeComponent();
    }

    public string IO {
        get => (string) GetValue(IOProperty);
        set => SetValue(IOProperty, value);
    }

    public bool ShowTitle {
        get => (bool) GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }
}
