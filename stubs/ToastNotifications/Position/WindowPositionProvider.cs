// Stand-in for the toast notifications package: where toasts sit, as a corner of a window and offsets from it.
using System.Windows;

namespace ToastNotifications.Position
{
    public enum Corner
    {
        BottomRight
    }

    public class WindowPositionProvider
    {
        private readonly Window parentWindow;
        private readonly Corner corner;
        private readonly double offsetX;
        private readonly double offsetY;

        public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            this.parentWindow = parentWindow;
            this.corner = corner;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }
    }
}
