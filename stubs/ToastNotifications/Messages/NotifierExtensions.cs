// Stand-in for the toast notifications package: the kinds of toast a Notifier is given.
using ToastNotifications.Core;

namespace ToastNotifications.Messages
{
    public static class NotifierExtensions
    {
        public static void ShowError(this Notifier notifier, string message, MessageOptions displayOptions) =>
            notifier.Notify("Error", message, displayOptions);

        public static void ShowInformation(this Notifier notifier, string message, MessageOptions displayOptions) =>
            notifier.Notify("Information", message, displayOptions);

        public static void ShowWarning(this Notifier notifier, string message, MessageOptions displayOptions) =>
            notifier.Notify("Warning", message, displayOptions);
    }
}
