/*
 * Maps each DeploymentEnvironments value to a suffix pair and a functions auth code.
 */
using SymeBex.Enums;

namespace DravaFen.Helpers;
public static class EnvironmentHelpers
{
    /// <summary>
    /// Production gets no suffix and Preview and Staging get fixed ones; every other value, Develop
    /// included, falls through to -develop.
    /// </summary>
    public static string ContainerSuffix(DeploymentEnvironments env) =>
        env switch
        {
            DeploymentEnvironments.Production => string.Empty,
            DeploymentEnvironments.Preview => "-beta",
            DeploymentEnvironments.Staging => "-release",
            _ => "-develop"
        };
    
    /// <summary>
    /// Production and Preview both map to the empty suffix, so this string cannot tell them apart;
    /// unlisted values get -development.
    /// </summary>
    public static string EnvironmentToString(DeploymentEnvironments env) =>
        env switch
        {
            DeploymentEnvironments.Production => string.Empty,
            DeploymentEnvironments.Preview => string.Empty,
            DeploymentEnvironments.Staging => "-staging",
            _ => "-development"
        };

    /// <summary>
    /// Preview reuses Production's code, and values outside the four named cases return an empty
    /// string.
    /// </summary>
    public static string GetFunctionsAuthCode(DeploymentEnvironments env) =>
        env switch
        {
            DeploymentEnvironments.Production => "<functions-key-production>",
            DeploymentEnvironments.Preview => "<functions-key-production>",
            DeploymentEnvironments.Staging => "<functions-key-staging>",
            DeploymentEnvironments.Develop => "<functions-key-develop>",
            _ => string.Empty
        };
}
