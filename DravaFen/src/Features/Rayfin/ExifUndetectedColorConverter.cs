/*
 * Colours a status text: anything other than "undetected" is shown in lime, and "undetected" in a
 * red brush.
 */
namespace DravaFen.Features.Rayfin
{
    #region Usings

    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    #endregion

    public class ExifUndetectedColorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The comparison ignores case, and a null value counts as detected, so it gives lime.
            return value?.ToString().ToLower() != "undetected"
                       ? Brushes.Lime
                       : new System.Windows.Media.BrushConverter().ConvertFrom("#ED4337");
        }

        /// <summary>
        /// One-way only; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
