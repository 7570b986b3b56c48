// Stand-in for the ONVIF client package: the address and credentials of a camera.
namespace Onvif.Core.Client
{
    public class Account
    {
        public Account(string host, string userName, string password)
        {
            Host = host;
            UserName = userName;
            Password = password;
        }

        internal string Host { get; }

        internal string UserName { get; }

        internal string Password { get; }
    }
}
