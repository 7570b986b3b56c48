// Stand-in for the video engine's COM interop library (MPLATFORMLib): the WebRTC sender plugin. It
// keeps its properties and the address it was logged in to; it connects to nothing and raises no
// events.
namespace MPLATFORMLib
{
    public class MWebRTC_PluginClass : MObjectCore
    {
        private string loginAddress;

        public event MEventHandler OnEventSafe;

        /// <summary>
        /// Keeps the address; as nothing is sent, there is no error.
        /// </summary>
        public void Login(string bsAddress, string bsParam, out string pbsError)
        {
            loginAddress = bsAddress;
            pbsError = string.Empty;
        }

        public void Logout()
        {
            loginAddress = null;
        }
    }
}
