/*
 * Settings panel container whose code exposes a bindable Header string, empty by default, and
 * otherwise only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for SettingsPanel.xaml
/// </summary>
public partial class SettingsPanel : UserControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(SettingsPanel), new PropertyMetadata(string.Empty));

    public SettingsPanel()
    {
        InitializeComponent();
    }
    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
