using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SoldeNia.WPF.Converters;

/// <summary>
/// A multi-value converter that XAML can use inline as a markup extension.
/// </summary>
public abstract class MarkupMultiValueConverter : MarkupExtension, IMultiValueConverter
{
    public abstract object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);

    public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
