using System.ServiceProcess;

namespace Lorvevex.Replicator.Service
{
	/// <summary>
	/// The service installer of the replicator service: installs the service under the name,
	/// display name, dependencies and start type that ReplicatorServiceInstaller sets.
	/// </summary>
	public class ServiceInstallerEx : ServiceInstaller
	{
	}
}
