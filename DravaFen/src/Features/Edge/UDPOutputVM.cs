/*
 * View model that streams a preview's output over UDP using a writer. Address and Parameters are
 * bound settings read when StartAsync runs, so edits take effect on the next start. Start and stop
 * both run the writer calls on a thread-pool thread. Unlike the input view model, exceptions are
 * not caught here, so they fault the returned task.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class UDPOutputVM : ObservableObject
    {
        private readonly SymeBex.FenreRia.Models.SoldeNiaPreview preview;
        private readonly MPLATFORMLib.MWriterClass writer;
        private string address = string.Empty;
        private string parameters = string.Empty;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        [PreferredConstructor]
        public UDPOutputVM(SymeBex.FenreRia.Models.SoldeNiaPreview preview, MPLATFORMLib.MWriterClass writer, string defaultAddress = "udp://239.0.0.1:12345", string defaultParameters = "format='mpegts' protocol='udp://' video::codec='n265' video::b='1M' audio::codec='null'")
        {
            this.preview = preview;
            this.writer = writer;
            address = defaultAddress;
            parameters = defaultParameters;
        }

        public string Address
        {
            get => address;
            set => Set(nameof(Address), ref address, value);
        }

        public string Parameters
        {
            get => parameters;
            set => Set(nameof(Parameters), ref parameters, value);
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () => await StartAsync()));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await StopAsync()));

        public Task StartAsync() => Task.Run(() =>
                                                                    {
                                                                        // The target and its settings must be set before
                                                                        // ObjectStart, because the writer begins sending
                                                                        // from the preview's source at that call.
                                                                        writer.WriterNameSet(Address, Parameters);
                                                                        writer.ObjectStart(preview.GetSource());
                                                                    });

        public Task StopAsync() => Task.Run(() =>
                                                                    {
                                                                        writer.ObjectClose();
                                                                    });
    }
}
