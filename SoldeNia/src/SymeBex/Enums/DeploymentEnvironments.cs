namespace SymeBex.Enums
{
    /// <summary>
    /// The release channel a build or an installer belongs to; Unknown when it cannot be told.
    /// </summary>
    public enum DeploymentEnvironments
    {
        Unknown,
        Develop,
        Development,
        Test,
        UAT,
        Staging,
        Beta,
        Preview,
        EarlyAccess,
        Release,
        P_Release,
        Prod,
        Production
    }
}
