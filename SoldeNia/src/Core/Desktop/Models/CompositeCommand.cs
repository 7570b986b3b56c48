/*
 * Combines several commands into one. Executing it runs every wrapped command in list order, and
 * it can execute only when some or all of their CanExecute results are true. A CanExecuteChanged
 * from any wrapped command is raised again as this command's own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SoldeNia.Core.Desktop.Models;

public class CompositeCommand : ICommand
{
    private readonly IList<ICommand> Commands;
    private readonly int index;

    public CompositeCommand(IList<ICommand> commands, int index)
    {
        if (commands is null) throw new ArgumentNullException(nameof(commands));

        Commands = new List<ICommand>(commands);
        foreach (var command in Commands) command.CanExecuteChanged += CommandsOnCanExecuteChanged;
        this.index = index;
    }

    public bool CanExecute(object parameter)
    {
        var canExecute = true;
        if (index == -1)
        {
            foreach (var command in Commands)
                canExecute &= command.CanExecute(parameter);
        }
        else
        {
            // A non-negative index checks only the first index commands. For example, index 2
            // tests commands 0 and 1, and index 0 always yields true.
            for (var i = 0; i < index; i++) canExecute &= Commands[i].CanExecute(parameter);
        }

        return canExecute;
    }

    public void Execute(object parameter)
    {
        foreach (var command in Commands) command.Execute(parameter);
    }

    public event EventHandler CanExecuteChanged;

    private void CommandsOnCanExecuteChanged(object sender, EventArgs eventArgs)
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
