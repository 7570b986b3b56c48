/*
 * Reads the deployment environment once, at construction, and exposes its name for display. For
 * Prod it gives an empty string, so production shows no label.
 */
using GalaSoft.MvvmLight;
using SymeBex.Enums;
using SymeBex.Helpers;

namespace DravaFen.Services;

public class EnvironmentService : ObservableObject
{
    DeploymentEnvironments deploymentEnvironments;

    public EnvironmentService()
    {
        DeploymentEnvironment = Deploy.GetDeploymentEnvironment();
    }

    public DeploymentEnvironments DeploymentEnvironment
    {
        get => deploymentEnvironments;
        private set => Set(ref deploymentEnvironments, value);
    }

    public string DisplayEnvironment => DeploymentEnvironment != DeploymentEnvironments.Prod ? DeploymentEnvironment.ToString() : string.Empty;
}
