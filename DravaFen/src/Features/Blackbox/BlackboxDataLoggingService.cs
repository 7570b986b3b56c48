/*
 * Writes each notification from the data relay as a timestamped CSV line next to the current
 * blackbox recording, but only while the blackbox is running. It subscribes in the constructor, so
 * logging goes on for as long as the notifier holds the handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using SoldeNia.Core.Interfaces;
using SymeBex.DVR.ViewModels;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using System.IO;

namespace DravaFen.Features.Blackbox;

[System.Reflection.Obfuscation(Exclude = true)]
public class BlackboxDataLoggingService : ObservableObject
{
    private readonly BlackboxService blackboxService;
    private readonly ILogger logger;
    private readonly ITimeSourceService timeSourceService;

    [PreferredConstructor]
    public BlackboxDataLoggingService(BlackboxService blackboxService, INotifier dataRelayService, ILogger logger, ITimeSourceService timeSourceService)
    {
        dataRelayService.Notify += ReceiveNotification;

        this.blackboxService = blackboxService;
        this.logger = logger;
        this.timeSourceService = timeSourceService;
    }

    private void ReceiveNotification(object sender, SymeBex.Messaging.Models.NotifyEventArgs e)
    {
        // Notifications that arrive while the blackbox is stopped are dropped, not buffered.
        if (!blackboxService.IsStarted)
        {
            return;
        }

        // The log shares the recording's name with a .csv extension, so "C:\rec\box.mp4" logs to
        // "C:\rec\box.csv"; each line is the timestamp, a comma, then the message unchanged.
        var path = Path.ChangeExtension(blackboxService.Path.FullName, ".csv");

        logger.LogAsync($"{timeSourceService.Now():yyyy-MM-dd HHmmss.fff},{e.Message}", new FileInfo(path));
    }
}
