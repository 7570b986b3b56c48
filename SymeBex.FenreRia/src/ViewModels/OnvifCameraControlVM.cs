/*
 * Holds the credentials for one ONVIF camera and resolves its RTSP stream address by asking the
 * injected grabber with the entered username and password. IsFetchingAddress is true while that
 * query runs, and RTSPAddress keeps the last non-null result.
 */
using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;

namespace SymeBex.FenreRia.ViewModels
{
    public class OnvifCameraControlVM : ObservableObject, IRTSPCamera
    {
        private readonly IRTSPGrabber rtspGrabber;
        private bool isFetchingAddress;
        private string password;
        private Uri rtspPAddress;
        private string username;

        public OnvifCameraControlVM(IOnvifCamera camera, IRTSPGrabber rtspGrabber)
        {
            Camera = camera;
            this.rtspGrabber = rtspGrabber;
        }

        public IOnvifCamera Camera { get; }

        public bool IsFetchingAddress
        {
            get => isFetchingAddress;
            set => Set(ref isFetchingAddress, value);
        }

        public string Password
        {
            get => password;
            set => Set(ref password, value);
        }

        public Uri RTSPAddress
        {
            get => rtspPAddress;
            private set => Set(ref rtspPAddress, value);
        }

        public string Username
        {
            get => username;
            set => Set(ref username, value);
        }

        public async Task<Uri> GetRTSPAddress()
        {
            // A camera whose name contains one hard-coded model string skips the query and gets a
            // fixed address on port 5540 with path ch0; this branch sets neither RTSPAddress nor
            // IsFetchingAddress.
            if(Camera.CameraName.ToLower().Contains("rayfin"))
            {
                return new Uri($"rtsp://{Camera.IPAddress}:5540/ch0");
            }
            IsFetchingAddress = true;
            var address = await rtspGrabber.GetRTSPUriAsync(username, password, Camera.IPAddress).ConfigureAwait(false);
            // A null result leaves the previous RTSPAddress in place but is still returned to the
            // caller.
            if(address != null)
                RTSPAddress = address;
            IsFetchingAddress = false;
               
            return address;
        }
    }
}
