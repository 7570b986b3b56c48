namespace DravaFen.Features.MSAL
{
    /// <summary>
    /// The directory's graph service and the space-separated scopes asked of it.
    /// </summary>
    public class MSGraphApiConfig
    {
        public string MSGraphBaseUrl { get; set; }

        public string Scopes { get; set; }
    }
}
