/*
 * Thin view model over a media source. IsStarted queries the source state on every read, and
 * OpenCmd points the source at a fixed loopback UDP address.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MPLATFORMLib;

namespace DravaFen.Features.AudioInput
{
    public class RemoteAudioInputVM
    {
        private RelayCommand openCmd;

        public RemoteAudioInputVM(MFileClass audioInput)
        {
            AudioInput = audioInput;
        }

        public MFileClass AudioInput { get; }

        public bool IsStarted
        {
            get
            {
                eMState state = default;
                AudioInput.ObjectStateGet(ref state);
                return state == eMState.STATE_STARTED;
            }
        }

        public RelayCommand OpenCmd
        {
            // The command is created on first access and then reused. It calls only FileNameSet,
            // with the low-delay network option.
            get => openCmd ?? (openCmd = new RelayCommand(() =>
                    {
                        AudioInput.FileNameSet("udp://127.0.0.1:55555", "network.low_delay=true");
                    }));
        }
    }
}
