/*
 * Represents one detected video device with its line input and format on a FenreRiaSource, plus a
 * preview of that source. CameraInput joins the device name with a friendly form of the format and
 * is re-raised whenever either changes. StartPreviewAsync sets the device, starts the source, then
 * selects the line input and format before starting the preview; StopPreviewAsync stops the source
 * and then the preview.
 */
using GalaSoft.MvvmLight;

using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SymeBex.FenreRia.ViewModels
{
    public class DetectedVideoVM : ObservableObject, ICamera
    {
        private readonly FenreRiaSource live;

        private BitmapSource bitmap;

        private string format;

        private string input;

        private string videoDevice;

        public DetectedVideoVM(string device, string input, string format, FenreRiaSource live, IDispatcher dispatcher, SoldeNiaPreview mPreview)
        {
            VideoDevice = device;
            Input = input;
            Format = format;
            this.live = live;
            // The preview is built over a one-element array that holds this source, at index 0.
            PreviewVM = new PreviewVM(mPreview, new FenreRiaSource[] { live }, dispatcher, 0);
        }

        public string CameraInput
        {
            // Example: device "Cam" with a format gives "Cam " followed by the result of
            // ToFriendlyFormat for that format.
            get => VideoDevice + " " + Format.ToFriendlyFormat();
        }

        public string Format
        {
            get => format;
            set
            {
                if (Set(ref format, value))
                {
                    RaisePropertyChanged(nameof(CameraInput));
                }
            }
        }

        public BitmapSource Frame
        {
            get => bitmap;
            set => Set(ref bitmap, value);
        }

        public string Input
        {
            get => input;
            private set => Set(ref input, value);
        }

        public PreviewVM PreviewVM { get; private set; }

        public string VideoDevice
        {
            get => videoDevice;
            set
            {
                if (Set(ref videoDevice, value))
                {
                    RaisePropertyChanged(nameof(CameraInput));
                }
            }
        }

        public async Task StartPreviewAsync()
        {
            // The device is set before StartAsync, while the line input and the format are applied
            // afterwards, on the running source.
            live.SetDevice("Video", videoDevice);
            await live.StartAsync().ConfigureAwait(false);
            live.DeviceSet("video::line-in", input, string.Empty);
            live.SetFormat(format);
            if (PreviewVM != null)
            {
                await PreviewVM.StartAsync().ConfigureAwait(false);
            }
        }

        public async Task StopPreviewAsync()
        {
            // The source is stopped before the preview.
            await live.StopAsync().ConfigureAwait(false);
            await PreviewVM.StopAsync().ConfigureAwait(false);
        }
    }
}
