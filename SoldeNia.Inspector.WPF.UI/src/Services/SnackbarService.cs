/*
 * Owns a single snackbar message queue that shows each message for three seconds and keeps
 * repeated texts. AddMessage drops any pending messages so that the newest one shows next.
 */
using MaterialDesignThemes.Wpf;
using System;

namespace SoldeNia.Inspector.WPF.UI.Services
{
    public class SnackbarService
    {
        public SnackbarService()
        {
            MessageQueue = new SnackbarMessageQueue(TimeSpan.FromSeconds(3)) { DiscardDuplicates = false };
        }

        public SnackbarMessageQueue MessageQueue { get; set; }

        public void AddMessage(string m)
        {
            MessageQueue.Clear();
            MessageQueue.Enqueue(m);
        }
    }
}
