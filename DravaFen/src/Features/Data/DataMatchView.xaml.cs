/*
 * Declares four bool dependency properties, each defaulting to true, that the control's users can
 * set or bind. The CLR properties only forward to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Data;

/// <summary>
/// Interaction logic for DataMatchView.xaml
/// </summary>
public partial class DataMatchView : UserControl
{
    /// <summary>
    /// A default of true in PropertyMetadata means a section shows unless a user explicitly sets it
    /// to false.
    /// </summary>
    public static readonly DependencyProperty ShowDataPreviewProperty =
        DependencyProperty.Register(nameof(ShowDataPreview), typeof(bool), typeof(DataMatchView),
            new PropertyMetadata(true));

    public static readonly DependencyProperty ShowFormatProperty =
        DependencyProperty.Register(nameof(ShowFormat), typeof(bool), typeof(DataMatchView),
            new PropertyMetadata(true));

    public static readonly DependencyProperty ShowLastMatchProperty =
        DependencyProperty.Register(nameof(ShowLastMatch), typeof(bool), typeof(DataMatchView),
            new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMatchingOptionsProperty =
        DependencyProperty.Register(nameof(ShowMatchingOptions), typeof(bool), typeof(DataMatchView),
            new PropertyMetadata(true));

    public DataMatchView() {
        InitializeComponent();
    }

    public bool ShowDataPreview {
        // The wrappers must stay plain GetValue and SetValue calls, because WPF bindings and
        // styles write through the dependency property and skip these accessors.
        get => (bool) GetValue(ShowDataPreviewProperty);
        set => SetValue(ShowDataPreviewProperty, value);
    }

    public bool ShowFormat {
        get => (bool) GetValue(ShowFormatProperty);
        set => SetValue(ShowFormatProperty, value);
    }

    public bool ShowLastMatch {
        get => (bool) GetValue(ShowLastMatchProperty);
        set => SetValue(ShowLastMatchProperty, value);
    }

    public bool ShowMatchingOptions {
        get => (bool) GetValue(ShowMatchingOptionsProperty);
        set => SetValue(ShowMatchingOptionsProperty, value);
    }
}
