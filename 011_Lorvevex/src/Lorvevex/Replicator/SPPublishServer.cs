/*
 * Binds one replicator publish server to one SharePoint web application, which is found through
 * SPWebService.ContentService by the server's ID. The web application, its site collections and
 * one replicator database per content database are resolved on first use and cached in fields;
 * Dispose and the CreateReplicatorDBMode setter clear those caches so later access rebuilds them.
 * Install, upgrade, clean-up and uninstall all walk the content databases in turn: each is wrapped
 * in a ContentDatabase, its replicator database is created or brought up to date, and the hooks
 * are added only when asked for and licensed. It also deploys farm solutions and virtual
 * directories, maps inbound URLs to sites, checks whether a user is a site administrator, and
 * writes item locks into the replicator database of the owning site, falling back to the
 * configuration database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Web.Services.Protocols;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Threading;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityOperations;
using Brabefen.EntityOperations.SOM;

using SOM = Brabefen.Connections.SOM;
using Brabefen.Connections;

using Hash = System.Collections.Hashtable;
using SPContext = Microsoft.SharePoint.SPContext;
using Brabefen.Entities;
using System.ComponentModel;
using Lorvevex.Common;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Features;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.SharePointEvents;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Publish server for a single SharePoint web application; this.ID is the key used to look that
    /// application up in the farm's content service, and most properties read live values from it.
    /// </summary>
    public class SPPublishServer : PublishServer
    {
        /// <summary>
        /// Tested by Dispose before it releases the cached databases and sites.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Cached web application, filled by the SPWebApplication getter on first access; Dispose
        /// sets it back to null so the next access looks it up again.
        /// </summary>
        private SPWebApplication _webApplicaiton;
        /// <summary>
        /// Cached site collection wrapper, built on first access to Sites and disposed and cleared
        /// by Dispose.
        /// </summary>
        private SiteCollection _sites;

        /// <summary>
        /// Union of the non-content and content dictionaries, keyed by database name and holding
        /// the same ReplicatorDatabase instances as those two; it is built once and never refreshed
        /// until it is set back to null.
        /// </summary>
        private Dictionary<String, ReplicatorDatabase> _replicatorSharePointDatabases = null;
        /// <summary>
        /// Databases that do not sit in a SharePoint content database; this class only ever creates
        /// this dictionary empty, and the virtual getter lets a subclass supply entries.
        /// </summary>
        private Dictionary<String, ReplicatorDatabase> _replicatorNonContentDatabases = null;
        /// <summary>
        /// One replicator database per SharePoint content database, keyed by the replicator
        /// database name and built by the ReplicatorContentDatabases getter, which can also create
        /// or upgrade those databases.
        /// </summary>
        private Dictionary<String, ReplicatorDatabase> _replicatorContentDatabases = null;
        /// <summary>
        /// Read by postUpdate; while false, saving the server skips deploying both farm solutions.
        /// Defaults to true and is exposed through DeploySolutions.
        /// </summary>
        private bool deploysolutions = true;

        /// <summary>
        /// Adds no state of its own; every cache field starts null and is filled lazily by the
        /// properties below.
        /// </summary>
        protected SPPublishServer(PublishServerCollection ParentCollection, DataRow row, bool CreateDefaults, bool bNewDSRow)
            : base(ParentCollection, row, CreateDefaults, bNewDSRow)
        {
        }

      

        #region Override Abstract Properties

        /// <summary>
        /// Lazily creates the connection from the base field _connection, passing this server as
        /// owner; once the setter has assigned a value, the getter returns it and creates nothing.
        /// </summary>
        public override Brabefen.Connections.IConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    _connection = SOM.Connection.CreateConnection(null, this);
                }

                return _connection;
            }
            set
            {
                _connection = value;
            }
        }

        #endregion
		
        /// <summary>
        /// Disposes of what we need to for the SPPublishServer.
        /// </summary>
        /// <param name="Disposing"></param>
        protected override void Dispose(bool Disposing)
        {
            // Disposes every cached database, then drops each dictionary so the lazy getters
            // rebuild it on next use, and finally disposes the site collection; the web
            // application is only set to null because it belongs to the farm object model and is
            // looked up again later.
            if (!_disposed)
            {
                // Clear out our content databases (will rebuild later if called).
                if (_replicatorContentDatabases != null)
                {
                    foreach (ReplicatorDatabase replicatorDB in _replicatorContentDatabases.Values)
                    {
                        replicatorDB.Dispose();
                    }
                    _replicatorContentDatabases.Clear();
                    _replicatorContentDatabases = null;
                }

                // Clear out our non-content databases (will rebuild later if called).
                if (_replicatorNonContentDatabases != null)
                {
                    foreach (ReplicatorDatabase replicatorDB in _replicatorNonContentDatabases.Values)
                    {
                        replicatorDB.Dispose();
                    }
                    _replicatorNonContentDatabases.Clear();
                    _replicatorNonContentDatabases = null;
                }

                // Clear out our databases (will rebuild later if called).
                if (_replicatorSharePointDatabases != null)
                {
                    foreach (ReplicatorDatabase replicatorDB in _replicatorSharePointDatabases.Values)
                    {
                        replicatorDB.Dispose();
                    }
                    _replicatorSharePointDatabases.Clear();
                    _replicatorSharePointDatabases = null;
                }

                // Clean up sites.
                if (_sites != null)
                {
                    _sites.Dispose();
                    _sites = null;
                }
                _webApplicaiton = null;
            }
        }

        /// <summary>
        /// This name will always match the name of our web app.  This app is a secondary object in the
        /// SP arena, but it takes a priority place here.
        /// </summary>
        public override string Name
        {
            get
            {
                // An empty stored name falls back to the web application's name, so a server saved
                // without a name shows, for example, "Portal" when the web application is called
                // "Portal"; this forces the web application lookup.
                if (base.Name == string.Empty)
                {
                    return SPWebApplication.Name;
                }
                else
                {
                    return base.Name;
                }
            }
            set
            {
                // Whitespace is trimmed before the emptiness test, so "   " becomes "" and is
                // rejected; a null value fails at Trim before the test is reached.
                value = value.Trim();
                if (value == string.Empty)
                {
                    throw new ReplicatorException(ResourceText.GetString("CFGWA_WA_NAME_CANNOT_BE_EMPTY"));
                }
                base.Name = value;
            }
        }

        public override bool IsValid
        {
            get
            {
                // Starts false and becomes true only when the web application resolves to a
                // non-null object or its lookup throws SqlException; any other exception keeps the
                // result false.
                bool isValid = false;
                try
                {
                    if (SPWebApplication != null)
                    {
                        isValid = true;
                    }
                }
                catch (SqlException)
                {
                    // if this threw a sql exception then the publish server has been removed
                    isValid = true;
                }
                catch
                {
                    // nothing to see here
                }
                return isValid;
            }
        }

        // Since we cache this object the display name could be off.  Get
        // it from the WSS object model.
        public override string Description
        {
            // Read from the web application on every call rather than from the cached row, so a
            // display name changed in SharePoint shows up at once.
            get
            {
                return SPWebApplication.DisplayName;
            }
        }

        public SPWebApplication SPWebApplication
        {
            get
            {
                // The lookup runs only while the field is null; a null result is not cached, so a
                // missing web application is looked up again on every access.
                if (_webApplicaiton == null)
                {
                    SPWebService servervice = SPWebService.ContentService;
                    this._webApplicaiton = servervice.WebApplications[this.ID];
                }
                return _webApplicaiton;
            }
        }

        /// <summary>
        /// Specific site collections for how we can access the underlying sites.
        /// </summary>
        public SiteCollection Sites
        {
            get
            {
                // The SiteCollection is built once; an ApplicationException while building it
                // becomes a ReplicatorException carrying the same message and the original inner
                // exception, or null when there was none, and the ApplicationException itself is
                // not kept.
                try
                {
                    if (_sites == null)
                    {
                        _sites = new SiteCollection(this.Replicator, this);
                    }
                    return _sites;
                }
                catch (ApplicationException ex)
                {
                    Exception innerEx = null;
                    if (ex.InnerException != null)
                    {
                        innerEx = ex.InnerException;
                    }

                    throw new ReplicatorException(ex.Message, innerEx);
                }
            }
        }


        public override Dictionary<String, ReplicatorDatabase> ReplicatorSharePointDatabases
        {
            get
            {
                // Built once by copying the non-content entries first and then the content
                // entries; Dictionary.Add throws ArgumentException if a database name appears in
                // both, and entries added later to either source dictionary do not appear here.
                if (_replicatorSharePointDatabases == null)
                {
                    _replicatorSharePointDatabases = new Dictionary<String, ReplicatorDatabase>();

                    // get all of our non-content databases (i.e. they default to the DB Server
                    // not a content database).
                    foreach (KeyValuePair<String, ReplicatorDatabase> replicatorDb in this.ReplicatorNonContentDatabases)
                    {
                        _replicatorSharePointDatabases.Add(replicatorDb.Key, replicatorDb.Value);
                    }

                    // Gets the content databases.  These databases can behave as "non-content databases" in
                    // (i.e. image and locks mode only).
                    foreach (KeyValuePair<String, ReplicatorDatabase> replicatorDb in this.ReplicatorContentDatabases)
                    {
                        _replicatorSharePointDatabases.Add(replicatorDb.Key, replicatorDb.Value);
                    }
                }
                return _replicatorSharePointDatabases;
            }
        }

        /// <summary>
        /// Fetches all the non-content ReplicatorDatabases associated with this webApplication.  Caches them internally.
        /// </summary>
        public virtual Dictionary<String, ReplicatorDatabase> ReplicatorNonContentDatabases
        {
            get
            {
                // Always returns the same dictionary instance once created, so callers and
                // subclasses share and may fill it.
                if (_replicatorNonContentDatabases == null)
                {
                    _replicatorNonContentDatabases = new Dictionary<String, ReplicatorDatabase>();
                }
                return _replicatorNonContentDatabases;
            }
        }

        /// <summary>
        /// Fetches all the ReplicatorDatabases associated with this webApplication.  Caches them internally.
        /// </summary>
        internal Dictionary<String, ReplicatorDatabase> ReplicatorContentDatabases
        {
            get
            {
                // Building this dictionary can create, upgrade and hook each content database, so
                // first access can be slow and can block up to the configured timeout for each
                // content database.
                if (_replicatorContentDatabases == null)
                {
                    _replicatorContentDatabases = new Dictionary<String, ReplicatorDatabase>();
					// An empty collection, for example when the web application is not found,
					// leaves the dictionary empty but still cached.
					foreach (SPContentDatabase contentDB in this.ContentDatabases)
					{
						try
						{
							// Every step for this database runs under the admin identity; the
							// finally block reverts it even when creation or the version check
							// throws.
							this.Replicator.Impersonator.ImpersonateAdmin();
							ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);
							ReplicatorDatabase replicatorDB = new ReplicatorDatabaseContent(Connection, WSSContentDatabase, true);
							// Deadline for this database alone; with a DatabaseCreationTimeout of
							// 60000 the loop may retry for about one minute, while zero or a
							// negative value skips the loop so only a database that already exists
							// gets cached.
							DateTime endTime = DateTime.Now.AddMilliseconds(this.Replicator.Settings.GeneralSettings.DatabaseCreationTimeout);

							// Each pass tries to take the upgrade mark, install and then clear the
							// maintenance locks; when CreateReplicatorDBMode is off the loop ends
							// at once and only databases that already exist are listed.
							while (DateTime.Now < endTime)
							{
								//If the settings are set to view Replicator database information and we
								//set them to not show Replicator database.. bad stuff happens.
								if (!CreateReplicatorDBMode) break;

								// An unsupported SharePoint version aborts the whole getter with
								// an exception instead of skipping this one database.
								if (this.Replicator.WSSVersionInfo.Supported == false)
									throw new ReplicatorException("Unable to extend content database, unsupported version of SharePoint found. '" + this.Replicator.WSSVersionInfo.Version + "'");

								// The mark is taken under this machine's name; false means the
								// mark was not obtained, so this pass does not install.
								bool markSuccess = replicatorDB.markUpgrading(Environment.MachineName);

								if (markSuccess == false)
								{
									// After a five second wait, a database that now exists is
									// taken as ready and the loop ends; one that still does not
									// exist is retried. With a 12000 ms timeout there are attempts
									// at about 0, 5 and 10 seconds.
									Thread.Sleep(5000); //milliseconds
									// Uses continue rather than break so that another attempt at
									// the mark happens while time remains.
									if (!replicatorDB.DatabaseExists)
										continue;
									else
										break;
								}

								//Does it need to be created or upgraded?
								replicatorDB = installToContentDatabase(CreateReplicatorDBMode, true, false, WSSContentDatabase);

								// The install has already run, and the installer may return null
								// when there is nothing to install; clearing the configuration
								// database's maintenance locks for this web application then ends
								// the loop, while any failure is swallowed and the whole pass,
								// including install, repeats until the deadline.
								try
								{ 
									// The DAL works against the replicator configuration database
									// under the replicator's impersonator and is disposed by the
									// using statement right after the single call.
									Brabefen.Replicator.Data.ReplicatorConfigDAL reconfigDAL = new Brabefen.Replicator.Data.ReplicatorConfigDAL(
										this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase,
										this.Replicator.Impersonator);

									//This table may only exist if we have previously started one of these upgrades.
									//First upgranding meant flag was not needed.
									using(reconfigDAL)
										reconfigDAL.RemoveDatabaseMaintenanceLocks(this.ID, null);
									// Reached only after the locks were removed without an
									// exception.
									break;
								}
								catch { }
							}

							// Only a database that exists after the loop is cached, which excludes
							// a null result from the installer and a database that never appeared
							// before the deadline.
							if (replicatorDB != null && replicatorDB.DatabaseExists)
								_replicatorContentDatabases.Add(replicatorDB.Name, replicatorDB);
						}
						finally
						{
							// Runs once for every content database, pairing with the
							// ImpersonateAdmin call at the top of the try.
							this.Replicator.Impersonator.RevertToPreviousIdentity();
						}
					}
                }
                return _replicatorContentDatabases;
            }
        }

        /// <summary>
        /// Fetches what ContentDatabases are associated with this web application.
        /// </summary>
        public SPContentDatabaseCollection ContentDatabases
        {
            get
            {
                // Returns an empty collection instead of null when the web application cannot be
                // found, so every foreach over content databases in this class simply does
                // nothing.
                if (SPWebApplication != null)
                    return SPWebApplication.ContentDatabases;
                else
                    return new SPContentDatabaseCollection();
            }
        }

        /// <summary>
        /// True when no content database carries a hook version; an empty collection also gives
        /// true. The first database with a real version ends the scan with false.
        /// </summary>
        public bool HooksRemovedFromContentDB()
        {
            bool removed = true;
            Version nullVersion = new Version(0, 0, 0, 0);
            foreach (SPContentDatabase contentDB in this.ContentDatabases)
            {
                ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);
                if (WSSContentDatabase.CurrentDBHookVersion != null && WSSContentDatabase.CurrentDBHookVersion != nullVersion)
                {
                    removed = false;
                    break;
                }
            }
            return removed;
        }

        /// <summary>
        /// Only a change from false to true matters here, because turning creation back on should
        /// let the content databases be created and upgraded on the next access.
        /// </summary>
        public override bool CreateReplicatorDBMode
        {
            get
            {
                return base.CreateReplicatorDBMode;
            }
            set
            {
                // The three caches are dropped without disposing their databases, so the next
                // access rebuilds them and runs the create/upgrade loop. A true-to-true or any
                // change to false keeps the caches.
                if (base.CreateReplicatorDBMode != value && value == true)
                {
                    // No call to uninstall because we want to preserve these databases in case we are going to
                    // install again.
                    _replicatorContentDatabases = null;
                    _replicatorSharePointDatabases = null;
                    _replicatorNonContentDatabases = null;
                }
                base.CreateReplicatorDBMode = value;
            }
        }

        /// <summary>
        /// Read live from the web application's outgoing mail settings on every call.
        /// </summary>
        public override string MailFromAddress
        {
            get
            {
                return SPWebApplication.OutboundMailSenderAddress;
            }
        }

        /// <summary>
        /// Walks from the web application to its outbound mail service instance and that instance's
        /// server address; if any link in that chain is null, a NullReferenceException results.
        /// </summary>
        public override string OutboundSMTPAddress
        {
            get
            {
                return SPWebApplication.OutboundMailServiceInstance.Server.Address;
            }
        }

        /// <summary>
        /// The farm's build version, shared by every web application in the farm rather than
        /// specific to this one.
        /// </summary>
        public override Version Version
        {
            get
            {
                return SPFarm.Local.BuildVersion;
            }
        }

        /// <summary>
        /// The response URL of the Default zone, so alternate access mappings in other zones do not
        /// affect it.
        /// </summary>
        public override string Url
        {
            get
            {
                return SPWebApplication.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
            }
        }

        /// <summary>
        /// After we add or update a publish server we need to deploy the solutions to this web app
        /// regardless of what actually was set in the UI.
        /// </summary>
        /// <param name="UpdateChildren"></param>
        internal override void postUpdate(bool UpdateChildren)
        {
            // The base update runs first; solutions are then deployed only for a server that is
            // enabled and not pending deletion, and only while DeploySolutions is true.
            base.postUpdate(UpdateChildren);

            if (!IsDeletePending)
            {
                if (Enabled)
                {
                    // keep track of web applications for solutions
                    Collection<SPWebApplication> webApps = new Collection<SPWebApplication>();
                    // deploySolution expects a collection; it holds only this web application and
                    // is also used for the log message.
                    webApps.Add(SPWebApplication);

                    // deploy solutions
                    if (this.deploysolutions)
                    {
                        // The main solution goes first, then the UI solution, whose deployment
                        // also adds a web feature to every site collection.
                        deploySolution(SolutionIds.MainWebApp, webApps);
                        deploySolution(SolutionIds.MainWebAppUI, webApps);
                    }
                }
            }
        }

        public bool DeploySolutions
        {
            get { return deploysolutions; }
            set { deploysolutions = value; }
        }

        /// <summary>
        /// Both flags must end true. The UI solution is checked only on the MSF40 major version; on
        /// any other version it counts as deployed, so only the main solution decides the result.
        /// </summary>
        public bool SolutionsDeployed()
        {
            bool mainWebAppSolDeployed = false;
            bool mainWebAppUiSolDeployed = false;
            // The delegate runs synchronously with elevated privileges; the two local flags are
            // captured by the closure and carry the answers out.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // get farm
                SPFarm farm = SPFarm.Local;

                // A solution missing from the farm store leaves its flag false.
                SPSolution mainWebAppSol = farm.Solutions[SolutionIds.MainWebApp];
                if (mainWebAppSol != null)
                {
                    Collection<SPWebApplication> webApps = mainWebAppSol.DeployedWebApplications;
                    foreach (SPWebApplication webApp in webApps)
                    {
                        // compare WebApp IDs
                        if (webApp == this.SPWebApplication)
                        {
                            // set deployed to true
                            mainWebAppSolDeployed = true;
                            break;
                        }
                    }
                }

                // Only this major version requires the UI solution to be deployed.
                if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.MSF40)
                {
                    // get deployed web apps
                    SPSolution mainWebAppUiSol = farm.Solutions[SolutionIds.MainWebAppUI];

                    if (mainWebAppUiSol != null)
                    {
                        Collection<SPWebApplication> webApps = mainWebAppUiSol.DeployedWebApplications;

                        // chech against current WebApp
                        foreach (SPWebApplication webApp in webApps)
                        {
                            // compare WebApp IDs
                            if (webApp == SPWebApplication)
                            {
                                // set deployed to true
                                mainWebAppUiSolDeployed = true;
                                // This return leaves only the anonymous delegate, not
                                // SolutionsDeployed; the result is still computed at the end.
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // For other versions the UI solution is treated as present so the final AND
                    // depends on the main solution alone.
                    mainWebAppUiSolDeployed = true;
                }
            });
            // Both flags are plain bools, so the non-short-circuit & gives the same result as &&.
            return (mainWebAppUiSolDeployed & mainWebAppSolDeployed);
        }

        /// <summary>
        /// Runs elevated. It does nothing when the solution is not in the farm store and skips
        /// deployment when this web application already has it; failures while queueing are logged,
        /// not thrown. For the UI solution, the site feature step runs whether or not the solution
        /// was already deployed.
        /// </summary>
        private void deploySolution(Guid solutionId, Collection<SPWebApplication> webApps)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // get farm
                SPFarm farm = SPFarm.Local;

                // get SPSolution of interest
                SPSolution solution = farm.Solutions[solutionId];

                if (solution != null)
                {
                    // get deployed web apps
                    Collection<SPWebApplication> deployedWebApps = solution.DeployedWebApplications;

                    // is solution deployed already?
                    bool solutionDeployed = false;
                    // Scans the web applications that already have the solution and stops at the
                    // first one that is this web application.
                    foreach (SPWebApplication webApp in deployedWebApps)
                    {
                        // compare WebApp IDs
                        if (webApp == this.SPWebApplication)
                        {
                            // set deployed to true
                            solutionDeployed = true;

                            // bail
                            break;
                        }
                    }

                    // deploy solution
                    if (solutionDeployed == false)
                    {
                        try
                        {
                            // The log line names the first entry of webApps, which here is always
                            // this web application.
                            ReplicatorException.LogException("PublishServer"
                                , ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new string[] { "Deploy " + SolutionIds.siteSolution, webApps[0].Name })
                                , ReplicatorException.Level.Information
                                , true);

                            // Schedules deployment to start now for the given web applications,
                            // with both boolean flags set true.
                            solution.Deploy(DateTime.Now, true, webApps, true);
                        }
                        catch (Exception ex)
                        {
                            // log
                            string solutionName = (solutionId == SolutionIds.MainWebApp)
                                ? SolutionIds.siteSolution : SolutionIds.siteUISolution;

                            ReplicatorException.LogException(ex, "PublishServer", ResourceText.GetString("ERR_LORVEVEXREPLICATORSOLUTIONS", new string[] { "Deploy " + solutionName }));
                        }
                    }

                    // add a WebFeature to each web in the SPWebApp to force
                    // SPWeb.PostActivatedEvent for UIJavascript solution when it deploys
                    if (solutionId == SolutionIds.MainWebAppUI)
                    {
                        // Adds a web feature to each site collection; an exception on one site is
                        // ignored so the remaining sites are still processed.
                        foreach (Site site in Sites)
                        {
                            try
                            {
                                site.addContentWebFeature();
                            }
                            catch
                            {
                                // likely an access denied or the like
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Clean up old data from a WSS database (moved, copied, and gone events mostly).
        /// </summary>
        /// <param name="CancelTheshold"></param>
        /// <param name="CleanupSize"></param>
        public override void CleanUp(short CancelTheshold, int CleanupSize)
        {
            // The base clean-up runs first; then each content database is handled under the admin
            // identity, which is reverted in the finally block even if the clean-up throws.
            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("SPPublishServer::CleanUp", "Start");

            base.CleanUp(CancelTheshold, CleanupSize);

            foreach (SPContentDatabase contentDB in this.ContentDatabases)
            {							
				try
				{
					this.Replicator.Impersonator.ImpersonateAdmin();
					ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);
					// Built straight from the SharePoint content database; only an existing
					// replicator database is cleaned, so no database is created here.
					ReplicatorDatabase replicatorDB = new ReplicatorDatabaseContent(Connection, contentDB, true);

					if (replicatorDB.DatabaseExists)
					{
						replicatorDB.CleanupSharePointEvents();
					}
				}
				finally
				{
					this.Replicator.Impersonator.RevertToPreviousIdentity();
				}
            }

            if (GeneralSettings.TraceInfo) GeneralSettings.TraceExecution("SPPublishServer::CleanUp", "End");
        }

        /// <summary>
        /// This method takes the values displayed to the user and ensures that database upgrades are controlled for the system.
        /// </summary>
        /// <param name="UpgradeHooks">Controls whether to extend the content databases with the hooks.</param>
        /// <param name="ForceUpgradeHooks">Passed on as the force flag when extending the content databases.</param>
        internal override void UpgradeDatabases(bool UpgradeHooks, bool ForceUpgradeHooks)
        {
            // For each content database, an existing replicator database is brought to the current
            // schema, optionally hooked, and cleared of stale state; a missing one is installed
            // only while the server is enabled.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SPPublishServer::UpgradeDatabases", "Start");
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SPPublishServer::UpgradeDatabases", "ContentDatabases.Count:" + this.ContentDatabases.Count);
            }

            // Unlike CleanUp and install, this loop does not switch to the admin identity.
            foreach (SPContentDatabase contentDB in this.ContentDatabases)
            {				
				ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);
				ReplicatorDatabase replicatorDB = new ReplicatorDatabaseContent(Connection, contentDB, true);

                Version previousWSSVersion = new Version();

                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("SPPublishServer::UpgradeDatabases",
                        "replicatorDB.DatabaseExists:" + replicatorDB.DatabaseExists.ToString());
                }

                //Does it need to be created or upgraded?
                if (replicatorDB.DatabaseExists)
                {
                    // Read before CreateDatabase so the stored version comes from the schema as it
                    // was before this upgrade step.
                    previousWSSVersion = replicatorDB.Version;
                    // Called on a database that already exists, so it brings the schema up to date
                    // rather than creating an empty one.
                    replicatorDB.CreateDatabase(WSSContentDatabase, false);

                    // Hooks are extended only when all three conditions hold: the server is
                    // enabled, the caller asked for it and the license allows hook mode;
                    // ForceUpgradeHooks is passed through as the force flag.
                    if (this.Enabled && UpgradeHooks && this.Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowDatabaseHooksMode))
                    {
                        extendContentDB(ForceUpgradeHooks, WSSContentDatabase, replicatorDB);
                    }

                    // cleanup, clears the status fields recorded by previous actions, should be idempotent
                    // if another upgrade is in progress adding cleanup runs potential here for:
                    // 1. LorvevexReplicatorEvents to be removed from a table
                    // 2. LorvevexSharePointQueueStates to be changed to be completed though the stored proc is recoverable.
                    // 3. Remove locks that prevent the upgrade from occuring.  If they are cleared for some reason the upgrade can fail.
                    replicatorDB.CleanupSharePointEvents();
                    // Runs after the event clean-up and before the locks for this publish server
                    // are removed, following the numbered reasons above.
                    replicatorDB.CleanupOrphanedMapFamilies();
                    replicatorDB.RemoveAllItemLocks(this.ID);
                }
                else if (this.Enabled)
                {
                    // Extends hooks but does not force creation, so it creates nothing when this
                    // server has no replication maps.
                    this.installToContentDatabase(false, true, false, WSSContentDatabase);   
                }                

                //if we don't have any classifications in the DB create the defaults.
                if (this.Classifications.Count == 0) { this.Classifications.createDefaultClassifications(); }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SPPublishServer::UpgradeDatabases", "End");
            }
        }

        /// <summary>
        /// Reads the WSS version stamped in the replicator data of the first content database only,
        /// so it assumes at least one content database exists.
        /// </summary>
        public Version InstalledOnWSSVersion
        {
            get
            {
                //WSS version is the same across all content databases, we only care about the first.
                ReplicatorDatabase replicatorDatabase = new ReplicatorDatabase(Connection, this.ContentDatabases[0].Server, this.ContentDatabases[0].Name, true);
                // The DAL is disposed by the using statement after the single read, and its result
                // is returned directly.
                ReplicatorConfigDAL dal = new ReplicatorConfigDAL(this.Replicator, replicatorDatabase);
                using (dal)
                    return dal.GetStampedWSSVersion();
            }
        }

        /// <summary>
        /// Throws a ReplicatorException listing the member URLs when a group without custom binding
        /// has BITS members and the managed path of the site at url is not among this web
        /// application's prefixes; it does nothing when no site is found for url.
        /// </summary>
        public void ManagedPathValidation(Guid replicationGroupGuid, string url)
        {
            Site webSite = null;
            try
            {
                // Any lookup failure just leaves webSite null, which skips every check below.
                webSite = this.Sites.GetSiteByURL(url);
            }
            catch { } // The url will be resolved by HPA if it is not found.

            if (webSite != null)
            {
                //Check if HPA destination managed path exists on destination servers
                string hpaRelativePath = webSite.ServerRelativeUrl;
                // The replication group is found by its GUID in this server's ReplicationGroups.
                ReplicationGroup replicationGroup = this.ReplicationGroups[replicationGroupGuid];
                String sManagedPath = String.Empty;

                // Groups that allow custom binding skip the check entirely.
                if (!replicationGroup.AllowCustomBinding)
                {
                    //Check if managed paths exists on remote servers.
                    List<String> remoteServerList = new List<string>();
                    foreach (ReplicationGroupMember serverMember in
                        replicationGroup.Members)
                    {
                        Server remoteServer = serverMember.Server;
                        // Only BITS members are checked; the managed-path test itself runs against
                        // this web application's prefixes, and each failing member's URL is
                        // collected.
                        if (remoteServer.Transport == Server.TransportMode.BITS)
                        {
                            sManagedPath = GetManagedPath(hpaRelativePath);
                            if (!ContainsManagedPath(sManagedPath))
                            {
                                remoteServerList.Add(remoteServer.URL);
                            }
                        }
                    }

                    if (remoteServerList.Count > 0)
                    {
                        string displayMsg;
                        string remoteServerString = string.Join(", ", remoteServerList.ToArray());
                        // Picks the plural suffix for the message: one server gives "", two or
                        // more give "s", with every URL joined by ", ".
                        if (remoteServerList.Count == 1)
                        {
                            displayMsg = ResourceText.GetString("MANAGED_PATH_NOT_FOUND", new string[] { "", remoteServerString });
                        }
                        else
                        {
                            displayMsg = ResourceText.GetString("MANAGED_PATH_NOT_FOUND", new string[] { "s", remoteServerString });
                        }
                        throw new ReplicatorException(displayMsg);                      
                    }
                } //dest site tier
            } //replication group is not null or absolute url detected
        }//validate destination server tiers for managed paths


        /// <summary>
        /// Returns everything before the last slash once outer slashes are removed: "/sites/team/"
        /// becomes "sites/team" and then "sites", "/a/b/c" gives "a/b", a single segment such as
        /// "/team" is returned as "team", and "/" gives "".
        /// </summary>
        public override String GetManagedPath(String siteRelativePath)
        {
            //Trim the leading '/' in the url in any case
            //If not present, it does not cause any failures
            siteRelativePath = siteRelativePath.Trim(new char[] { '/' });
            String sManagedPath = String.Empty;
            if (siteRelativePath.Contains("/"))
            {
                sManagedPath = siteRelativePath.Substring(0, siteRelativePath.LastIndexOf('/'));
            }
            else
            {
                sManagedPath = siteRelativePath;
            }
            return sManagedPath;
        }

        /// <summary>
        /// The base work runs first. With createTimerJob set and a local admin name configured, the
        /// work is handed to a timer job that is also run at once; otherwise the directories are
        /// created here, first impersonating admin and then running elevated.
        /// </summary>
        public override void AddVirtualDirectories(bool createTimerJob)
        {
            base.AddVirtualDirectories(createTimerJob);

            if (createTimerJob && !string.IsNullOrEmpty(Replicator.LocalAdminUser.Name))
            {
                // The job name includes this server's name, so each publish server has one job
                // definition; existing jobs with that name are deleted first so that only the new
                // one remains.
                string jobName = string.Format("Lorvevex Replicator Add Virtual Directories - {0}", this.Name);

                foreach (SPJobDefinition job in this.SPWebApplication.JobDefinitions)
                {
                    if (job.Name == jobName)
                    {
                        job.Delete();
                    }
                }

                ReplicatorException.LogException("AddVirtualDirectories",
                    ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new string[] { jobName, this.SPWebApplication.Id.ToString() }),
                    ReplicatorException.Level.Information,
                    true);


                AddVirtualDirectoriesTimerJob t = new AddVirtualDirectoriesTimerJob(
                    this.SPWebApplication,
                    jobName,
                    this.Description,
                    PackageDataPath,
                    PackageDataPath,
                    RemoteUserName,
                    RemotePassword,
                    Replicator.LocalAdminUser.Name,
                    Replicator.LocalAdminUser.Password);

                // Update saves the job definition to the farm before Execute runs it in this
                // process, passing Guid.Empty as its target.
                t.Title = jobName;
                t.Update();
                t.Execute(Guid.Empty);
            }
            else
            {
                // Impersonation starts before the try, and the finally block reverts it whatever
                // the elevated delegate does.
                this.Replicator.Impersonator.ImpersonateAdmin();
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // delete any existing first
                        Lorvevex.Replicator.Features.WEBMaintenance wm = new Lorvevex.Replicator.Features.WEBMaintenance();
                        // Repeats the work for every IIS zone of the web application, identified
                        // by its server comment, on the local machine.
                        foreach (KeyValuePair<SPUrlZone, SPIisSettings> iisSetting in this.SPWebApplication.IisSettings)
                        {

                            // Ignore any existing directories of the same name for each result.
                            String serverComment = string.Empty;
                            SPIisSettings si = iisSetting.Value;
                            serverComment = si.ServerComment;

                            try
                            {
                                // Deletion errors are ignored so that a directory that does not
                                // exist does not block the create that follows; a failing create
                                // is not caught and stops the zones still left.
                                wm.DeleteVirtualDirectory(Environment.MachineName, serverComment, "_layouts/Lorvevex/Replicator/Export");
                            }
                            catch { }

                            // create resource for Single HTTP Requests
                            wm.CreateVirtualDirectory(Environment.MachineName, serverComment, "_layouts/Lorvevex/Replicator/Export", PackageDataPath, RemoteUserName, RemotePassword);

                            try
                            {
                                wm.DeleteVirtualDirectory(Environment.MachineName, serverComment, "_layouts/Lorvevex/Replicator/Import");
                            }
                            catch { }

                            // create bits upload resources
                            wm.CreateBITSUploadDirectory(Environment.MachineName, serverComment, "_layouts/Lorvevex/Replicator/Import", PackageDataPath, RemoteUserName, RemotePassword);
                        }
                    });
                }
                finally
                {
                    this.Replicator.Impersonator.RevertToPreviousIdentity();
                }
            }
        }

        /// <summary>
        /// Deletes any earlier job with the same name and then queues a one-time timer job; unlike
        /// AddVirtualDirectories it never runs the work in this process.
        /// </summary>
        public void RemoveVirtualDirectories()
        {
            string jobName = string.Format("Lorvevex Replicator Remove Virtual Directories - {0}", this.Name);
            // Reads the cached field directly rather than the SPWebApplication property, so the
            // web application must already have been resolved.
            foreach (SPJobDefinition job in this._webApplicaiton.JobDefinitions)
            {
                if (job.Name == jobName)
                {
                    job.Delete();
                }
            }

            ReplicatorException.LogException("RemoveVirtualDirectories",
                ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new string[] { jobName, this.SPWebApplication.Id.ToString() }),
                 ReplicatorException.Level.Information,
                true);

            RemoveVirtualDirectoriesTimerJob t = new RemoveVirtualDirectoriesTimerJob(
                this.SPWebApplication,
                jobName,
                this.Description,
                Replicator.LocalAdminUser.Name,
                Replicator.LocalAdminUser.Password);

            try
            {
                // Allows updates on the current request's web while the job is saved; outside a
                // web request there is no current context and the exception is swallowed.
                SPContext.Current.Web.AllowUnsafeUpdates = true;
            }
            catch { }

            // The job runs no earlier than 15 seconds from now, for example a call at 10:00:00
            // schedules it for 10:00:15.
            SPOneTimeSchedule job_schedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(15));
            t.Title = jobName;
            t.Schedule = job_schedule;
            t.Update();

            try
            {
                // Restores the flag after Update, again ignoring failures when there is no current
                // context.
                SPContext.Current.Web.AllowUnsafeUpdates = false;
            }
            catch { }
        }

        /// <summary>
        /// Extends a content datbase with our scripts.
        /// </summary>
        /// <param name="replicatorDB"></param>
        private void extendContentDB(bool Force, ContentDatabase contentDatabase, ReplicatorDatabase replicatorDB)
        {
			// Adds the hooks named after the replicator database, waits one second, then stamps
			// the current SharePoint version into the replicator database; the stamp comes last so
			// it is written only after ExtendDB returned without an exception.
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("SPPublishServer::ExtendContentDB", "Start");
			}
			
			contentDatabase.ExtendDB(replicatorDB.Name, Force);

			//Even when complete, SharePoint still needs a second to think
			Thread.Sleep((int)TimeSpan.FromSeconds(1).TotalMilliseconds); 
			replicatorDB.stampVersion(this.Replicator.WSSVersionInfo.Version);

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("SPPublishServer::ExtendContentDB", "End");
            }
        }

        /// <summary>
        /// This removes the internal scripts from all WSS content databases and the Replicator is deactivated elsewhere.
        /// </summary>
        /// <param name="IncludeReplicator">Controls whether to remove all augmented scripting from the content database that is also needed for Lorvevex
        /// to work.</param>
        private void uninstallFromAllWSSDBs(bool IncludeReplicator)
        {
            // The configuration database is always unextended, whatever IncludeReplicator says;
            // content databases lose their hooks only when it is true, while item locks of this
            // publish server are removed from every replicator database that exists.
            ReplicatorWriteVerbose.WriteVerbose("Disable Replicator on all content Databases");
			
			//Remove the Replicator hook from the SharePoint content DB
			//Also, remove any Replicator hook activities from the SharePoint Configuration DB
			this.Replicator.SharePointConfigDatabase.UnextendDB();

            foreach (SPContentDatabase contentDB in this.ContentDatabases)
            {
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Content Database Name '{0}'", contentDB.Name));

                ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);

                if (IncludeReplicator)
                {
                    // UnextendDB runs before its touch-up step, and both run for each content
                    // database.
                    WSSContentDatabase.UnextendDB();
                    WSSContentDatabase.UnextendDBTouchup();
                }

                // did the unextending process locks to remove?
                ReplicatorDatabase replicatorDB = new ReplicatorDatabaseContent(Connection, contentDB, true);
                if (replicatorDB.DatabaseExists)
                {
                    // Lock removal runs elevated and only where the replicator database exists, so
                    // no database is created here.
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        replicatorDB.RemoveAllItemLocks(this.ID);
                    });

                }
            }
        }

        /// <summary>
        /// Internal entry point that never forces the hook extension.
        /// </summary>
        internal void InstallToAllWSSDBs(bool ExtendContentDatabase)
        {
            installToAllWSSDBs(ExtendContentDatabase, false);
        }

        /// <summary>
        /// Writes the internal table, procedures, and hooks to the WSS database.
        /// </summary>
        protected void installToAllWSSDBs(bool ExtendContentDatabase, bool Force)
        {
            // Each content database is installed under the admin identity, which is reverted in
            // the finally block even when one install throws and stops the loop.
            ReplicatorWriteVerbose.WriteVerbose("Enable Replicator on all content Databases");
            foreach (SPContentDatabase contentDB in this.ContentDatabases)
            {
                ReplicatorWriteVerbose.WriteVerbose(string.Format("Content Database Name '{0}'", contentDB.Name));
				try
				{
					this.Replicator.Impersonator.ImpersonateAdmin();
					ContentDatabase WSSContentDatabase = new ContentDatabase(contentDB, this.Replicator.EnableConnectionPooling);
					// ForceCreateDB is false, so databases for a server with no maps are not
					// created.
					installToContentDatabase(false, ExtendContentDatabase, Force, WSSContentDatabase);
				}
				finally
				{
					this.Replicator.Impersonator.RevertToPreviousIdentity();
				}
            }
        }

        /// <summary>
        /// Wraps the SharePoint content database in a replicator database object and delegates to
        /// the overload below.
        /// </summary>
        internal ReplicatorDatabase installToContentDatabase(bool ForceCreateDB, bool ExtendContentDatabase, bool ForceExtend, ContentDatabase contentDatabase)
        {
            ReplicatorDatabaseContent replicatorDB = new ReplicatorDatabaseContent(Connection, contentDatabase, true);
            return installToContentDatabase(ForceCreateDB, ExtendContentDatabase, ForceExtend, replicatorDB);
        }

        /// <summary>
        /// Creates a database with the give name.
        /// </summary>
        internal ReplicatorDatabase installToContentDatabase(bool ForceCreateDB, bool ExtendContentDatabase, bool ForceExtend, ReplicatorDatabaseContent ReplicatorDB)
        {
            // Returns null when there is nothing to install, otherwise the passed database after
            // it was created or upgraded and, if asked for and licensed, hooked.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PublishServer::InstallToContentDatabase", "Start");
            }

            // quick test to see if we have any Replicator objects to install
            if (!ReplicatorDB.DatabaseExists && !ForceCreateDB && this.Connection.FetchMapsByEntityContainer(this.Entity).Count == 0)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PublishServer::InstallToContentDatabase",
                        "No web apps enabled so no databases created.");
                }

                // no Replicator setup for this database so don't create anything
                return null;
            }

            // A missing database is created; an existing one whose version is not compatible is
            // upgraded by the same call.
            if (ReplicatorDB.DatabaseExists == false || ReplicatorDB.IsCompatibleVersion == false)
            {
                // Create (or complete an upgrade that just finished installing via MSI when this method is call by upgradeDatabases).
                ReplicatorDB.CreateDatabase(ReplicatorDB.ContentDatabase, false);

                //configDB and contentDB need to have dbo require same account.
                this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase.AddDBOwnerFromExistingDatabase(ReplicatorDB.ContentDatabase);
            }

            // Extension also needs the hook-mode license feature; without it the database is still
            // created but left unhooked.
            if (ExtendContentDatabase == true && this.Replicator.License.IsEnabledFeature(LicenseFeatureType.AllowDatabaseHooksMode))
            {
                // Update the current database (from InstallToAllWSSDBs).
                extendContentDB(ForceExtend, ReplicatorDB.ContentDatabase, ReplicatorDB);
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PublishServer::InstallToContentDatabase", "End");
            }

            return ReplicatorDB;
        }

        /// <summary>
        /// Deletes an existing PublishServer from it's parent collection.
        /// </summary>
        public override void Delete()
        {
            // Hooks and virtual directories are removed only for a server that IsValid accepts;
            // the base deletion always runs.
            if (this.IsValid)
            {
                uninstallFromAllWSSDBs(true);
                RemoveVirtualDirectories();
            }

            base.Delete();
        }

        /// <summary>
        /// This method clears up the mess if an engine crashes or generally terminates during
        /// processing of a package.
        /// </summary>
        /// <param name="EngineName"></param>
        internal override void clearPackageProcessingForAnEngine(string EngineName)
        {
            // Turning creation off makes a first build of ReplicatorContentDatabases list existing
            // databases only. If the old value was true, restoring it is a false-to-true change,
            // so the setter drops the caches and the next access rebuilds them.
            bool oldSetting = this.CreateReplicatorDBMode;
            this.CreateReplicatorDBMode = false;

			// Each engine's processing state is cleared in every cached content database, with one
			// DAL per database disposed right after the call.
			foreach (ReplicatorDatabase db in this.ReplicatorContentDatabases.Values)
			{
				ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, db);
				using (reDAL)
					reDAL.ClearPackageProcessingForAnEngine(EngineName);
			}

            this.CreateReplicatorDBMode = oldSetting;
        }

        /// <summary>
        /// Recompresses the zip files of a list into the cache data stream.
        /// </summary>
        /// <param name="CacheDataStream"></param>
        /// <param name="WebUrl"></param>
        /// <param name="ListName"></param>
        protected override void consumeList(System.IO.FileStream CacheDataStream, string WebUrl, string ListName)
        {
            // The base work runs first; the list is read only when both WebUrl and ListName are
            // non-empty, and the SPSite and SPWeb are disposed by the using blocks.
            base.consumeList(CacheDataStream, WebUrl, ListName);

            if (WebUrl != string.Empty && ListName != string.Empty)
            {
                using (SPSite site = new SPSite(WebUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        ReplicatorListEntity list = null;
                        // Any failure while wrapping the list, including a missing list name, is
                        // reported as the same ReplicatorException.
                        try
                        {
                            list = new ReplicatorListEntity();
                            list.SetSPList(null, web.Lists[ListName]);
                        }
                        catch
                        {
                            throw new ReplicatorException("List does not exist.");
                        }
                        consumeFolder(CacheDataStream, list.GetSPList().RootFolder);
                    }
                }
            }
        }
        
        /// <summary>
        /// Walks depth-first: every file of a folder is handled before its subfolders, and each
        /// subfolder is fully processed before the next.
        /// </summary>
        protected void consumeFolder(FileStream CacheDataStream, Microsoft.SharePoint.SPFolder Folder)
        {
            foreach (SPFile File in Folder.Files)
            {
                consumeSPFile(CacheDataStream, File);
            }

            foreach (SPFolder subFolder in Folder.SubFolders)
            {
                consumeFolder(CacheDataStream, subFolder);
            }
        }

        /// <summary>
        /// Reads the whole file into memory, then writes recompressed content to the cache stream
        /// only for zip-named files when zip optimisation is enabled; other files are read but
        /// produce no output.
        /// </summary>
        protected void consumeSPFile(FileStream CacheDataStream, Microsoft.SharePoint.SPFile File)
        {
            byte[] fileContents = new byte[File.Length];
            fileContents = File.OpenBinary();

            if (ZipHelper.isZipCompressedFile(File.Name) && this.Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing)
            {
                using (MemoryStream mem = new MemoryStream(fileContents))
                {
                    ZipHelper.RecompressFile(mem, CacheDataStream, 0);
                }
            }
        }

        /// <summary>
        /// Get the Site from the Destination URL.
        /// </summary>
        /// <param name="DestinationURL"></param>
        /// <param name="SiteID"></param>
        /// <param name="RemainingURL"></param>
        /// <returns></returns>
        public Site DetermineSite(string DestinationURL, Guid SiteID, out string RemainingURL)
        {
            // Resolves the site collection for an inbound URL and returns the part of that URL
            // after the site. RemainingURL starts as the full destination URL and is shortened
            // only if a known site prefix matches.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Inbound Work Item", "Start DetermineSite - DestinationURL=" + DestinationURL + " SiteID=" + SiteID.ToString());
                GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite - PublisServerUrl=" + this.Url);
                GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite - PublisServerID=" + this.ID.ToString());
            }
  
            RemainingURL = DestinationURL;
            Site webSite = null;
            // Without a site ID the URL decides; a found site supplies its ID so the ID lookup
            // below returns the same site from the collection.
            if (SiteID == Guid.Empty)
            {
                try
                {
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Inbound Work Item", "Start this.Sites.GetSiteByURL");
                    }

                    webSite = this.Sites.GetSiteByURL(DestinationURL);
                    if (webSite != null)
                    {
                        SiteID = webSite.ID;
                    }

                    if (GeneralSettings.TraceInfo)
                    {
                        if (webSite != null)
                        {
                            GeneralSettings.TraceExecution("Inbound Work Item", "Found Site By Url SiteURL" + webSite.Url + " , SiteID=" + webSite.ID.ToString());
                        }
                        GeneralSettings.TraceExecution("Inbound Work Item", "End this.Sites.GetSiteByURL");
                    }
                }
                catch (FileNotFoundException)
                {
                    string error = ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", "'" + DestinationURL);
                    if (!DestinationURL.Equals(RemainingURL))
                    {
                        error += "' '" + RemainingURL + "'";
                    }
                    throw new ReplicatorException(error, false, false);
                }
            }
            try
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite - Start Sites[SiteID]=" + SiteID.ToString());
                    GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite - Sites Count=" + this.Sites.Count.ToString());
                }

                // Any exception from the ID lookup is only traced; the null check afterwards turns
                // a failed lookup into the thrown error.
                if (SiteID != Guid.Empty)
                {
                    webSite = this.Sites[SiteID];
                }
         
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite - End Sites[SiteID]=" + SiteID.ToString());
                }
            }
            catch (Exception ex)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("Inbound Work Item", "DetermineSite ERROR=" + ex.Message.ToString());
                } 
          
            }

            if (webSite == null)
            {
                throw new ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_SITE_COLLECTION", "'" + DestinationURL + "' '" + RemainingURL + "'") + "SiteID=" + SiteID.ToString());
            }

            // remove the relative URL for the url for this web application.
            if (RemainingURL.ToUpper().StartsWith(webSite.Url.ToUpper()))
            {
                RemainingURL = RemainingURL.Remove(0, webSite.Url.Length);
            }
            else if (RemainingURL.ToUpper().StartsWith(webSite.ServerRelativeUrl.ToUpper()))
            {
                RemainingURL = RemainingURL.Remove(0, webSite.ServerRelativeUrl.Length);
            }
            else
            {              
                // Check to see if the URL starts with an alternate URL path
                foreach (SPAlternateUrl alternateURL in webSite.SPSite.WebApplication.AlternateUrls)
                {
                    string alternateURLString = alternateURL.IncomingUrl + webSite.ServerRelativeUrl;
                    if (RemainingURL.ToUpper().StartsWith(alternateURLString.ToUpper()))
                    {
                        RemainingURL = RemainingURL.Remove(0, alternateURLString.Length);
                        break;
                    }
                }
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Inbound Work Item", "End DetermineSite");
            }

            return webSite;
        }

        /// <summary>
        /// Casts the site's entity; an entity of another type causes an InvalidCastException.
        /// </summary>
        public ReplicatorSiteEntity DetermineSPSite(string DestinationURL, Guid SiteID, out string RemainingURL)
        { return (ReplicatorSiteEntity)this.DetermineSite(DestinationURL, SiteID, out RemainingURL).Entity; }

        /// <summary>
        /// Returns true once any check proves admin rights: full-mask permission, site-admin flag,
        /// a direct Administrator role assignment, or membership of a group holding that role. Any
        /// exception outside the inner try blocks reaches the outer catch and keeps the result
        /// false.
        /// </summary>
        protected override bool isAdminUser(string User, ReplicatorWebEntity Web)
        {
            bool isAdmin = false;

            SPWeb WSSWeb = null;
            try
            {
                //Get the SharePoint objects.
                WSSWeb = Web.GetSPWeb();
                // For a portal member web, the checks run against the root web of its site
                // collection.
                if (WSSWeb.PortalMember)
                {
                    WSSWeb = WSSWeb.Site.RootWeb;
                }

                ReplicatorUserEntity tempUser = new ReplicatorUserEntity();
                tempUser.SetSPUser(Web.ParentSite, User);

                // Determine by being a site admin
                SPRoleDefinition siteAdmin = WSSWeb.RoleDefinitions.GetByType(SPRoleType.Administrator);
                SPUser admin = null;

                try
                {
                    // FindUser needs an operations host; this one wraps the current connection.
                    DummyOperationsHost host = new DummyOperationsHost(Connection);

                    ReplicatorUserEntity fetchedUser = tempUser.FindUser(host, Web, false, false, false, false);
                    admin = fetchedUser.GetSPUser();
                    try
                    {
                        if (WSSWeb.DoesUserHavePermissions(admin.LoginName, SPBasePermissions.FullMask))
                        {
                            isAdmin = true;
                        }
                    }
                    catch { }

                    // Checked even when the permission test already succeeded; either check alone
                    // is enough.
                    if (admin.IsSiteAdmin)
                    {
                        isAdmin = true;
                    }
                }
                catch { }

                // If we have not found some validation for the admin, then test the roles
                // to see if the user is a Site Administrator.
                if (!isAdmin && admin != null)
                {
                    // Get roles assigned to user.
                    try
                    {
                        SPRoleAssignment role = WSSWeb.RoleAssignments.GetAssignmentByPrincipal(admin);
                        foreach (SPRoleDefinition rd in role.RoleDefinitionBindings)
                        {
                            if (rd == siteAdmin)
                            {
                                isAdmin = true;
                                break;
                            }
                        }
                    }
                    catch { } // no assignment found.  Test groups.

                    // Get the groups for validation
                    if (!isAdmin)
                    {
                        // For each group holding the Administrator role, the user must also be a
                        // member; a group the user is not in ends only that group's scan. An
                        // exception here, such as a group without an assignment, ends the whole
                        // check with false.
                        foreach (SPGroup g in WSSWeb.Groups)
                        {
                            SPRoleAssignment role = WSSWeb.RoleAssignments.GetAssignmentByPrincipal(g);
                            foreach (SPRoleDefinition r in role.RoleDefinitionBindings)
                            {
                                if (r == siteAdmin)
                                {
                                    if (g.Users[admin.LoginName] == null)
                                    {
                                        break;
                                    }
                                    
                                    isAdmin = true;
                                    break;
                                }
                            }

                            if (isAdmin)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
            return isAdmin;
        }

        /// <summary>
        /// Gets the information required when we have only one web to work with, and we want
        /// to access the site differently.
        /// </summary>
        /// <param name="CurrentUser"></param>
        /// <param name="WebURL"></param>
        /// <param name="SiteID"></param>
        /// <param name="WebID"></param>
        /// <param name="WebTitle"></param>
        public void GetVirtualServerSingleWebSiteInfo(string CurrentUser, string WebURL, out Guid SiteID, out Guid WebID, out string WebTitle)
        {
            // Out parameters cannot be used inside an anonymous method, so results go through
            // these locals and are copied out after the delegate returns.
            Guid localSiteID = Guid.Empty;
            Guid localWebID = Guid.Empty;
            string localWebTitle = string.Empty;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                
                // The web is looked up by URL under elevated privileges; a null result means the
                // URL does not belong to this server.
                ReplicatorWebEntity web = (ReplicatorWebEntity)Connection.FetchEntityByURL(null, WebURL, LogicalContainerType.WebSite, false);

                if (web != null)
                {
                    // A non-admin user gets an exception rather than empty IDs; exceptions thrown
                    // inside the delegate reach the caller, and the out parameters are then left
                    // unassigned.
                    bool isAdmin = isAdminUser(CurrentUser, web);
                    if (isAdmin)
                    {
                        localSiteID = web.ParentSite.EntityId;
                        localWebID = web.EntityId;
                        localWebTitle = web.Title;                        
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString("USR_NOT_SITE_ADMIN") + " '" + WebURL + "'");
                    }
                }
                else
                {
                    throw new ReplicatorException(ResourceText.GetString("ERR_WRONG_SERVER", new string[] { WebURL }));
                }
            });

            SiteID = localSiteID;
            WebID = localWebID;
            WebTitle = localWebTitle;
        }

        /// <summary>
        /// Records a lock for a user event in the replicator database of the given site. For event
        /// type 300 the passed name is stored; for any other type the user's ID replaces it,
        /// falling back to the name if the user is null or reading its ID throws.
        /// </summary>
        internal void AddItemLock(ReplicationPackageEvent Event, Server Server, Site Site, SPUser User, String UserName, bool IgnoreEvent, bool ForceAdded)
        {
            Guid siteID = Site.ID;
            String userToUse = UserName;

            //Was it a user security or a user name security event?
            if (Event.EventType != 300)
            {
                try
                {
                    // we need the SPMembership objonce we are running with elevated privelege (on the database level)
                    try
                    {
                        userToUse = User.ID.ToString();
                    }
                    catch { }
                }
                catch { }
            }

            ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, getReplicatorDatabase(Site));
            using (reDAL)
            {
                ReplicationMap rmap = null;
                try { rmap = Event.ReplicationMap; }
                catch { }
                // The lock is recorded under the package's local family ID rather than under the
                // event's replication map.
                Guid familyID = Event.ReplicationPackage.LocalFamilyId;
				
				//This is an adaptive event and should _always_ get replicated
				if (Event.ReplicationPackage.Adaptive)
				{
					IgnoreEvent = true;
				}

                // All three origin fields and the queue set name are copied from the event as they
                // are.
                reDAL.AddItemLock(familyID, Event.EventID, Event.EventType, this.ID, Server.ServerID,
                   siteID, userToUse, IgnoreEvent,
                   Event.OriginEventID, Event.OriginEventCaptureTime,
                   Event.OriginWebApplicationName, Event.QueueSetName, ForceAdded);
            }
        }

        /// <summary>
        /// For event type 500 the group name is stored; for any other type the group's ID is used,
        /// so a non-null Group is then needed.
        /// </summary>
        internal void AddItemLock(ReplicationPackageEvent Event, Server Server, Site Site, SPGroup Group, String GroupName, bool IgnoreEvent, bool ForceAdded)
        {
            Guid siteID = Site.ID;
            String groupToUse = string.Empty;

            if (Event.EventType == 500)
            {
                groupToUse = GroupName;
            }
            else
            {
                // we need the SPMembership objonce we are running with elevated privelege (on the database level)
                groupToUse = Group.ID.ToString();
            }

            ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, getReplicatorDatabase(Site));
            using (reDAL)
            {
                ReplicationMap rmap = null;
                try { rmap = Event.ReplicationMap; }
                catch { }
                Guid familyID = Event.ReplicationPackage.LocalFamilyId;

				//This is an adaptive event and should _always_ get replicated
				if (Event.ReplicationPackage.Adaptive)
				{
					IgnoreEvent = true;
				}

                reDAL.AddItemLock(familyID, Event.EventID, Event.EventType, this.ID, Server.ServerID,
                   siteID, groupToUse, IgnoreEvent,
                   Event.OriginEventID, Event.OriginEventCaptureTime,
                   Event.OriginWebApplicationName, Event.QueueSetName, ForceAdded);
            }
        }

        /// <summary>
        /// Keyed by web ID rather than site ID; type 400 stores the role title and any other type
        /// stores the role's ID. The database is that of the web's site collection.
        /// </summary>
        internal void AddItemLock(ReplicationPackageEvent Event, Server Server, Web Web, SPRole Role, String RoleTitle, bool IgnoreEvent, bool ForceAdded)
        {
            Guid webID = Web.ID;
            String roleToUse = string.Empty;

            if (Event.EventType == 400)
            {
                roleToUse = RoleTitle;
            }
            else
            {
                // we need the SPMembership objonce we are running with elevated privelege (on the database level)
                roleToUse = Role.ID.ToString();
            }

            ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, getReplicatorDatabase(Web));
            using (reDAL)
            {
                ReplicationMap rmap = null;
                try { rmap = Event.ReplicationMap; }
                catch { }
                Guid familyID = Event.ReplicationPackage.LocalFamilyId;				

				//This is an adaptive event and should _always_ get replicated
				if (Event.ReplicationPackage.Adaptive)
				{
					IgnoreEvent = true;
				}
				
                reDAL.AddItemLock(familyID, Event.EventID, Event.EventType, this.ID, Server.ServerID,
                   webID, roleToUse, IgnoreEvent,
                   Event.OriginEventID, Event.OriginEventCaptureTime,
                   Event.OriginWebApplicationName, Event.QueueSetName, ForceAdded);
            }
        }

        /// <summary>
        /// For event types 100 and 101 the lock is keyed by the parent web's ID and the list title;
        /// for any other type it is keyed by the list's own ID with an empty name. EventTypeId, not
        /// the event's own type, is written.
        /// </summary>
        public void AddItemLock(ReplicationPackageEvent Event, Server Server, Guid SiteId, ReplicatorListEntity List, bool IgnoreEvent, int EventTypeId, bool ForceAdded)
        {
            SPWeb WSSWeb = List.ParentWeb.GetSPWeb();
            SPSite WSSSite = WSSWeb.Site;
            Guid id = Guid.Empty;
            string name = string.Empty;

            if (EventTypeId == 100 || EventTypeId == 101)
            {
                id = WSSWeb.ID;
                name = List.Title;
            }
            else
            {
                id = List.EntityId;
            }

            // The database is chosen from SiteId, so an empty or unknown ID writes to the
            // configuration database.
            ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, getReplicatorDatabase(SiteId));
            using (reDAL)
            {
                ReplicationMap rmap = null;
                try { rmap = Event.ReplicationMap; }
                catch { }
                Guid familyID = Event.ReplicationPackage.LocalFamilyId;

				//This is an adaptive event and should _always_ get replicated
				if (Event.ReplicationPackage.Adaptive)
				{
					IgnoreEvent = true;
				}

                reDAL.AddItemLock(familyID, Event.EventID, EventTypeId, this.ID, Server.ServerID,
                   id, name, IgnoreEvent,
                   Event.OriginEventID, Event.OriginEventCaptureTime,
                   Event.OriginWebApplicationName, Event.QueueSetName, ForceAdded);
            }
        }

        /// <summary>
        /// Gets the urls of all the site collections under this publish server.
        /// </summary>
        /// <param name="CurrentUser"></param>
        /// <returns></returns>
        public string[] GetVirtualServerSiteInfo(string CurrentUser)
        {
            // Runs elevated and returns the absolute URL of every site collection in Sites, in
            // collection order.
            ArrayList sites = new ArrayList();

            SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    foreach (Site site in this.Sites)
                    {
                        sites.Add(site.SPSite.Url);
                    }
                });
            return (string[])sites.ToArray(typeof(string));
        }

        /// <summary>
        /// Gets the id of the site collection at the given relative url under this publish server.
        /// </summary>
        /// <param name="RelativeSiteURL"></param>
        /// <returns></returns>
        public Guid GetVirtualServerSingleSiteInfo(string RelativeSiteURL)
        {
            // Returns the ID only when the site collection root URL matches the resolved path
            // exactly, ignoring case; any other outcome throws.
            Guid siteID = Guid.Empty;
            string fullPath=null;

            try
            {
                fullPath = GetAbsoluteSiteCollectionPath(RelativeSiteURL);
                // Opening an SPSite with a deeper URL resolves to the containing site collection,
                // so "/sites/team/sub" opens "/sites/team", whose URL fails the comparison and
                // leads to the SITE_DNE error.
                using (SPSite site = new SPSite(fullPath))
                {
                    if (site.Url.ToUpper() == fullPath.ToUpper())
                        siteID = site.ID;
                }
            }
            catch { }

            if (siteID == Guid.Empty)
            {
                // A failure to build the path leaves fullPath null, and the message is then
                // formatted with null.
                throw new ReplicatorException(ResourceText.GetString("SITE_DNE", new string[] { fullPath }));
            }

            return siteID;
        }

        /// <summary>
        /// After the base save, an enabled server is installed and hooked on every content
        /// database, while a disabled one is unhooked; a save of state only, or a server pending
        /// deletion, skips both.
        /// </summary>
        protected override void handleDatabaseSaveState()
        {
            base.handleDatabaseSaveState();

            if (_saveStateOnly == false && IsDeletePending == false)
            {
                if (this.Enabled)
                {
                    // Update the databases to conform to the schema if it is needed.  This won't do
                    // anything of its own accord anymore.  Removing will.
                    InstallToAllWSSDBs(true);
                }
                else
                {
                    uninstallFromAllWSSDBs(true);

                    // Do not delete the virtual directories for new publish servers.
                    if (base.IsNewRow == false)
                    {
                        RemoveVirtualDirectories();
                    }
                }
            }
        }

        /// <summary>
        /// Gets all the webs a user has access to under this publish server.
        /// </summary>
        /// <param name="CurrentUser"></param>
        /// <returns></returns>
        public string[] GetVirtualServerWebSiteInfo(string CurrentUser)
        {
            // Runs elevated and lists every web, across all site collections, for which
            // isAdminUser accepts the user: server-relative URLs for path-based site collections
            // and full URLs for host-named ones.
            ArrayList webs = new ArrayList();

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                foreach (Site site in this.Sites)
                {
                    if (site != null)
                    {
                        // Makes access-denied conditions surface as exceptions in this loop
                        // instead of being handled by SharePoint itself.
                        site.SPSite.CatchAccessDeniedException = false;
                        foreach (Web webEntity in site.AllWebs)
                        {
                            bool isAdmin = isAdminUser(CurrentUser, (ReplicatorWebEntity)webEntity);
                            if (isAdmin)
                            {
                                String relativeOrFullURLPath = webEntity.ServerRelativeUrl;

                                if (site.SPSite.HostHeaderIsSiteName)
                                    relativeOrFullURLPath = webEntity.Url;

                                webs.Add(relativeOrFullURLPath);
                            }
                        }
                    }
                    if (GeneralSettings.TraceVerbose) GeneralSettings.TraceExecution("GetVirtualServerWebSiteInfo", "GC.Collect", "Before");
                    // Forces a garbage collection after each site collection to release the
                    // objects built while walking its webs.
                    GC.Collect();
                    if (GeneralSettings.TraceVerbose) GeneralSettings.TraceExecution("GetVirtualServerWebSiteInfo", "GC.Collect", "After");
                }
            });

            return (string[])webs.ToArray(typeof(string));
        }

        /// <summary>
        /// If the data tables in the content databases for this webApplication are not compatible with the
        /// version of SP WSS this really needs to no go.
        /// </summary>
        /// <returns></returns>
        public bool DoSPContentSchemasMatchSPVersion()
        {
            // Logs every content database that still needs a SharePoint upgrade, not just the
            // first, and returns false if at least one does.
            SPContentDatabaseCollection contentDatabases = this.SPWebApplication.ContentDatabases;
            bool invalidSchemaFound = false;

            // Ensure all content databases are up to date.
            foreach (SPContentDatabase contentDB in contentDatabases)
            {
                if (contentDB.NeedsUpgrade == true)
                {
                    ReplicatorException.LogException(ResourceText.GetString("ERR_SP_CONTENT_DBS_NEED_UPGRADE",
                        new string[] { contentDB.Name }),
                    ReplicatorException.Level.Error,
                    true);
                    invalidSchemaFound = true;
                }
            }

            return !invalidSchemaFound;
        }

        /// <summary>
        /// Exact, case-sensitive match against the names of the web application's managed paths, so
        /// "sites" from GetManagedPath("/sites/team") matches a prefix named "sites"; a missing web
        /// application gives false.
        /// </summary>
        public override bool ContainsManagedPath(string managedPath)
        {
            if (this.SPWebApplication == null) { return false; }

            foreach (SPPrefix uri in this.SPWebApplication.Prefixes)
            {
                if (managedPath == uri.Name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The base update's return value is discarded; the result counts only rows updated in the
        /// content databases.
        /// </summary>
        public override int UpdatePackageProcessedDetails(Guid VirtualServerId, string SequenceKey,
            long newLastProcessedSequenceNumber, long newNextSequencenumber)
        {
            // Updates the processed details of this package to 
            // the Last Processed and Next Sequence Number.
            base.UpdatePackageProcessedDetails(VirtualServerId, SequenceKey, newLastProcessedSequenceNumber, newNextSequencenumber);

            // Search the content databases for the updated package.
            // Use a collated set to ensure that we're going to try to write any records that
            // this web app is missing.  
            List<ReplicatorDatabase> dbsToTry = new List<ReplicatorDatabase>();
            // Reading ReplicatorContentDatabases may build the cache on first use, which can
            // create or upgrade databases.
            foreach (ReplicatorDatabase parent in this.ReplicatorContentDatabases.Values)
            {
                dbsToTry.Add(parent);
            }

            int count = 0;
            foreach (ReplicatorDatabase childReplicatorDB in dbsToTry)
            {
				ReplicationPackagesDAL reDAL = new ReplicationPackagesDAL(this.Replicator, childReplicatorDB);
				using (reDAL)
					count += reDAL.UpdatePackageProcessedDetails(VirtualServerId, SequenceKey, newLastProcessedSequenceNumber, newNextSequencenumber);
                
                // Stops at the first database that reports updated rows, so at most one content
                // database is changed once a match is found.
                if (count > 0)
                {
                    // Found that GUID in one of our databases.  Done.
                    break;
                }
            }
            return count;
        }

        /// <summary>
        /// Resolves through the web's site collection ID, so a web shares its site's database.
        /// </summary>
        internal ReplicatorDatabase getReplicatorDatabase(Web Web)
        {
            return getReplicatorDatabase(Web.Site.ID);
        }

        internal ReplicatorDatabase getReplicatorDatabase(Site Site)
        {
            return getReplicatorDatabase(Site.ID);
        }

        /// <summary>
        /// An empty site ID or one not found in Sites gives the configuration database; otherwise
        /// the site's own replicator database is returned.
        /// </summary>
        internal override ReplicatorDatabase getReplicatorDatabase(Guid SiteID)
        {
            if (SiteID == Guid.Empty)
            {
                return this.ReplicatorConfigDatabase;
            }
            else
            {
                Site SPSite = Sites[SiteID];
                if (SPSite == null)
                {
                    return this.ReplicatorConfigDatabase;
                }
                else
                {
                    return Sites[SiteID].ReplicatorDatabase;
                }
            }
        }	

        public override void MoveEvent(Event sharePointEvent)
        {
            // The event is moved in the replicator database of its site, or in the configuration
            // database when its SiteID is empty or unknown.
            ReplicationObjectsDAL reDAL = new ReplicationObjectsDAL(this.Replicator, getReplicatorDatabase(sharePointEvent.SiteID));
            using (reDAL)
            {
                reDAL.MoveEvent(sharePointEvent);
            }
        }

        /// <summary>
        /// Treats EntityID first as a numeric user ID and then as a login name. "17" tries ID 17
        /// and then the login "17"; "0" or any non-number skips the ID lookup. Returns null when
        /// neither finds a user.
        /// </summary>
        public IEntity FetchUserEntityByID(IEntity ParentContainer, string EntityID)
        {
            ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)ParentContainer;
            Int32 entityID = Int32.MinValue;
            SPUser user = null;

            try
            {
                // A failed parse leaves Int32.MinValue, which fails the positive test below.
                entityID = Convert.ToInt32(EntityID);
            }
            catch { }

            if (entityID > 0)
            {
                try
                {
                    user = parentWeb.GetSPWeb().AllUsers.GetByID(entityID);
                }
                catch (SPException) { }
            }

            if (user == null)
            {
                try
                {
                    // Fetching by LoginName
                    user = parentWeb.GetSPWeb().AllUsers[EntityID];
                }
                catch (SPException) { }
            }
      
            ReplicatorUserEntity ent = null;
            if (user != null)
            {
                // The returned user is attached to a fresh site entity for the parent web's site
                // collection.
                ReplicatorSiteEntity siteEnt = new ReplicatorSiteEntity();
                siteEnt.SetSPSite(Entity, parentWeb.GetSPWeb().Site);

                ent = new ReplicatorUserEntity();
                ent.SetSPUser(siteEnt, user);
            }

            return ent;
        }

        /// <summary>
        /// Maps a web, site, list or folder entity to its site collection and returns a new
        /// replicator database for that site's content database; any other entity type gets the
        /// configuration database.
        /// </summary>
        public override ReplicatorDatabase GetDatabaseForEntity(IEntity Entity)
        {
            ReplicatorSiteEntity ent = null;
            // Tested before the concrete site, list and folder types, so any IWebEntity takes this
            // branch.
            if (Entity is IWebEntity)
            {
                IWebEntity web = (IWebEntity)Entity;
                ent = new ReplicatorSiteEntity();
                ent.SetSPSite(Entity, web.GetSPWeb().Site);
            }
            else if (Entity is ReplicatorSiteEntity)
            {
                ent = (ReplicatorSiteEntity)Entity;
            }
            else if (Entity is ReplicatorListEntity)
            {
                ReplicatorListEntity item = (ReplicatorListEntity)Entity;
                ent = new ReplicatorSiteEntity();
                ent.SetSPSite(Entity, item.ParentWeb.GetSPWeb().Site);
            }
            else if (Entity is ReplicatorFolderEntity)
            {
                ReplicatorFolderEntity list = (ReplicatorFolderEntity)Entity;				
                ent = new ReplicatorSiteEntity();
                ent.SetSPSite(Entity, list.ParentList.ParentWeb.GetSPWeb().Site);
            }

            ReplicatorDatabase replicatorDB = null;
            if (ent == null)
            {
                replicatorDB = this.ReplicatorConfigDatabase;
            }
            else
            {
                // A new ReplicatorDatabaseContent is built on each call rather than taken from the
                // cached dictionaries.
                replicatorDB = new ReplicatorDatabaseContent(this.Connection, ent.GetSPSite().ContentDatabase, this.Replicator.EnableConnectionPooling);
            }
            return replicatorDB;
        }

        public override void MovePackages()
        {
            // Every database in the combined dictionary is processed, which builds the caches on
            // first use; the configuration database follows as the last step.
            foreach (KeyValuePair<String, ReplicatorDatabase> replicatorDBKVP in this.ReplicatorSharePointDatabases)
            {
                ReplicatorDatabase replicatorDB = replicatorDBKVP.Value;
                processReplicatorDatabase(new
                    Lorvevex.Replicator.SPPublishServer.DatabaseFunction(this.processPackagesThatNeedAttention),
                    replicatorDB);
            }
            // Then the packages that have arrived in the configuration database are processed there (not moved), as the
            // connection matches events in the configuration database and the SharePoint databases.
            processReplicatorDatabase(this.processPackagesThatNeedAttention, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
        }

        /// <summary>
        /// Returns the server-relative URL of the entity's web, site, list root folder or folder,
        /// tested in that order, or this server's own ServerRelativeUrl for null or any other
        /// entity type.
        /// </summary>
        internal override string determineServerRelativeUrlForEntity(IEntity Entity)
        {
            String serverRelResponseUrl = this.ServerRelativeUrl;

            ReplicatorSiteEntity site = (Entity != null && Entity is ReplicatorSiteEntity) ? (ReplicatorSiteEntity)Entity : null;
            ReplicatorWebEntity web = (Entity != null && Entity is ReplicatorWebEntity) ? (ReplicatorWebEntity)Entity : null;
            ReplicatorListEntity list = (Entity != null && Entity is ReplicatorListEntity) ? (ReplicatorListEntity)Entity : null;
            ReplicatorFolderEntity folder = (Entity != null && Entity is ReplicatorFolderEntity) ? (ReplicatorFolderEntity)Entity : null;

            if (web != null)
            {
                serverRelResponseUrl = web.GetSPWeb().ServerRelativeUrl;
            }
            else if (site != null)
            {
                serverRelResponseUrl = site.GetSPSite().ServerRelativeUrl;
            }
            else if (list != null)
            {
                serverRelResponseUrl = list.GetSPList().RootFolder.ServerRelativeUrl;
            }
            else if (folder != null)
            {
                serverRelResponseUrl = folder.GetSPFolder().ServerRelativeUrl;
            }
            return serverRelResponseUrl;
        }
    }
}
