/*
 * Exposes a camera, login credentials and a resolved RTSP address for binding, and resolves that
 * address on request. A camera whose name contains "rayfin" in any letter case gets a fixed URI
 * built from its IP address, with no network lookup. Any other camera is queried through the
 * injected grabber with the stored username and password, and IsFetchingAddress is true while that
 * query runs.
 */
using GalaSoft.MvvmLight;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.ViewModels
{
    public class RayfinCameraControlVM : ObservableObject, IRTSPCamera
    {
        #region Fields

        private RayfinCamera camera;
        private bool isFetchingAddress;
        private bool isUpdating;
        private string password;

        private Uri? rtspPAddress;

        private string username;

        private readonly IRTSPGrabber rtspGrabber;

        #endregion Fields

        #region Constructors

        public RayfinCameraControlVM(RayfinCamera camera, IRTSPGrabber rtspGrabber)
        {
            Camera = camera;
            this.rtspGrabber = rtspGrabber;
        }

        #endregion Constructors

        #region Properties

        public RayfinCamera Camera
        {
            get => camera;
            set => Set(nameof(Camera), ref camera, value);
        }

        public bool IsFetchingAddress
        {
            get => isFetchingAddress;
            set => Set(nameof(IsFetchingAddress), ref isFetchingAddress, value);
        }

        public bool IsUpdating
        {
            get => isUpdating;
            set => Set(nameof(IsUpdating), ref isUpdating, value);
        }

        public string Password
        {
            get => password;
            set => Set(nameof(Password), ref password, value);
        }

        public Uri? RTSPAddress
        {
            get => rtspPAddress;
            private set => Set(nameof(RTSPAddress), ref rtspPAddress, value);
        }

        public string Username
        {
            get => username;
            set => Set(nameof(Username), ref username, value);
        }

        #endregion Properties

        #region Methods

        public async Task<Uri?> GetRTSPAddress()
        {
            if (Camera.CameraName.ToLower().Contains("rayfin"))
            {
                // This early return leaves RTSPAddress and IsFetchingAddress unchanged.
                return new($"rtsp://{Camera.IPAddress}:5540/ch0");
            }

            IsFetchingAddress = true;
            var addy = await rtspGrabber.GetRTSPUriAsync(username, password, Camera.IPAddress).ConfigureAwait(false);
            // A null result keeps the previous RTSPAddress but is still returned to the caller.
            if (addy is not null)
            {
                RTSPAddress = addy;
            }
            IsFetchingAddress = false;
            return addy;
        }

        public void SetIsUpdateAvailable(bool isUpdateAvailable)
        {
            // Changing a property of the same camera object raises nothing through Camera's
            // setter, so the notification is raised here by hand.
            Camera.IsUpdateAvailable = isUpdateAvailable;
            RaisePropertyChanged(nameof(Camera));
        }

        #endregion Methods
    }
}
