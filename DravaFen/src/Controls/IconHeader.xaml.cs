/*
 * Header control that shows a text beside an icon geometry and exposes both, plus a spacing value,
 * as dependency properties so XAML can bind them. The CLR properties only forward to GetValue and
 * SetValue.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravaFen.Controls;

/// <summary>
/// Interaction logic for IconHeader.xaml
/// </summary>
public partial class IconHeader : UserControl
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(IconHeader), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(IconHeader), new PropertyMetadata(null));
    /// <summary>
    /// This is a separate dependency property registered on IconHeader, distinct from the inherited
    /// framework Margin that the CLR property below hides. Its default is 0 left, 15 top, 0 right
    /// and 5 bottom.
    /// </summary>
    public static readonly DependencyProperty MarginProperty = DependencyProperty.Register(nameof(Margin), typeof(Thickness), typeof(IconHeader), new PropertyMetadata(new Thickness(0d, 15d, 0d, 5d)));

    public IconHeader()
    {
        InitializeComponent();
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public Geometry Icon
    {
        get => (Geometry)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Thickness Margin
    {
        get => (Thickness)GetValue(MarginProperty);
        set => SetValue(MarginProperty, value);
    }
}
