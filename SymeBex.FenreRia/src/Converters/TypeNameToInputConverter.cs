/*
 * A one-way binding converter that returns the IPreviewInput stored in a dictionary under the type
 * name passed as the converter parameter.
 */
namespace SymeBex.FenreRia.Converters;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using SymeBex.FenreRia.Interfaces;

public class TypeNameToInputConverter : IValueConverter
{
	public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if(value is not Dictionary<string, IPreviewInput> dict || parameter is not string typeName) return null;

		// A missing key throws KeyNotFoundException, while a value or parameter of the wrong type
		// yields null.
		return dict[typeName];
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
