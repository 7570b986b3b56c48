/*
 * Project settings form with a bindable Title that defaults to New Project. When a text box loses
 * focus, the form remembers that box and its caret position, and the insert button reads them
 * later.
 */
using SymeBex.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Controls;

public partial class ProjectSettings : UserControl
{
    private int lastCaretIndex;
    private TextBox lastFocus;
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(ProjectSettings), new PropertyMetadata("New Project"));

    public ProjectSettings()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    private void InsertButton_Click(object sender, RoutedEventArgs e)
    {
        if (lastFocus == null)
            return;
        // The text may have changed since focus left, so the stored caret is bounded by 0 and the
        // current text length.
        int newPos = Numbers.Clamp(lastCaretIndex, 0, lastFocus.Text.Length);
    }

    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var information = sender as TextBox;
        lastFocus = information;
        lastCaretIndex = information.CaretIndex;
    }
}
