using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SymeBex.DVR.Converters;

public partial class RecordIsInitColorConverter : IMultiValueConverter
{
    /// <summary>
    /// The colour of a record control from two flags, recording first and the input's init second:
    /// red while recording, lime when the input is up and ready to record, gray otherwise. A value
    /// that is not a bool (an unset binding) counts as false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var isRecording = values.Length > 0 && values[0] is true;
        var isInit = values.Length > 1 && values[1] is true;

        if (isRecording)
            return Brushes.Red;

        return isInit ? Brushes.Lime : Brushes.Gray;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
