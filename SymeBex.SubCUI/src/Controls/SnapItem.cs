using System;
using System.Windows;
using System.Windows.Controls;

namespace SymeBex.SubCUI.Controls;

/// <summary>
/// A tile of a <see cref="DragHost"/>: its content sits in the host's grid at Row/Column and spans
/// RowSpan/ColumnSpan cells. The user moves it by dragging and resizes it by dragging its
/// bottom-right corner.
/// </summary>
public class SnapItem : ContentControl
{
    public static readonly DependencyProperty RowProperty = DependencyProperty.Register(nameof(Row), typeof(int), typeof(SnapItem), new PropertyMetadata(0, OnPositionChanged));
    public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register(nameof(Column), typeof(int), typeof(SnapItem), new PropertyMetadata(0, OnPositionChanged));
    public static readonly DependencyProperty RowSpanProperty = DependencyProperty.Register(nameof(RowSpan), typeof(int), typeof(SnapItem), new PropertyMetadata(1, OnPositionChanged));
    public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.Register(nameof(ColumnSpan), typeof(int), typeof(SnapItem), new PropertyMetadata(1, OnPositionChanged));
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(SnapItem), new PropertyMetadata(false));

    static SnapItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SnapItem), new FrameworkPropertyMetadata(typeof(SnapItem)));
    }

    /// <summary>
    /// Raised with the new position whenever Row, Column, RowSpan or ColumnSpan changes: Left/Top
    /// hold the column/row, Width/Height the column span/row span.
    /// </summary>
    public event EventHandler<Rect> PositionUpdated;

    /// <summary>
    /// Raised when the user has moved or resized the tile.
    /// </summary>
    public event EventHandler UserModified;

    public int Row
    {
        get => (int)GetValue(RowProperty);
        set => SetValue(RowProperty, value);
    }

    public int Column
    {
        get => (int)GetValue(ColumnProperty);
        set => SetValue(ColumnProperty, value);
    }

    public int RowSpan
    {
        get => (int)GetValue(RowSpanProperty);
        set => SetValue(RowSpanProperty, value);
    }

    public int ColumnSpan
    {
        get => (int)GetValue(ColumnSpanProperty);
        set => SetValue(ColumnSpanProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    internal void RaiseUserModified() => UserModified?.Invoke(this, EventArgs.Empty);

    private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var item = (SnapItem)d;
        item.PositionUpdated?.Invoke(item, new Rect(item.Column, item.Row, item.ColumnSpan, item.RowSpan));
    }
}
