// Stand-in for the toast notifications package: the settings a Notifier is configured with.
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications.Core
{
    public class NotifierConfiguration
    {
        public WindowPositionProvider PositionProvider { get; set; }

        public TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }

        public Dispatcher Dispatcher { get; set; }

        public DisplayOptions DisplayOptions { get; } = new DisplayOptions();
    }

    public class DisplayOptions
    {
        public bool TopMost { get; set; }

        public double Width { get; set; }
    }
}
