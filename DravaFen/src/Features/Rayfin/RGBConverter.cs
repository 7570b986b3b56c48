using System;
using System.Windows.Data;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DravaFen.Features.Rayfin {
	public class RGBConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// Maps a raw gain of 0 to 3 onto a 0 to 100 percent scale, rounding up; for example
			// 1.5 gives ceil(49.995) = 50. A value that is not a boxed float throws
			// InvalidCastException.
			return Math.Ceiling((float)value * 33.33);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (float.TryParse((string)value, out float f)) {
				// The user input value is a percent, so we need to convert it to a float.
				if (f >= 100f) {
					f = 100f;
				} else if (f <= 0f) {
					f = 0f;
				}
				// The percent is clamped to 0 to 100, then scaled back to 0 to 3; for example 50
				// gives 1.5. Text that does not parse is returned unchanged.
				value = Math.Round(f * 0.03, 2);
			}
			return value;
		}
	}
}
