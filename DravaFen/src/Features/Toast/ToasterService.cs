/*
 * Shows error, information and warning toasts through a ToastNotifications Notifier. Every message
 * uses the same shared MessageOptions, and each call is run through the injected dispatcher's
 * Invoke rather than on the caller's thread.
 */
using SymeBex.Interfaces;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;

namespace DravaFen.Features.Toast;

public class ToasterService
{
    private readonly IDispatcher dispatcher;
    private readonly ToastNotifications.Core.MessageOptions displayOptions;
    private readonly ToastNotifications.Notifier notifier;

    public ToasterService(Notifier notifier, MessageOptions displayOptions, IDispatcher dispatcher)
    {
        this.notifier = notifier;
        this.displayOptions = displayOptions;
        this.dispatcher = dispatcher;
    }

    public void ShowError(string message)
    {
        dispatcher.Invoke(() => notifier.ShowError(message, displayOptions));
    }
    public void ShowInformation(string message)
    {
        dispatcher.Invoke(() => notifier.ShowInformation(message, displayOptions));
    }
    public void ShowWarning(string message)
    {
        dispatcher.Invoke(() => notifier.ShowWarning(message, displayOptions));
    }
}
