using System;
using System.ComponentModel;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Threading;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.Service
{
	/// <summary>
	/// Windows service host. The replication engine runs on a thread-pool thread, not on the thread
	/// that receives start and stop requests.
	/// </summary>
	public class ReplicatorService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Passed as the single state object to the pool callback. The events inside are references
		/// shared with this service instance, so OnStop and Scheduler signal each other through
		/// them.
		/// </summary>
		struct ServiceSettings
		{
			public ReplicatorSettings ReplicatorSettings;
			public AutoResetEvent ShutdownEvent;
			public AutoResetEvent IsShutdownEvent;
		}
		/// <summary>
		/// Set by OnStop to ask the engine to stop.
		/// </summary>
		private AutoResetEvent _serviceShutdownEvent = new AutoResetEvent(false);
		/// <summary>
		/// Set by Scheduler when it has finished, which releases OnStop's wait loop.
		/// </summary>
		private AutoResetEvent _serviceIsShutdownEvent = new AutoResetEvent(false);

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Initializes the <see cref="ReplicatorService"/> object
		/// </summary>
		public ReplicatorService()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The main entry point for the service process
		/// </summary>
		private static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] {new ReplicatorService()};
			ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// ReplicatorService
			// 
			this.components = new System.ComponentModel.Container();

			this.ServiceName = "Lorvevex Replicator Service";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Called when the service is starting.  Loads the settings and
		/// queues the scheduler on a worker thread.
		/// </summary>
		/// <param name="args">Command arguments passed to the service</param>
		protected override void OnStart(string[] args)
		{
			// A missing or unreadable "Replicator" section falls back to defaults, so OnStart
			// always returns and always queues the scheduler.
			ReplicatorSettings ReplicatorSettings = null;
			try
			{
				ReplicatorSettings = 
					(ReplicatorSettings)ConfigurationManager.GetSection("Replicator");
			}
			catch
			{ }
			if (ReplicatorSettings == null) // define defaults
			{
				ReplicatorSettings = new ReplicatorSettings();
			}

			// The transport the BITS jobs' notifications report to (BITSHelpers.ReplicationServiceURL).
			ChannelServices.RegisterChannel(new TcpChannel((int)ReplicatorSettings.ServiceSettings.ReplicationPort), false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(Brabefen.Replicator.Transports.Transports.BITSTransport),
				"Replicator/ReplicationService", WellKnownObjectMode.SingleCall);

			ThreadPool.QueueUserWorkItem(new WaitCallback(Scheduler), 
				new ServiceSettings() { ReplicatorSettings = ReplicatorSettings, ShutdownEvent = _serviceShutdownEvent, IsShutdownEvent = _serviceIsShutdownEvent });
		}
		/// <summary>
		/// Runs for the life of the service. It reads settings, gets the engine, upgrades
		/// databases, then blocks in Process until shutdown. It reaches IsShutdownEvent.Set only if
		/// the process has not been killed on the way.
		/// </summary>
		private static void Scheduler(object Settings)
		{
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "Start");
			
            ServiceSettings _Settings = (ServiceSettings)Settings;
			bool bRun = true;

            ReplicatorSettings ReplicatorSettings = null;
            try
            {
                ReplicatorSettings =
                    (ReplicatorSettings)ConfigurationSettings.GetConfig("Replicator");
            }
            catch (Exception ex)
            {
                Brabefen.Replicator.ReplicatorException.LogException(
                    ex,
                    "Replication Service",
                    ResourceText.GetString("BAD_CONFIG_KILL_SERVICE"),
                    Brabefen.Replicator.ReplicatorException.Level.Error,
                    false);
            }
			// With no settings, the engine and the upgrade are skipped and control drops straight
			// to stopService.
			if (ReplicatorSettings == null)
			{
				bRun = false;
			}
			Replicator Replicator = new Replicator();

			ReplicationEngine ReplicationEngine = null;
			if (bRun == true)
			{
				try
				{
					ReplicationEngine = ReplicationEngine.CurrentEngine;
				}
				catch (Exception ex)
				{
                    // Set before logging because no engine database is available yet to log to.
                    Brabefen.Replicator.ReplicatorException.LogDBErrorsToEventLog = true;
					Brabefen.Replicator.ReplicatorException.LogErrorException(ex);
				}
				if (ReplicationEngine == null)
				{
					bRun = false;
				}

                // now we know there is a valid database to log to
                if (ReplicationEngine != null)
                {
                    Brabefen.Replicator.ReplicatorException.LogDBErrorsToEventLog = ReplicatorSettings.DataBaseSettings.LogExceptions;

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "Start Database Upgrade");
                    try
                    {
                        if (!ReplicatorSettings.DataBaseSettings.SkipDBUpgradeOnStart)
                        {
                            ReplicationEngine.UpgradeDatabases(Replicator, ReplicationEngine.CurrentEngine, true, false);
                        }
                        else
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "Skipped Database Upgrade");
                        }
                    }
                    catch (Brabefen.Replicator.ReplicatorException ex)
                    {
                        // A retryable error ends the process at once, so nothing after this runs.
                        // A non-retryable one requests a service stop.
                        if (ex.RetryAllowed)
                        {
                            Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Service Initialization", string.Empty, Brabefen.Replicator.ReplicatorException.Level.Error);
                            System.Diagnostics.Process.GetCurrentProcess().Kill();
                        }
                        else
                        {
                            bRun = false;
                            stopService();
                        }
                    }
                    catch (Exception ex)
                    {
                        bRun = false;
                        Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Service Initialization", string.Empty, Brabefen.Replicator.ReplicatorException.Level.Error);
                        stopService();
                    }
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "End Database Upgrade");
                }
			}

			if (bRun == true)
			{
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "Run Engine");

				try
				{
                    // Create data slot to hold context id.
                    System.Threading.Thread.AllocateNamedDataSlot("ContextId");

                    // Blocks until OnStop sets ShutdownEvent.
                    ReplicationEngine.Process(_Settings.ShutdownEvent, true);
				}
                catch (ConstraintException ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine", string.Empty, Brabefen.Replicator.ReplicatorException.Level.Error);
                    // A ConstraintException kills the process. Any other exception is logged and
                    // falls through to normal shutdown.
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                catch (Exception ex)
                {
                    Brabefen.Replicator.ReplicatorException.LogException(ex, "Replication Engine", string.Empty, Brabefen.Replicator.ReplicatorException.Level.Error);
                }
				finally
				{
                    // Let go data slot to hold context id.
                    System.Threading.Thread.FreeNamedDataSlot("ContextId");
				}
			}

			stopService();
			// Must run after the engine has returned. OnStop waits on this event.
			_Settings.IsShutdownEvent.Set();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicatorService::Scheduler", "End");
		}
        /// <summary>
        /// Asks the service control manager to stop the named service. Any error from naming or
        /// stopping it is ignored.
        /// </summary>
        private static void stopService()
        {
            ServiceController serviceController = new ServiceController();
            try
            {
                // Mono's controller throws on setting the name (no service control manager).
                serviceController.ServiceName = "Brabefen Replicator Service";
                serviceController.Stop();
            }
            catch { }
        }
		/// <summary>
		/// Asks the service control manager for more time to stop. Mono's host (mono-service) has
		/// no such request and waits for OnStop to return.
		/// </summary>
		private void requestAdditionalTime(int milliseconds)
		{
			try { RequestAdditionalTime(milliseconds); }
			catch (NotImplementedException) { }
		}

		/// <summary>
		/// Called when the service is stopping.  Signals the scheduler to shut
		/// down and waits up to five minutes for it to finish.
		/// </summary>
		protected override void OnStop()
		{
			// Each request extends the control manager's wait by 30 s. The loop polls every 5 s
			// and re-requests, so the wait does not time out while the engine winds down.
			requestAdditionalTime(30 * 1000);
			_serviceShutdownEvent.Set();

			DateTime dt = DateTime.Now;
			while (_serviceIsShutdownEvent.WaitOne(5 * 1000, false) == false)
			{
				requestAdditionalTime(30 * 1000);

				// After 5 minutes OnStop returns even if Scheduler has not signalled.
				if (dt.AddMinutes(5) < DateTime.Now)
					break;
            }
        }
    }
}
