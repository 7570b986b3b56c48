/*
 * Counts each signal loss reported by a WebRTC input and exposes the total as a bindable property,
 * with a command that resets it to zero.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SymeBex.FenreRia.Models;
using System;

namespace DravaFen.Features.Reconnection
{
    public class DropoutCounter : ObservableObject
    {
        private readonly FenreRiaWebRTCInput input;
        private RelayCommand dropoutCmd;
        private int dropouts;

        public DropoutCounter(FenreRiaWebRTCInput input)
        {
            this.input = input;

            input.SignalLost += Input_SignalLost;
        }

        public int Dropouts
        {
            get { return dropouts; }
            // Set raises PropertyChanged, so bound views update on every increment and reset.
            private set { Set(nameof(Dropouts), ref dropouts, value); }
        }
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public RelayCommand ResetDropoutCmd => dropoutCmd ?? (dropoutCmd = new RelayCommand(() => { Dropouts = 0; }));

        private void Input_SignalLost(object sender, EventArgs e)
        {
            Dropouts++;
        }
    }
}
