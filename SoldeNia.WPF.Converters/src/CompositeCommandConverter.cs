/*
 * Builds a CompositeCommand from the ICommand values of a multi-binding, reading the CanExecute
 * index from the converter parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace SoldeNia.WPF.Converters;

public class CompositeCommandConverter : MarkupMultiValueConverter
{
    public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // read index from the converter parameter
        var index = -1;
        var strParameter = parameter == null ? null : parameter.ToString();
        if (strParameter == null) strParameter = string.Empty;
        // A missing or non-numeric parameter keeps -1, so every command is checked.
        if (Int32.TryParse(strParameter, out int value))
            index = value;

        // collect all input commands
        var commands = values == null ? null : values.OfType<ICommand>().ToList();

        // Non-command values are dropped. If none remain, DoNothing leaves the target unchanged.
        if (commands == null || !commands.Any()) return Binding.DoNothing;

        if (index > commands.Count) throw new Exception("Index cannot exceed number of commands given.");

        return new CompositeCommand(commands, index);
    }
}
