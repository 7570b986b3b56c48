/*
 * Maps a nullable boolean to one of three brushes held in dependency properties, so each brush can
 * be set in XAML and otherwise falls back to its registered default.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SoldeNia.WPF.Converters;


public class BoolToColor : DependencyObject, IValueConverter
{
    #region Public Properties
    public Brush FalseBrush
    {
        get => (Brush)GetValue(FalseBrushProperty);
        set => SetValue(FalseBrushProperty, value);
    }

    public Brush NullBrush
    {
        get => (Brush)GetValue(NullBrushProperty);
        set => SetValue(NullBrushProperty, value);
    }

    public Brush TrueBrush
    {
        get => (Brush)GetValue(TrueBrushProperty);
        set => SetValue(TrueBrushProperty, value);
    }
    #endregion

    #region Public Methods
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null input picks NullBrush before the cast below, which would otherwise fail on null.
        if (value == null)
            return NullBrush;

        // Any non-null value must be a boxed bool or the cast throws.
        return (bool)value ? TrueBrush : FalseBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
    #endregion

    /// <summary>
    /// Defaults are red for false, yellow for null and lime for true. Registering these on a
    /// DependencyObject is what lets the converter instance carry settable brush properties.
    /// </summary>
    public static readonly DependencyProperty FalseBrushProperty = DependencyProperty.Register("FalseBrush", typeof(Brush),
        typeof(BoolToColor), new PropertyMetadata(Brushes.Red));

    public static readonly DependencyProperty NullBrushProperty = DependencyProperty.Register("NullBrush", typeof(Brush),
        typeof(BoolToColor), new PropertyMetadata(Brushes.Yellow));

    public static readonly DependencyProperty TrueBrushProperty = DependencyProperty.Register("TrueBrush", typeof(Brush),
        typeof(BoolToColor), new PropertyMetadata(Brushes.Lime));
}
