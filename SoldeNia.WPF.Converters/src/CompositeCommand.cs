/*
 * Bundles several commands into one. Execute runs every command in list order. CanExecute ANDs the
 * children's answers, over all of them when index is -1 or only the first index commands
 * otherwise. Any child's CanExecuteChanged is re-raised as this command's own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SoldeNia.WPF.Converters;

public class CompositeCommand : ICommand
{
    #region Constructors

    public CompositeCommand(IList<ICommand> commands, int index)
    {
        if (commands == null)
            throw new ArgumentNullException(nameof(commands));

        // The list is copied, so later changes to the caller's list do not reach this command.
        Commands = new List<ICommand>(commands);
        foreach (var command in Commands)
            command.CanExecuteChanged += CommandsOnCanExecuteChanged;

        this.index = index;
    }
    #endregion

    #region Fields

    private readonly IList<ICommand> Commands;
    private readonly int index;
    #endregion

    #region Interface Members
    #region ICommand Members

    public event EventHandler CanExecuteChanged;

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
            // Index 2 checks Commands[0] and Commands[1]. Index 0, or a negative other than -1,
            // checks none and returns true. Execute ignores index.
            for (var i = 0; i < index; i++)
                canExecute &= Commands[i].CanExecute(parameter);
        }

        return canExecute;
    }

    public void Execute(object parameter)
    {
        foreach (var command in Commands)
            command.Execute(parameter);
    }
    #endregion
    #endregion

    #region Methods
    private void CommandsOnCanExecuteChanged(object sender, EventArgs eventArgs)
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
    #endregion
}
