/*
 * Polls a dictionary of capture sources every five seconds and keeps the Cameras collection in
 * step with it. A source that reports video gets a DetectedVideoVM with a running preview. A
 * source that reports none, or throws while asked, has its entry stopped and removed. Detection
 * runs off the UI thread, while every change to Cameras is marshalled through the injected
 * dispatcher.
 */
using SoldeNia.Core;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SymeBex.FenreRia.Services
{
    public class InputDetectionService : IInputDetector
    {

        public ObservableCollection<DetectedVideoVM> Cameras { get; } = new ObservableCollection<DetectedVideoVM>();

        public ObservableCollection<string> AudioDevices { get; } = new ObservableCollection<string>();

        private readonly IDispatcher dispatcher;
        private readonly ConcurrentDictionary<string, FenreRiaSource> devices = new ConcurrentDictionary<string, FenreRiaSource>();

        public InputDetectionService(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public async Task Start()
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so Start
            // should run on the UI thread.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private async Task RemoveCameraAsync(string deviceName)
        {
            // Cameras are matched to sources by VideoDevice equal to the dictionary key; nothing
            // happens if no camera has that name.
            DetectedVideoVM camera = Cameras.FirstOrDefault(c => c.VideoDevice == deviceName);
            if (camera != null)
            {
                // The preview is stopped before the entry leaves the collection.
                await camera.StopPreviewAsync();
                _ = Cameras.Remove(camera);
            }
        }

        private async Task SearchInputsAsync()
        {
            // ToList takes a snapshot, so the dictionary can change while the loop awaits.
            foreach (var item in devices.ToList())
            {
                bool hasVideo = false;
                var device = item.Value;
                try
                {
                    // ConfigureAwait(false) lets the rest of the loop continue on a pool thread,
                    // which is why each change to Cameras goes through dispatcher.Invoke.
                    hasVideo = await device.HasVideoAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch
                {
                    // skip these since there's no video present
                }
                if (hasVideo)
                {
                    await dispatcher.Invoke(() => UpdateCameraAsync(item.Value, item.Key));
                }
                else
                {
                    await dispatcher.Invoke(() => RemoveCameraAsync(item.Key));
                }
            }
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            await SearchInputsAsync().ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task UpdateCameraAsync(FenreRiaSource device, string deviceName)
        {
            string format = device.GetFormat().ToFriendlyFormat();
            string input = device.GetInput();

            // Like removal, this add is marshalled through the dispatcher by the caller, so it
            // runs on the UI thread.
            if (!Cameras.Any(c => c.VideoDevice == deviceName))
            {
                // Each new camera gets its own preview object with the wpf_preview property set to
                // true.
                SoldeNiaPreview sc = new SoldeNiaPreview();
                sc.PropsSet("wpf_preview", "true");
                DetectedVideoVM newCamera = new DetectedVideoVM(deviceName, input, format, device, dispatcher, sc);
                Cameras.Add(newCamera);
                await newCamera.StartPreviewAsync();

            }

            // First cannot miss here, because the camera either already existed or was added above
            // on the same thread.
            DetectedVideoVM camera = Cameras.First(c => c.VideoDevice == deviceName);
            // Only a changed format is written back to the view model.
            if (camera.Format != format)
            {
                camera.Format = format;
            }


        }
    }
}
