/*
 * Builds the list of output names that the blackbox can use. It takes each renderer device
 * reported by one shared MLiveClass, adds " Output" to the name, and optionally adds each screen
 * name converted by DisplayToMonitor. It then keeps only names that contain "decklink" or
 * "monitor". The lists come from iterators, so the devices and screens are read again every time a
 * caller enumerates the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MPLATFORMLib;
using SymeBex.Helpers;

namespace SymeBex.DVR.Helpers
{
    public static class OutputHelper
    {
        private static readonly MLiveClass Renderer = new MLiveClass();

        /// <summary>
        /// The match ignores case. For example, a renderer named "DeckLink Mini" becomes "DeckLink
        /// Mini Output" and is kept, while a name containing neither word is dropped.
        /// </summary>
        public static IEnumerable<string> GetValidOutputs(bool includeMonitors = true) => GetDeviceNames(includeMonitors)
            .Where(d => d.IndexOf("decklink", StringComparison.OrdinalIgnoreCase) >= 0 || d.IndexOf("monitor", StringComparison.OrdinalIgnoreCase) >= 0);

        private static IEnumerable<string> GetDeviceNames(bool includeMonitors)
        {
            Renderer.DeviceGetCount(0, "renderer", out var count);
            for (var i = 0; i < count; i++)
            {
                Renderer.DeviceGetByIndex(0, "renderer", i, out var name, out _);
                name += " Output";
                yield return name;
            }

            // When monitors are excluded, the loop stops after the renderer devices and
            // Screen.AllScreens is never read.
            if (!includeMonitors) yield break;
            foreach (var monitor in GetMonitors()) yield return monitor;
        }

        private static IEnumerable<string> GetMonitors()
        {
            foreach (var screen in Screen.AllScreens)
                yield return screen.DeviceName.DisplayToMonitor();
        }
    }
}
