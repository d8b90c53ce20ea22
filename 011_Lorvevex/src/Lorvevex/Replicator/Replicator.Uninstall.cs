/*
 * Uninstall and environment-query members of the Replicator application class. They probe the
 * local SharePoint farm for the product's solutions and feature definitions, and check whether
 * those solutions' timer jobs have finished. They then retract and delete the solutions under
 * elevated privileges, waiting with growing pauses for each retraction. Account checks strip
 * domain prefixes before comparing the current Windows identity with the Central Administration
 * and admin port pool accounts. Several properties compute their value on first read and keep it
 * in a field, which later reads reuse until that field is reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Collections.ObjectModel;

using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// This is the main class for the scenario
	/// </summary>
	public partial class Replicator : Common.ApplicationRoot
	{
        #region " Uninstall Support "
        /// <summary>
        /// Reports whether the Replicator solutions exist on the farm
        /// </summary>
        /// <returns></returns>
        public bool WSSSolutionsExist()
        {
            // Stays false unless the farm can be reached and every solution required for the
            // detected version is present.
            bool toReturn = false;
            SPFarm farm=null;

            // Any failure to reach the local farm is swallowed, leaving farm null, so the method
            // reports false instead of throwing.
            try
            {
                farm = SPFarm.Local;
            }
            catch { }

            if (farm != null)
            {
                SPSolution solution = farm.Solutions[SolutionIds.MainWebApp];
                SPSolution admin = farm.Solutions[SolutionIds.CentralAdminWebApp];
                // The main content and Central Administration solutions are required on every
                // version; the version checks below can only narrow this result further.
                bool solutionsExist = (solution != null && admin != null);

                // Versions other than WSS3 have a third solution
                if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
                {
                    SPSolution solutionUI = farm.Solutions[SolutionIds.MainWebAppUI];
                    solutionsExist = solutionsExist && solutionUI != null;
                }
                // A further solution is required from MSF15 upward; for example, on a WSS30 farm
                // only the first two solutions are checked.
                if (WSSVersionHelper.GetMajorVersion >= WSSVersionHelper.SharePointVersion.MSF15)
                {
                    SPSolution tornenorSolution = farm.Solutions[SolutionIds.TornenorSolution];
                    solutionsExist = solutionsExist && tornenorSolution != null;
                }
                if (solutionsExist)
                {
                    toReturn = true;
                }
            }

            return toReturn;
        }

        // Used by Uninstall to determine whether the solutions need to be uninstalled
        public bool ReplicatorFeaturesExist()
        {
            // Same guarded farm lookup as above: a farm that can't be reached counts as no
            // features present.
            SPFarm farm = null;
            try
            {
                farm = SPFarm.Local;
            }
            catch
            {
            }

            if (farm != null)
            {
                SPFeatureDefinition featureDefinitionCA = farm.FeatureDefinitions[FeatureIds.CentralAdminWebApp];
                SPFeatureDefinition featureDefinitionWebapp = farm.FeatureDefinitions[FeatureIds.ContentWebAppAdminLinks];
                // Either definition alone is enough to report true, so a partly removed install
                // still counts as present.
                if (featureDefinitionWebapp != null || featureDefinitionCA != null)
                {
                    return true;
                }
            }
            return false;
        }
        // Used by Uninstall to try to remove these features 
        // (they will only be left there if they were stuck in a hidden state)
        public bool RemoveReplicatorFeaturesFromSP()
        {
            SPFarm farm = null;
            try
            {
                farm = SPFarm.Local;
            }
            catch
            {
            }

            if (farm != null)
            {
                SPFeatureDefinition featureDefinition = farm.FeatureDefinitions[FeatureIds.ContentWebAppAdminLinks];
                if (featureDefinition != null)
                {
                    // The second argument forces removal; the method's result comes from checking
                    // again afterwards, not from these calls.
                    farm.FeatureDefinitions.Remove(featureDefinition.Id, true);
                }
                // Also remove the sitecollection admin link feature
                featureDefinition = farm.FeatureDefinitions[FeatureIds.ContentWebAppAdminLinks];
                if (featureDefinition != null)
                {
                    farm.FeatureDefinitions.Remove(featureDefinition.Id, true);
                }

                SPFeatureDefinition featureDefinitionCA = farm.FeatureDefinitions[FeatureIds.CentralAdminWebApp];
                if (featureDefinitionCA != null)
                {
                    farm.FeatureDefinitions.Remove(featureDefinitionCA.Id, true);
                }
            }
            // Reuses ReplicatorFeaturesExist, so true means neither checked definition is left; a
            // farm that can't be reached also yields true here, because that check then returns
            // false.
            return (!ReplicatorFeaturesExist());
        }

        /// <summary>
        /// Determines if the WSS Solutions are deployable 
        /// (this means neither solution is busy with an installation/deletion)
        /// </summary>
        /// <returns></returns>
        public bool WSSSolutionsDeployable()
        {
            // Starts true, so a farm that can't be reached, or solutions that don't exist, never
            // block deployment.
            bool toReturn = true;
            SPFarm farm=null;

            try
            {
                farm = SPFarm.Local;
            }
            catch { }

            if (farm != null)
            {
                SPSolution solution = farm.Solutions[SolutionIds.MainWebApp];
                SPSolution admin = farm.Solutions[SolutionIds.CentralAdminWebApp];
                SPSolution solutionUIWSS3 = farm.Solutions[SolutionIds.MainWebAppUI];
                SPSolution tornenorSolution = farm.Solutions[SolutionIds.TornenorSolution];
                // A solution blocks only when it exists, has a job, and that job hasn't succeeded;
                // no job, or a succeeded one, leaves the result unchanged. All four checks run,
                // since they can only clear the flag.
                if (solution != null && solution.JobExists && solution.JobStatus != SPRunningJobStatus.Succeeded)
                {
                    toReturn = false;
                }
                if (admin != null && admin.JobExists && admin.JobStatus != SPRunningJobStatus.Succeeded)
                {
                    toReturn = false;
                }
                if (solutionUIWSS3 != null && solutionUIWSS3.JobExists && solutionUIWSS3.JobStatus != SPRunningJobStatus.Succeeded)
                {
                    toReturn = false;
                }
                if (tornenorSolution != null && tornenorSolution.JobExists && tornenorSolution.JobStatus != SPRunningJobStatus.Succeeded)
                {
                    toReturn = false;
                }
            }
            return toReturn;
        }


        /// <summary>
        /// Removes the Replicator WSS Solutions from the farm 
        /// </summary>
        public void RemoveWSSSolutions()
        {
            // Full removal: includes the Central Administration solution and deletes every
            // solution after retracting it.
            RemoveWSSSolutions(true, true);
        }
        public void RemoveWSSSolutions(bool IncludeCASolution, bool DeleteSolutions)
        {
            // The whole removal runs inside RunWithElevatedPrivileges, so the farm changes are
            // made under the application pool identity rather than the caller's.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // Start and finish messages bracket the run in the log, even when the farm can't
                // be reached and nothing is removed.
                Brabefen.Replicator.ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSSTARTED"), ReplicatorException.Level.Information, true);
                SPFarm farm = null;
                try
                {
                    farm = SPFarm.Local;
                }
                catch { }
                if (farm != null)
                {
                    // A solution not in the farm comes back null and is left that way; each block
                    // below then hits a NullReferenceException, which its handler swallows, so
                    // that solution is skipped without logging.
                    SPSolution solutionContentDEPCATED = farm.Solutions[SolutionIds.ContentWebAppAdminDEPRECATED];
                    SPSolution solutionContent = farm.Solutions[SolutionIds.MainWebApp];
                    SPSolution solutionContentUI = farm.Solutions[SolutionIds.MainWebAppUI];
                    SPSolution solutionAdmin = farm.Solutions[SolutionIds.CentralAdminWebApp];
                    SPSolution solutionAdminFeature = farm.Solutions[SolutionIds.CentralAdminWebAppFeature];
                    SPSolution solutionTornenor = farm.Solutions[SolutionIds.TornenorSolution];

                    try
                    {
                        if (solutionContent.Deployed)
                        {
                            // Retraction targets every content web application plus the Central
                            // Administration application, gathered into a fresh collection.
                            Collection<SPWebApplication> webApplications = new Collection<SPWebApplication>();
                            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
                            {
                                webApplications.Add(webApplication);
                            }
                            webApplications.Add(SPAdministrationWebApplication.Local);

                            solutionContent.Retract(System.DateTime.Now, webApplications);
                            // Each pass reads the solution from the farm again and stops once it
                            // reports not deployed. Pass i sleeps i seconds, so the first pass has
                            // no pause; with five passes the pauses are 0+1+2+3+4, 10 seconds in
                            // all, before the code moves on regardless.
                            for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                            {
                                solutionContent = farm.Solutions[SolutionIds.MainWebApp];
                                if (!solutionContent.Deployed)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(1000 * i);
                            }
                        }
                        // Deletion is skipped when the caller only wants retraction; any failure
                        // here is logged by the general handler below.
                        if (DeleteSolutions)
                        {
                            ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new object[] { "Delete " + SolutionIds.siteSolution, "0" }), ReplicatorException.Level.Information, true);
                            solutionContent.Delete();
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure is logged as an error and the method continues with
                        // the next solution, so one failed block doesn't stop the rest.
                        ReplicatorException.LogException(ex,"RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSCONTENT"), ReplicatorException.Level.Error);
                    }

                    try
                    {
                        // Same retract, wait and delete sequence for the UI solution, over the
                        // same set of web applications.
                        if (solutionContentUI.Deployed)
                        {
                            Collection<SPWebApplication> webApplications = new Collection<SPWebApplication>();
                            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
                            {
                                webApplications.Add(webApplication);
                            }
                            webApplications.Add(SPAdministrationWebApplication.Local);

                            solutionContentUI.Retract(System.DateTime.Now, webApplications);
                            for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                            {
                                solutionContentUI = farm.Solutions[SolutionIds.MainWebAppUI];
                                if (!solutionContentUI.Deployed)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(1000 * i);
                            }
                        }
                        if (DeleteSolutions)
                        {
                            ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new object[] { "Delete " + SolutionIds.siteUISolution, "0" }), ReplicatorException.Level.Information, true);
                            solutionContentUI.Delete();
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, "RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSCONTENT"), ReplicatorException.Level.Error);
                    }
                    
                    try
                    {
                        if (solutionContentDEPCATED.Deployed)
                        {
                            // Retracted without a web application list, unlike the other
                            // solutions.
                            solutionContentDEPCATED.Retract(System.DateTime.Now);
                            for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                            {
                                solutionContentDEPCATED = farm.Solutions[SolutionIds.ContentWebAppAdminDEPRECATED];
                                if (!solutionContentDEPCATED.Deployed)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(1000 * i);
                            }
                        }
                        // This delete runs whenever the block is reached, not only when
                        // DeleteSolutions is set, so this solution is removed even on a
                        // retract-only call.
                        ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new object[] { "Delete " + SolutionIds.ContentWebAppAdminDEPRECATED.ToString(), "0" }), ReplicatorException.Level.Information, true);
                        solutionContentDEPCATED.Delete();
                    }
                    catch (NullReferenceException)
                    {
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, "RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSCONTENTADMIN"), ReplicatorException.Level.Error);
                    }
                    
                    try
                    {
                        if (solutionTornenor.Deployed)
                        {
                            Collection<SPWebApplication> webApplications = new Collection<SPWebApplication>();
                            // Only the Central Administration application is targeted when
                            // retracting this solution.
                            webApplications.Add(SPAdministrationWebApplication.Local);

                            solutionTornenor.Retract(System.DateTime.Now, webApplications);
                            for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                            {
                                solutionTornenor = farm.Solutions[SolutionIds.TornenorSolution];
                                if (!solutionTornenor.Deployed)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(1000 * i);
                            }
                        }
                        if (DeleteSolutions)
                        {
                            ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new object[] { "Delete " + SolutionIds.tornenorSolution, "0" }), ReplicatorException.Level.Information, true);
                            solutionTornenor.Delete();
                        }
                    }
                    catch (NullReferenceException)
                    {
                    }
                    catch (System.Exception ex)
                    {
                        ReplicatorException.LogException(ex, "RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSCONTENTADMIN"), ReplicatorException.Level.Error);
                    }

                    // Central Administration cleanup comes last. The feature is removed from the
                    // content service first, then its definition from the farm. Both steps sit
                    // outside any try, so a failure there leaves the delegate by exception.
                    if (IncludeCASolution)
                    {
                        if (SPWebService.ContentService.Features[FeatureIds.CentralAdminWebApp] != null)
                        {
                            SPWebService.ContentService.Features.Remove(FeatureIds.CentralAdminWebApp);
                        }

                        if (SPFarm.Local.FeatureDefinitions[FeatureIds.CentralAdminWebApp] != null)
                        {
                            (SPFarm.Local.FeatureDefinitions).Remove(FeatureIds.CentralAdminWebApp);
                        }
                        try
                        {
                            // The feature solution is retracted before the Central Administration
                            // solution; both are deleted together at the end of this block.
                            if (solutionAdminFeature.Deployed)
                            {
                                solutionAdminFeature.Retract(System.DateTime.Now);
                                for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                                {
                                    solutionAdminFeature = farm.Solutions[SolutionIds.CentralAdminWebAppFeature];
                                    if (!solutionAdminFeature.Deployed)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(1000 * i);
                                }
                            }
                            if (solutionAdmin.Deployed)
                            {
                                Collection<SPWebApplication> webApplications = new Collection<SPWebApplication>();
                                webApplications.Add(SPAdministrationWebApplication.Local);

                                solutionAdmin.Retract(System.DateTime.Now, webApplications);
                                for (int i = 0; i < DEPLOYMENT_WAIT_TIME; i++)
                                {
                                    solutionAdmin = farm.Solutions[SolutionIds.CentralAdminWebApp];
                                    if (!solutionAdmin.Deployed)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(1000 * i);
                                }
                            }
                            if (DeleteSolutions)
                            {
                                ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_QUEUEINGTIMERJOB", new object[] { "Delete " + SolutionIds.caSolution, "0" }), ReplicatorException.Level.Information, true);
                                // If the first delete throws, the second isn't attempted; the
                                // exception is logged by the handler below.
                                solutionAdmin.Delete();
                                solutionAdminFeature.Delete();
                            }
                        }
                        catch (NullReferenceException)
                        {
                        }
                        catch (System.Exception ex)
                        {
                            ReplicatorException.LogException(ex, "RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSCA"), ReplicatorException.Level.Error);
                        }
                    }
                }
                ReplicatorException.LogException("RemoveWSSSolutions", ResourceText.GetString("ERR_REMOVEWSSSOLUTIONSFINISHED"), ReplicatorException.Level.Information, true);
            });
            
        }

        /// <summary>
        /// Environment.UserName may return the Domain user, but not the AD URL used by the 
        /// Windows service application pool and WSS.  This function allows us to
        /// determine if the user is a WSS_ADMIN_WPG+SQLSvc user, while getting around inconsistencies
        /// in UserNames. In general "the Environment.UserName property do not return the full 
        /// functional user name, but a shorter version used for backwards compatibility with 
        /// Windows NT"  (high level misinformation, as this comment is from Microsoft).
        /// </summary>
        /// <param name="userName1"></param>
        /// <param name="userName2"></param>
        /// <returns></returns>
        private bool compareUserNames(string userName1, string userName2)
        {
            bool toReturn = false;

            int position = 0;
            // IndexOf finds the first backslash and everything after it is kept, so a prefix such
            // as DOMAIN\ is dropped. A null name throws here.
            position = userName1.IndexOf(@"\");
            if (position > -1)
            {
                userName1 = userName1.Substring(position + 1, userName1.Length - position - 1);

            }
            // Upper-casing makes the comparison case-insensitive. For example, "CORP\svcAdmin" and
            // "svcadmin" both reduce to "SVCADMIN" and match; "CORP\a" and "OTHER\a" also match,
            // since domains are ignored.
            userName1 = userName1.ToUpper();


            // testing against userName2
            int position2 = 0;
            position2 = userName2.IndexOf(@"\");
            if (position2 > -1)
            {
                userName2 = userName2.Substring(position2 + 1, userName2.Length - position2 - 1);

            }
            userName2 = userName2.ToUpper();

            
            toReturn = userName1.Equals(userName2);
            return toReturn;
        }
		/// <summary>
		/// Find how many web frontends exist in the farm
		/// We implement a managed code approach towards getting this info
		/// This number is cached
		/// </summary>
		public int NumberOfFrontEndServers
		{
			get
			{
				// Zero also means "not yet counted", so a farm where no online web service
				// instance is found is scanned again on every read.
				if (_serverCount == 0)
				{
					SPFarm farm = SPFarm.Local;
					// Each server adds at most one: the inner loop stops at the first web service
					// instance and counts it only if it is online. For example, servers with the
					// web service online, offline and absent give a count of 1.
					foreach(SPServer Server in farm.Servers)
					{
						foreach (SPServiceInstance serviceInstance in Server.ServiceInstances)
						{
							if (serviceInstance.Service is SPWebService)
							{
                                // If we find an instance of the web service, but it is offline, don't count him
                                if (serviceInstance.Status != SPObjectStatus.Online)
                                {
                                    break;
                                }
								_serverCount++;
								break;
							}
						}
					}
				}
				return _serverCount;
			}
		}

		/// <summary>
		/// Returns true if the current user is the Central Administration App Pool or the AdminPort App Pool account... or unless 
		/// SKIP_ADMIN_CHECK environment variable is set
		/// (In all cases, we can have an admin try to do his admin work
		/// </summary>
		public bool IsSystemAccount
		{
			get
			{

				// Any non-empty value of this variable passes the check without looking at
				// accounts.
				string skippy = System.Environment.GetEnvironmentVariable("SKIP_ADMIN_CHECK");
				if (!String.IsNullOrEmpty(skippy))
				{
					return true;
				}
				string currentUserName = string.Empty;

				// The identity is disposed once its name is read; only the string is kept.
				using (WindowsIdentity user = WindowsIdentity.GetCurrent())
				{
					currentUserName = user.Name;
				}

				// The current user is compared first with the Central Administration pool account,
				// then with the admin port pool account below.
				SPAdministrationWebApplication adminWebApp = SPAdministrationWebApplication.GetInstanceLocalToFarm(SPFarm.Local);

				if (compareUserNames(adminWebApp.ApplicationPool.Username, currentUserName))
				{
					return true;
				}

				//if user is (any) app pool account, success!
				if (IsAppPoolAccount(currentUserName))
				{
					return true;
				}
				
				return false;
			}

		}


		/// <summary>
		/// Determine if the poolAccount is equal to the 
		/// IIS 6+ admin port application pool account used by this farm.
		/// </summary>
		/// <param name="poolAccount"></param>
		/// <returns>true if poolAccount is an app pool user, false otherwise</returns>
		public bool IsAppPoolAccount(string poolAccount)
		{
			// Enumerates every application pool known to the global admin object but compares only
			// the entry whose key matches the admin port pool id. That entry's value, converted to
			// a string, is treated as the account name.
			SPGlobalAdmin globalAdmin = new SPGlobalAdmin();
			IDictionary poolList = globalAdmin.ApplicationPools;

			foreach (DictionaryEntry currentEntry in poolList)
			{
				if (currentEntry.Key.ToString().Equals(globalAdmin.AdminPortApplicationPoolId))
				{
					string currentUserName = string.Empty;
					currentUserName = currentEntry.Value.ToString();

					if (compareUserNames(currentUserName, poolAccount))
					{
						return true;
					}
				}
			}
			// No matching entry, or a name that doesn't match, yields false.
			return false;
		}
		#endregion
		
		// Currently, this is only a checker, not a fixer
		public void PerformConsistencyCheck(bool Fix, bool ForceFix, int TimeOut)
		{
			// Only enabled publishers of the SharePoint publish server type are reported; the URL
			// of each is written to verbose output.
			foreach (PublishServer publisher in this.PublishServers)
			{
				// Each publisher has its own try, so a failure is written to the console and the
				// loop goes on with the next publisher.
				try
				{
					if (publisher.Enabled)
					{
						if (publisher is Lorvevex.Replicator.SPPublishServer)
						{
							Lorvevex.Replicator.SPPublishServer spPublisher = (Lorvevex.Replicator.SPPublishServer)publisher;
							writeCommand(string.Format("Web Application: {0}", publisher.Url));
							foreach (SPContentDatabase database in spPublisher.ContentDatabases)
							{
							}
						}
					}
				}
				catch (System.Exception exc)
				{
					System.Console.WriteLine(exc.Message);
				}
			}
		}

		/// <summary>
		/// Sends messages to the verbose output helper; being static, it uses no instance state.
		/// </summary>
		private static void writeCommand(string Message)
		{
			ReplicatorWriteVerbose.WriteVerbose(Message);
		}

		/// <summary>
		/// Code from http://support.microsoft.com/default.aspx?scid=kb;EN-US;q839711
		/// Builds a hashtable of sharepoint products using the GUIDs specified on the page
		/// </summary>
		public Hashtable SharePointProducts
		{
			get
			{
				// Built once on first read and then shared. Hashtable string keys compare
				// case-sensitively, so a lookup must use this exact upper-case form without
				// braces. Each value is a display name.
				if (_products == null)
				{
					_products = new Hashtable();
					_products.Add("BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "SharePoint Foundation 2010");
                    _products.Add("1328E89E-7EC8-4F7E-809E-7E945796E511", "Search Server Express 2010");
					_products.Add("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial");
					_products.Add("3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard");
					_products.Add("88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial");
					_products.Add("D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise");
					_products.Add("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887", "Search Server 2010 Trial");
					_products.Add("08460AA2-A176-442C-BDCA-26928704D80B", "Search Server 2010");

					_products.Add("84902853-59F6-4B20-BC7C-DE4F419FEFAD", "Project Server 2010 Trial");
					_products.Add("ED21638F-97FF-4A65-AD9B-6889B93065E2", "Project Server 2010");
					_products.Add("926E4E17-087B-47D1-8BD7-91A394BC6196", "Office Web Companions 2010");

                    _products.Add("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E", "Project Server 2013");
                    _products.Add("BC7BAF08-4D97-462C-8411-341052402E71", " Project Server 2013 Preview");
                    _products.Add("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C", "SharePoint Server 2013");
                    _products.Add("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE", "SharePoint Server 2013 Preview");
                    _products.Add("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9", "SharePoint Server 2013 Enterprise");
                    _products.Add("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0", "SharePoint Server 2013 Enterprise Preview");
                    _products.Add("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC", "Microsoft Office Web Apps Server 2013");
                    _products.Add("9FF54EBC-8C12-47D7-854F-3865D4BE8118", "SharePoint Foundation 2013");
				}
				return _products;
			}
		}

		public List<string> SharePointEdition
		{
			get
			{
				List<string> toReturn = new List<string>();
				// Major version 12 is split in two by the presence of two feature definitions;
				// both must exist for the first name.
				if (WSSVersionHelper.SharePointVersionNumber.Major == 12)
				{
					// MOSS2007 or WSS3
					SPFeatureDefinitionCollection definitions = SPFarm.Local.FeatureDefinitions;
					if ((definitions["OssNavigation"] != null) && (definitions["Publishing"] != null))
					{
						toReturn.Add("MOSS2007");
					}
					else
					{
						toReturn.Add("WSS30");
					}
				}
				else if (WSSVersionHelper.SharePointVersionNumber.Major == 14)
				{
					// For version 14, each value under this registry key is read as a product id
					// and mapped through SharePointProducts; ids not in the table are skipped.
					string wss14Installs = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\14.0\\WSS\\InstalledProducts\\";

					try
					{
						using (Microsoft.Win32.RegistryKey keyFolder = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(wss14Installs, false))
						{
							// If the key is missing, OpenSubKey returns null and this call throws;
							// the outer catch swallows it, so the list comes back empty instead of
							// failing. Each value has its own try, so one bad value only drops
							// itself.
							foreach (string sKeyName in keyFolder.GetValueNames())
							{
								try
								{
									string productId = keyFolder.GetValue(sKeyName) as string;
									if (SharePointProducts[productId] != null)
									{
										toReturn.Add(SharePointProducts[productId].ToString());
									}
								}
								catch { }
							}
						}
					}
					catch { }
				}
                else if (WSSVersionHelper.SharePointVersionNumber.Major == 15)
                {
                    // Same lookup for major version 15 under its own key path; the result may hold
                    // several names, one per installed product found in the table.
                    string wss14Installs = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\15.0\\WSS\\InstalledProducts\\";

                    try
                    {
                        using (Microsoft.Win32.RegistryKey keyFolder = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(wss14Installs, false))
                        {
                            foreach (string sKeyName in keyFolder.GetValueNames())
                            {
                                try
                                {
                                    string productId = keyFolder.GetValue(sKeyName) as string;
                                    if (SharePointProducts[productId] != null)
                                    {
                                        toReturn.Add(SharePointProducts[productId].ToString());
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
				else
				{
					// Any other major version yields a single placeholder entry rather than an
					// empty list.
					toReturn.Add("Unknown Edition");
				}
				return toReturn;
			}
		}

		public SupportedWebPartsCollection SupportedWebParts
		{
			get
			{
				try
				{
					// Created on first read from the current connection's configuration database,
					// then reused.
					if (_SupportedWebPartsCollection == null)
					{
						_SupportedWebPartsCollection = new SupportedWebPartsCollection(this,this.ReplicatorConnection.ReplicatorConfigDatabase , null);
					}
					return _SupportedWebPartsCollection;
				}
				catch (ApplicationException)
				{
					throw;
				}
			}
		}

        
        /// <summary>
        /// Returns the version info of the current WSS version
        /// </summary>
        public SupportedWSSVersion WSSVersionInfo
        {
            get
            {
                // Computed once and cached; clearWSSVersions resets only the collection, so this
                // cached value stays.
                if (wssVersionInfo == null)
                {
                    System.Version wssVersion;
                    try
                    {
                        // The build version is read under the admin identity; the finally block
                        // reverts the identity even if the read throws.
                        Impersonator.ImpersonateAdmin();
                        wssVersion = SPFarm.Local.BuildVersion;
                    }
                    finally
                    {
                        Impersonator.RevertToPreviousIdentity();
                    }
                    // Looked up by the version's string form; a build not in the list gets a new
                    // SupportedWSSVersion built from the version itself.
                    wssVersionInfo = this.WSSVersions[wssVersion.ToString()];
                    if (wssVersionInfo == null)
                    {
                        wssVersionInfo = new SupportedWSSVersion(wssVersion);
                    }
                }
                return wssVersionInfo;
            }
        }

        public Boolean IsCurrentWSSVersionSupported
        {
            // Depends on WSSVersionInfo, so the first read can reach both the farm and the
            // configuration database.
            get { return this.WSSVersionInfo.Supported; }
        }

        public Boolean IsCurrentWSSVersionSupportedWithCurrentRepVersion
        {
            get 
            {
                System.Version replVersion = Replicator.ReplicatorVersion;
                // The minimum is a version string parsed here, so a malformed string throws. For
                // example, a minimum of "3.1" against a running 3.2 gives CompareTo below zero, so
                // true; equal versions also give true.
                System.Version minReplVersion = new System.Version(WSSVersionInfo.MinReplicatorVersion);
                bool toReturn = false;
                if (minReplVersion.CompareTo(replVersion) <= 0)
                {
                    toReturn = true;
                }
                return toReturn; 
            }
        }

        /// <summary>
        /// Returns Collection of supported WSS versions
        /// </summary>
        public SupportedWSSVersionsCollection WSSVersions
        {
            get
            {
                if (_supportedWSSVersionsCollection == null)
                {
                    // Refreshed once, right after creation; later reads return the same object
                    // until clearWSSVersions sets the field back to null.
                    _supportedWSSVersionsCollection = new SupportedWSSVersionsCollection(this, this.ReplicatorConnection.ReplicatorConfigDatabase, null);
                    _supportedWSSVersionsCollection.Refresh();
                }
                return _supportedWSSVersionsCollection;
            }
        }

        /// <summary>
        /// Clears WSS version info
        /// </summary>
        internal void clearWSSVersions()
        {
            // The next read of WSSVersions rebuilds the collection and refreshes it again.
            _supportedWSSVersionsCollection = null;
        }

        /// <summary>
        /// Gets or sets the Replicator engine name
        /// </summary>
        public static string EngineName
        {
            // Static, so one name is shared by all instances.
            get { return _engineName; }
            set { _engineName = value; }
        }

	}
}
