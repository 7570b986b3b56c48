namespace DravaFen.Features.MSAL
{
    /// <summary>
    /// The graph service's settings together with the sign-in helper whose tokens it uses.
    /// </summary>
    public class MSGraphHelper
    {
        private readonly MSGraphApiConfig config;
        private readonly MSALClientHelper msalClientHelper;

        public MSGraphHelper(MSGraphApiConfig config, MSALClientHelper msalClientHelper)
        {
            this.config = config;
            this.msalClientHelper = msalClientHelper;
        }
    }
}
