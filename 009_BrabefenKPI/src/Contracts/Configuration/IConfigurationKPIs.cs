/*
 * Declares the configuration contracts KPIs implement to expose the settings of what they check,
 * plus the enums those settings use. Every contract extends IConfigurationKPI, so each configured
 * KPI also supplies read-only HelpText.
 */
using System;
using System.ServiceProcess;

namespace Brabefen.KPI.Contracts.Configuration
{
	public enum FileSystemScope
	{
		Folder,
		Volume
	}
	
	/// <summary>
	/// The values are explicit and not in declaration order. Undefined is 0, and the levels run
	/// from Critical at 1 to Verbose at 5, so a numeric cast depends on these exact values.
	/// </summary>
	public enum EventLogLevelType
	{
        Critical=1,
        Error=2,
        Information=4,
        Undefined=0,
        Verbose=5,
        Warning=3
		
	}
	
	public enum SPScope
	{
		WebApplication,
		SiteCollection,
		WebSite
	}
	
    /// <summary>
    /// Explicit values pin LicenseExpiry to 0, which is the default for an unset field.
    /// </summary>
    public enum LicenseMode {
        LicenseExpiry = 0,
        LicenseMaintenance = 1
    }

    public interface IEventLogConfigurationKPI : IConfigurationKPI
    {
        EventLogLevelType EventLogType { get; set; }
        string LogName { get; set; }
        long SampleDuration { get; set; }
    }

    public interface IConfigurationKPI
    {
        string HelpText { get; }
    }
	
	public interface IDatabaseConfigurationKPI : IConfigurationKPI
    {
		string DatabaseServer { get; set; }
		string DatabaseName { get; set; }
		
    }
	
	public interface IFileSystemConfigurationKPI : IConfigurationKPI
    {
		string FileSystemPath { get; set; }
		FileSystemScope PathScope { get; set; }
	}
	
	public interface IKPIResultantExpiryKPIConfiguration : IConfigurationKPI
    {
		int MinutesUntilExpiry { get; set; }
    }

    public interface ILicenseConfigurationKPI : IConfigurationKPI
    {
        LicenseMode LicenseEvaluationMode { get; set; }
        int ExpirationWindow { get; set; }
    }
	
	/// <summary>
	/// Adds the expected ServiceControllerStatus to the service name settings inherited from
	/// IServiceConfigurationKPI.
	/// </summary>
	public interface IServiceControlManagerConfigurationKPI : IServiceConfigurationKPI, IConfigurationKPI
    {
		ServiceControllerStatus ExpectedState { get; set; }
    }
	
	public interface ISolutionConfigurationKPI : IConfigurationKPI
    {
		string SolutionName { get; set; }
		string FriendlySolutionName { get; set; }
		Guid SolutionId { get; set; }
    }
	
	public interface IUserConfigurationKPI : IConfigurationKPI
    {
		string UserName { get; set; }
		/// <summary>
		/// Password has only a setter, so callers can assign it but cannot read it back through
		/// this interface.
		/// </summary>
		string Password { set; }
		
    }
	
	public interface IVirtualDirectoryConfigurationKPI : IConfigurationKPI
    {
		string ServerName { get; set; }
		string WebApplicationName { get; set; }
		string VirtualDirectoryPath { get; set; }
    }
	
	public interface IServiceConfigurationKPI : IConfigurationKPI
    {
		string ServiceName{ get; set; }
		string FriendlyName {get; set;}
    }
	
  public interface ISPContextKPI : IConfigurationKPI
    {
		string URL { get; set; }
		SPScope Scope { get; set; }		
	}
	
	
}
