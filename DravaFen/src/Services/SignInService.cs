using DravaFen.Features.MSAL;

namespace DravaFen.Services
{
    /// <summary>
    /// User sign-in through the directory application: the sign-in helper and the graph helper
    /// that share its token cache.
    /// </summary>
    public class SignInService
    {
        private readonly MSALClientHelper msalClientHelper;
        private readonly MSGraphHelper msGraphHelper;

        public SignInService(MSALClientHelper msalClientHelper, MSGraphHelper msGraphHelper)
        {
            this.msalClientHelper = msalClientHelper;
            this.msGraphHelper = msGraphHelper;
        }
    }
}
