// Stand-in for the material design themes package: DialogHost holds the content of the dialog that is open on it
// and raises DialogOpened; it draws nothing over its own content.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public class DialogHost : ContentControl
    {
        private static readonly List<WeakReference<DialogHost>> hosts = new List<WeakReference<DialogHost>>();

        public DialogHost()
        {
            lock(hosts)
            {
                hosts.Add(new WeakReference<DialogHost>(this));
            }
        }

        /// <summary>
        /// The name by which Show finds this host.
        /// </summary>
        public object Identifier { get; set; }

        public object DialogContent { get; private set; }

        public bool IsOpen { get; private set; }

        public event DialogOpenedEventHandler DialogOpened;

        /// <summary>
        /// Opens the content on the host whose Identifier is dialogIdentifier. The task ends when the dialog closes,
        /// which nothing here does.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            DialogHost host;
            lock(hosts)
            {
                host = hosts.Select(h => h.TryGetTarget(out var target) ? target : null)
                    .FirstOrDefault(h => h != null && Equals(h.Identifier, dialogIdentifier));
            }
            if(host is null)
            {
                throw new InvalidOperationException($"No DialogHost has the Identifier {dialogIdentifier}.");
            }

            host.DialogContent = content;
            host.IsOpen = true;
            host.DialogOpened?.Invoke(host, new DialogOpenedEventArgs());
            return new TaskCompletionSource<object>().Task;
        }
    }
}
