/*
 * WPF binding converter that returns true while the state is Recording or Transcoding and false
 * for every other state. Converting back throws NotImplementedException.
 */
using SymeBex.Enums;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.Core.Desktop.Converters
{
    public class RecordingStateToBool : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (RecordingStates)value == RecordingStates.Recording || (RecordingStates)value == RecordingStates.Transcoding;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
