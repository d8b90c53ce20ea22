namespace Lorvevex.InstallationWizard
{
    /// <summary>
    /// The status codes of ReplicatorWebAppStatus.SolutionDeployed and VirtualDirectoriesCreated,
    /// as ReplicatorSetupHelper.GetWebAppInfo sets them.
    /// </summary>
    public static class WebAppSetupStatus
    {
        public const int Failed = 4;
    }
}
