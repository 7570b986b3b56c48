/*
 * Picks a button caption from a bound playing flag, and converting back throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.FenreRia.Converters
{
    public class IsPlayingToRestart : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The nullable cast sends both null and false to "Play". A non-boolean value throws an
            // InvalidCastException here.
            if (((bool?)value) != true)
            {
                return "Play";
            }
            else
            {
                return "Restart";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
