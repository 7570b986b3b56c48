// Stand-in for the toast notifications package: Notifier keeps its configuration and each toast it is given;
// a toast is UI, and nothing here shows one.
using System;
using System.Collections.Generic;
using ToastNotifications.Core;

namespace ToastNotifications
{
    public class Notifier : IDisposable
    {
        private readonly NotifierConfiguration configuration = new NotifierConfiguration();
        private readonly List<Toast> toasts = new List<Toast>();

        public Notifier(Action<NotifierConfiguration> configureAction)
        {
            configureAction(configuration);
        }

        internal void Notify(string kind, string message, MessageOptions options)
        {
            lock(toasts)
            {
                toasts.Add(new Toast(kind, message, options));
            }
        }

        /// <summary>
        /// Drops the toasts kept so far.
        /// </summary>
        public void Dispose()
        {
            lock(toasts)
            {
                toasts.Clear();
            }
        }

        private record Toast(string Kind, string Message, MessageOptions Options);
    }
}
