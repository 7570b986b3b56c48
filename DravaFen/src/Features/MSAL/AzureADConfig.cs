namespace DravaFen.Features.MSAL
{
    /// <summary>
    /// The directory application that users sign in with, and where its token cache is kept.
    /// </summary>
    public class AzureADConfig
    {
        public string ClientId { get; set; }

        public string TenantId { get; set; }

        public string Authority { get; set; }

        public string RedirectURI { get; set; }

        public string CacheFileName { get; set; }

        public string CacheDir { get; set; }
    }
}
