// Stand-in for the ONVIF client package: a camera holds its account; this stand-in speaks no ONVIF, so every
// camera is as an unreachable device: the test fails and Create gives null, each reporting the error.
using Onvif.Core.Client.Common;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Onvif.Core.Client
{
    public class Camera
    {
        private readonly Account account;

        public Camera(Account account)
        {
            this.account = account;
            Media = new MediaClient(account);
        }

        public MediaClient Media { get; }

        /// <summary>
        /// Tests the connection to the camera: it is not reached, so the error goes to onError and the result is false.
        /// </summary>
        public Task<bool> Testing(Account account, Action<Exception> onError)
        {
            onError?.Invoke(Unreachable(account));
            return Task.FromResult(false);
        }

        /// <summary>
        /// Connects to the camera: it is not reached, so the error goes to onError and the result is null.
        /// </summary>
        public static Camera Create(Account account, Action<Exception> onError)
        {
            onError?.Invoke(Unreachable(account));
            return null;
        }

        internal static Exception Unreachable(Account account) =>
            new HttpRequestException($"No ONVIF device answers at {account.Host}.");
    }
}
