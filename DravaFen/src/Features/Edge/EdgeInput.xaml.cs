/*
 * WPF control exposing a Sources collection and keeping the DataContext view model's
 * SelectedSource set to the collection's first item.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DravaFen.Features.Edge;

public partial class EdgeInput : UserControl
{
    public EdgeInput()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty SourcesProperty =
        DependencyProperty.Register(nameof(Sources), typeof(ObservableCollection<EdgeSource>), typeof(EdgeInput),
            new PropertyMetadata(new ObservableCollection<EdgeSource>(), Sources_Changed));

    public ObservableCollection<EdgeSource> Sources
    {
        get => (ObservableCollection<EdgeSource>)GetValue(SourcesProperty);
        set => SetValue(SourcesProperty, value);
    }

    /// <summary>
    /// Runs only when the Sources property itself is replaced, not when items change, so it also
    /// hooks CollectionChanged. An empty collection sets SelectedSource to null. Nothing is wired
    /// up if DataContext is not an EdgeWebRTCInputVM at that moment.
    /// </summary>
    private static void Sources_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not EdgeInput input)
            return;
        var viewModel = input.DataContext;
        if (viewModel is not EdgeWebRTCInputVM edgeVM)
            return;
        edgeVM.SelectedSource = input.Sources.FirstOrDefault();
        input.Sources.CollectionChanged += (s, a) =>
        {
            edgeVM.SelectedSource = input.Sources.FirstOrDefault();
        };
    }
}
