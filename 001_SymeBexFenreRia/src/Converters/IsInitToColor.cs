using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.FenreRia.Converters
{
    public partial class IsInitToColor : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The binding is one-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
