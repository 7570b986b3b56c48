/*
 * Sends a preview's output to an NDI renderer under a name that includes the channel number.
 * StartAsync sets the renderer properties and device, then starts rendering from the preview's
 * source, and StopAsync closes the renderer. Neither method awaits, so both run synchronously.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class NDIOutputVM
    {
        private readonly int channel;
        private readonly MPLATFORMLib.MRendererClass output;
        private readonly SymeBex.FenreRia.Models.SoldeNiaPreview preview;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        public NDIOutputVM(SymeBex.FenreRia.Models.SoldeNiaPreview preview, MPLATFORMLib.MRendererClass output, int channel)
        {
            this.preview = preview;
            this.output = output;
            this.channel = channel;
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(() => StartAsync()));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() => StopAsync()));

        public async Task StartAsync()
        {
            // All properties and the device must be set before ObjectStart, because they configure
            // the renderer that starts there.
            output.PropsSet("rate-control", "true");
            output.DeviceSet("renderer", "NDI Renderer", string.Empty);
            // The channel number is appended to the output name, so channel 2 appears as "Stream
            // NDI Output 2".
            output.DeviceSet("renderer::line-out", "Stream NDI Output " + channel, string.Empty);
            output.ObjectStart(preview.GetSource());
        }

        public async Task StopAsync()
        {
            output.ObjectClose();
        }
    }
}
