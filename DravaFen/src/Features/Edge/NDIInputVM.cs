/*
 * View model for an NDI video input shown in a preview. The constructor selects the NDI receiver
 * as the capture device. RefreshCmd lists the available NDI sources, and StartAsync opens the
 * chosen source and feeds it to the preview. The methods contain no awaits, so they run to
 * completion on the calling thread.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Standard.Extensions;
using SymeBex.FenreRia.Extensions;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class NDIInputVM : ObservableObject
    {
        private readonly MPLATFORMLib.MLiveClass input;
        private readonly SymeBex.FenreRia.Models.SoldeNiaPreview preview;
        private RelayCommand refreshCmd;
        private string selectedSource;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        public ObservableCollection<string> Sources { get; } = new();

        public NDIInputVM(SymeBex.FenreRia.Models.SoldeNiaPreview preview, MPLATFORMLib.MLiveClass input)
        {
            this.preview = preview;
            this.input = input;
            // The device list is read before the NDI receiver device is chosen for "video", so
            // that the device can be set.
            input.GetCaptureDevices();
            input.DeviceSet("video", "NDI Receiver", string.Empty);
        }

        public RelayCommand RefreshCmd =>
            refreshCmd ?? (refreshCmd = new RelayCommand(() =>
            {
                // The list is cleared first, so a refresh replaces the earlier sources instead of
                // adding to them.
                Sources.Clear();
                Sources.AddRange(input.GetVideoInputs());
            }));

        public string SelectedSource
        {
            get => selectedSource;
            set => Set(nameof(SelectedSource), ref selectedSource, value);
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(() => StartAsync()));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() => StopAsync()));

        public async Task StartAsync()
        {
            // The source must be chosen before the input starts. The preview starts last because
            // it takes the running input as its source.
            input.SetInput(SelectedSource);
            input.ObjectStart(null);
            preview.ObjectStart(input);
        }

        public async Task StopAsync()
        {
            // Closes the input before the preview; both are closed on every stop.
            input.ObjectClose();
            preview.ObjectClose();
        }
    }
}
