/*
 * Describes a notifiable dialog service whose Show and ShowDialog overloads take a message, a
 * title defaulting to "SoldeNia", and either WPF or SoldeNiaMessageBoxButtons buttons, returning a
 * MessageBoxResult; the generic form adds an Information value of type T.
 */
using SymeBex.Helpers;
using SymeBex.Messaging.Interfaces;

using System.Windows;

namespace SoldeNia.Core.Desktop.Messaging.Interfaces
{
    public interface IDialogService : INotifiable
    {
        MessageBoxResult Show(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);

        MessageBoxResult Show(string message, string title, SoldeNiaMessageBoxButtons buttons);

        MessageBoxResult ShowDialog(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK);

        MessageBoxResult ShowDialog(string message, string title, SoldeNiaMessageBoxButtons buttons);
    }

    public interface IDialogService<T> : IDialogService, INotifiable
    {
        T Information { get; }
    }
}
