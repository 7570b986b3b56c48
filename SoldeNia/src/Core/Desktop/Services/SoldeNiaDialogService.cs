/*
 * Both Show overloads only forward to ShowDialog, and the ShowDialog taking the program's own
 * button enum maps it onto WPF buttons and forwards in turn, so every box ends in one method that
 * picks the thread it is shown on.
 */
using System.Windows;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.Helpers;
using SymeBex.Messaging.Models;

namespace SoldeNia.Core.Desktop.Services
{
    /// <summary>
    /// The program's message boxes, shown on the UI thread whichever thread asks; both Show and
    /// ShowDialog wait for the answer. Error and warning messages routed to it are shown too.
    /// </summary>
    public class SoldeNiaDialogService : IDialogService
    {
        public MessageBoxResult Show(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK)
            => ShowDialog(message, title, buttons);

        public MessageBoxResult Show(string message, string title, SoldeNiaMessageBoxButtons buttons)
            => ShowDialog(message, title, buttons);

        public MessageBoxResult ShowDialog(string message, string title = "SoldeNia", MessageBoxButton buttons = MessageBoxButton.OK)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no running application there is no dispatcher, so the box is shown on the
            // calling thread, as it is when that thread already owns the dispatcher.
            if (dispatcher == null || dispatcher.CheckAccess())
                return MessageBox.Show(message, title, buttons);

            // Invoke blocks the caller until the box is closed and hands back the button pressed.
            return dispatcher.Invoke(() => MessageBox.Show(message, title, buttons));
        }

        /// <summary>
        /// Any value other than YesNo falls back to a plain OK box.
        /// </summary>
        public MessageBoxResult ShowDialog(string message, string title, SoldeNiaMessageBoxButtons buttons)
            => ShowDialog(message, title, buttons switch
            {
                SoldeNiaMessageBoxButtons.YesNo => MessageBoxButton.YesNo,
                _ => MessageBoxButton.OK
            });

        public void ReceiveNotification(object sender, NotifyEventArgs e)
        {
            // Other message types show nothing; the type name becomes the title, e.g. "Error".
            if (e.MessageType == MessageTypes.Error || e.MessageType == MessageTypes.Warning)
                ShowDialog(e.Message, e.MessageType.ToString());
        }
    }
}
