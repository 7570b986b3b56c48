using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// This converter just provides super generic math to compare two values. Having this converter could save a user the need to create lots of logical converters for simple features. 
    /// </summary>
    public class SimpleMathConverter : IValueConverter
    {
        /// <summary>
        /// Convert method.
        /// </summary>
        /// <param name="value">The values to do the math operation on.</param>
        /// <param name="targetType">The target of the binding.</param>
        /// <param name="parameter">Additional paramater.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The math converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only boxed int values are accepted; a double or string source falls through to the
            // exception. The parameter's first character picks the operator and the rest is parsed
            // as the operand, e.g. "*3" on 4 gives 12.
            if (value is int && parameter is string)
            {
                int toConvert = (int)value;
                string opAndValue = (string)parameter;

                // An empty parameter throws here from Substring; an unknown operator reaches the
                // ArgumentException below.
                switch (opAndValue.Substring(0, 1)) // Operation
                {
                    case "+":
                        // The compound assignment returns the new value, so this is just toConvert
                        // plus the operand; the int result can silently overflow.
                        return toConvert += int.Parse(opAndValue.Substring(1)); // Take the value away from the operator
                    case "-":
                        return toConvert -= int.Parse(opAndValue.Substring(1));
                    case "*":
                        return toConvert *= int.Parse(opAndValue.Substring(1));
                    case "/":
                        // Integer division truncates toward zero, e.g. 7 with "/2" gives 3; "/0"
                        // throws DivideByZeroException.
                        return toConvert /= int.Parse(opAndValue.Substring(1));
                }
            }

            throw new ArgumentException("The argument must be a number and parameter must be a string representing an operation and number (ex: -6, *3)");


        }

        /// <summary>
        /// Convert back method.
        /// </summary>
        /// <param name="value">The value to convert back.</param>
        /// <param name="targetType">The target type to convert back to.</param>
        /// <param name="parameter">Additional paramater.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Nothing.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
