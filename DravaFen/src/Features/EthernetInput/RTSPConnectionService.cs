/*
 * A command that asks a camera for its RTSP URI, treating a null result as a credentials failure.
 * When a URI comes back, it is written into the shared input view model and a start is triggered.
 * StartAsync takes the RTSP branch first, so any IPAddress already stored is ignored.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.FenreRia.Services;
using System;

namespace DravaFen.Features.EthernetInput
{
    public class RTSPConnectionService
    {
        private readonly IDialogService dialog;
        private readonly EthernetInputVM inputVm;
        private RelayCommand<IRTSPCamera> connectCmd;

        public RTSPConnectionService(EthernetInputVM inputVm, IDialogService dialog)
        {
            this.inputVm = inputVm;
            this.dialog = dialog;
        }

        public RelayCommand<IRTSPCamera> ConnectCmd =>
            connectCmd ??= new RelayCommand<IRTSPCamera>(async (o) =>
            {
                Uri rtsp = await o.GetRTSPAddress();
                if (rtsp is null)
                {
                    dialog.Show("Invalid username and/or password.", "SoldeNia");
                    return;
                }
                inputVm.RTSPAddress = rtsp.AbsoluteUri;
                inputVm.StartAsync();
            });
    }
}
