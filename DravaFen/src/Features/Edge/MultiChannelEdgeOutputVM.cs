/*
 * Starts and stops a group of WebRTC output channels together by running each channel's own start
 * or stop command. IsStreaming is set right after all commands have been invoked. Because each
 * channel command is async, this happens before the channels report that they are running, and it
 * happens even if a channel later fails.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;

namespace DravaFen.Features.Edge
{
    public class MultiChannelEdgeOutputVM : ObservableObject
    {
        private readonly IEnumerable<EdgeWebRTCOutputVM> outputVMs;

        private bool isStreaming;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        public MultiChannelEdgeOutputVM(IEnumerable<EdgeWebRTCOutputVM> outputVMs)
        {
            this.outputVMs = outputVMs;
        }

        public bool IsStreaming
        {
            get => isStreaming;
            set => Set(nameof(IsStreaming), ref isStreaming, value);
        }

        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(() =>
        {
            foreach (var output in outputVMs)
                output.StartCmd.Execute(false);

            IsStreaming = true;
        }));

        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(() =>
        {
            foreach (var output in outputVMs)
                output.StopCmd.Execute(false);

            IsStreaming = false;
        }));
    }
}
