namespace DravaFen.Features.MSAL
{
    /// <summary>
    /// Holds the sign-in application's settings for the sign-in service and the graph helper,
    /// which share it and so share one token cache.
    /// </summary>
    public class MSALClientHelper
    {
        private readonly AzureADConfig config;

        public MSALClientHelper(AzureADConfig config)
        {
            this.config = config;
        }
    }
}
