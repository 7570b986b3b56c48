// Stand-in for the toast notifications package: how one toast is to look.
namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        public double FontSize { get; set; }
    }
}
