/*
 * View model for a UDP stream input shown in a preview. Address and Parameters are bound settings
 * read when StartAsync runs. StartAsync opens the stream on a thread-pool thread, starts playback
 * and hands the file source to the preview, and StopAsync closes the file source. Because both
 * values are read at start time, edits take effect on the next start.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Edge
{
    public class UDPInputVM : ObservableObject
    {
        private readonly MPLATFORMLib.MFileClass file;
        private readonly SymeBex.FenreRia.Models.SoldeNiaPreview preview;

        private string address = string.Empty;
        /// <summary>
        /// Default network options, given with the address, that keep buffering to a minimum.
        /// </summary>
        private string parameters = "network.low_delay=true network.buffer_min=0 network.buffer_max=0";
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        [PreferredConstructor]
        public UDPInputVM(SymeBex.FenreRia.Models.SoldeNiaPreview preview, MPLATFORMLib.MFileClass file, string defaultAddress = "udp://239.0.0.1:12345")
        {
            this.preview = preview;
            this.file = file;
            this.address = defaultAddress;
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

        public Task StartAsync() => Task.Run(async () =>
                                                                    {
                                                                        // This call is outside the try, so an exception here
                                                                        // is not written to the console and instead faults
                                                                        // the task that StartAsync returns.
                                                                        file.FileNameSet(Address, Parameters);
                                                                        try
                                                                        {
                                                                            // Playback must start before the preview takes the
                                                                            // file as its source. Exceptions from either call
                                                                            // are only written to the console, so the returned
                                                                            // task still completes normally.
                                                                            file.FilePlayStart();
                                                                            await preview.StartAsync(file);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            Console.WriteLine(ex);
                                                                        }

                                                                        return Task.CompletedTask;
                                                                    });

        /// <summary>
        /// Only the file source is closed; the preview is not stopped here.
        /// </summary>
        public Task StopAsync() => Task.Run(() => file.ObjectClose());
    }
}
