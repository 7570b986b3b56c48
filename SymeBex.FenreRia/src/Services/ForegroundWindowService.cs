/*
 * Lists the visible, captioned top-level windows of the desktop and brings a chosen one to the
 * front through user32 calls. GetWindows walks all windows with EnumWindows and keeps a
 * handle-to-title map of those that pass its filters. SetForegroundWindowAsync takes one of those
 * handles back and restores or activates that window. The async variants only log first and then
 * do the work directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Interfaces;

namespace SymeBex.FenreRia.Services
{
    public class ForegroundWindowService : IWindowGrabber
    {
        /// <summary>
        /// Standard Win32 values: the GWL_STYLE index and the WS_VISIBLE and WS_CAPTION style bits.
        /// </summary>
        private const int GwlStyle = -16;
        private const long WsVisible = 0x10000000L;
        private const long WsCaption = 0x00C00000L;

        private readonly ILogger logger;
        private delegate bool EnumWindowsProc(IntPtr hWnd, int lParam);

        [DllImport("USER32.DLL")]
        private static extern bool EnumWindows(EnumWindowsProc enumFunc,
            int lParam);

        [DllImport("USER32.DLL")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("USER32.DLL")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        public ForegroundWindowService(ILogger logger)
        {
            this.logger = logger;
        }

        public IDictionary<IntPtr, string> GetWindows()
        {
            logger.LogAsync("Getting shell window");
            var windows = new Dictionary<IntPtr, string>();

            try
            {
                IntPtr shellWindow = GetShellWindow();

                // The callback runs synchronously inside EnumWindows and returns true on every
                // path, so enumeration always continues; a rejected window just returns early.
                EnumWindows(new EnumWindowsProc((hWnd, lParam) =>
                {
                    if (hWnd == shellWindow) return true;
                    if (!IsWindowVisible(hWnd)) return true;

                    int length = 0;
                    try
                    {
                        length = GetWindowTextLength(hWnd);
                    }
                    catch (Win32Exception)
                    {
                        length = 0;
                    }

                    if (length == 0) return true;

                    if (!IsAppWindow(hWnd)) return true;

                    var builder = new StringBuilder(length);

                    try
                    {
                        // The buffer holds the reported length, and nMaxCount is one more because
                        // GetWindowText counts the terminating null within that limit.
                        GetWindowText(hWnd, builder, length + 1);
                    }
                    catch (Win32Exception)
                    {
                        return true;
                    }

                    // Any window whose title equals this application's main window title is left
                    // out, so the running app does not list itself.
                    if (builder.ToString() == Application.Current.MainWindow.Title)
                    {
                        return true;
                    }

                    // Indexer assignment, so a repeated handle overwrites its entry instead of
                    // throwing.
                    windows[hWnd] = builder.ToString();
                    return true;
                }), 0);
            }
            catch
            {
                // On any failure the windows collected so far are still returned.
                logger.LogAsync("Get windows failed");
            }
            

            return windows;
        }

        public async Task<IDictionary<IntPtr, string>> GetWindowsAsync()
        {
            await logger.LogAsync("Getting windows");
            return GetWindows();
        }

        public async Task SetForegroundWindowAsync(IntPtr hWnd)
        {
            await logger.LogAsync("Setting foreground window");
            // A minimized window is shown with SW_SHOWNORMAL (1), which restores it; a window that
            // is not minimized is only brought to the foreground.
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, 1);
            }
            else
            {
                SetForegroundWindow(hWnd);
            }
        }

        private static bool IsAppWindow(IntPtr hWnd)
        {
            // A 64-bit process reads the style with GetWindowLongPtr and a 32-bit one with
            // GetWindowLong, because user32 exports GetWindowLongPtr only in 64-bit builds.
            var style = IntPtr.Size == 8 ? GetWindowLongPtr(hWnd, GwlStyle) : GetWindowLong32(hWnd, GwlStyle);
            // Both bits must be set. Example: style 0x16CF0000 masked with 0x10C00000 gives
            // 0x10C00000, so it passes. Style 0x90000000 masked gives 0x10000000, so it fails for
            // lacking a caption.
            return (style.ToInt64() & (WsVisible | WsCaption)) == (WsVisible | WsCaption) && (style.ToInt64() & WsVisible) == WsVisible;
        }
    }
}
