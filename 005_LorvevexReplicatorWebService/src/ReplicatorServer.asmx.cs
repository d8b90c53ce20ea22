/*
 * Exposes a SharePoint web application's replication endpoint as SOAP web methods that a peer
 * server calls to handshake, announce packages and report their progress. Nearly every method
 * first resolves the publish server for the web application serving the request through
 * getPublishServer, then works on that server's server records, packages, queue or sites. Failures
 * are wrapped by SoapExceptionEngine so the caller receives a SOAP fault with the original
 * message. A package notice passes down the NewReplicationPackage overloads, each adding defaults,
 * until NewReplicationPackage6 records the inbound package and its connection. Later status
 * callbacks find the queue item by package ID and update that connection's remote state, status,
 * alert fields and log.
 */
using Brabefen.EntityOperations;
using Brabefen.Events;
using Brabefen.Events.Interfaces.ReplicationMaps;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator.WebService
{
	/// <summary>
	/// Summary description for ReplicationHandler.
	/// </summary>
	[WebService(Namespace="http://lorvevex.com/ReplicatorForSharePoint/"),
	SoapDocumentService(RoutingStyle =SoapServiceRoutingStyle.RequestElement)]
	public class ReplicationHandler : System.Web.Services.WebService
	{
		#region Constants
		private const string supportedMinimumVersionNumber = "2.6.0.0";
		private const string developmentVersionNumber = "1.0.0.0";
		private const string BRABEFEN_ADMIN_GROUP = "Brabefen Admins";
		private const string LORVEVEX_ADMIN_GROUP = "Lorvevex Admins";
		#endregion

		public ReplicationHandler()
		{
			InitializeComponent();
			// Turns off SharePoint's own handling of access-denied errors, so a permission failure
			// is raised as an exception that the catch blocks here can turn into a SOAP fault.
			Microsoft.SharePoint.SPSecurity.CatchAccessDeniedException = false;
		}

		//Required by the Web Services Designer 
		private System.ComponentModel.IContainer components = null;
			
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The empty InitializeComponent leaves components null, so this check skips disposing
			// it; base disposal still runs.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}

		#region Utility
		/// <summary>
		/// Rejects an unauthenticated caller with a SOAP fault whose localized message includes the
		/// caller's identity name. An authenticated caller passes with no role or group check.
		/// </summary>
		private void testUser(bool withOutDomain=false)
		{
			if (!Context.User.Identity.IsAuthenticated)
			{
				throw SoapExceptionEngine.GetSoapException(
					ResourceText.GetString("USER_IS_NOT_AUTHORIZED", Context.User.Identity.Name),
					"",
					null,
					"",
					true);
			}
		}
		#endregion
		/// <summary>
		/// Used by the WebService layer to tell if this web service is there for
		///   replication
		/// </summary>
		[WebMethod]
		public bool TestRemoteConnection()
		{
			// Authentication is the only check, so a true result means the endpoint answered and
			// accepted the caller.
			testUser();

			return true;
		}
		/// <summary>
		/// SOAP operations need distinct names, so this overload is published as
		/// TestRemoteConnection1. With ConfirmUser false it returns true without checking
		/// authentication.
		/// </summary>
		[WebMethod(MessageName="TestRemoteConnection1")]
		public bool TestRemoteConnection(Boolean ConfirmUser)
		{
			if (ConfirmUser)
				testUser();
			return true;
		}
		[WebMethod(MessageName="TestRemoteConnectionSecond")]
		public bool TestSecondRemoteConnection(Boolean ConfirmUser)
		{
			if (ConfirmUser)
				testUser(true);
			return true;
		}
		/// <summary>
		/// Handshake form without a version result: it discards the replicator version and uses an
		/// empty pass phrase through the other overloads.
		/// </summary>
		[WebMethod]
		public Guid GetVirtualServerDetails(
			Guid VirtualServerID,
			string VirtualServerName,
			string WebAppURL,
			ReplicationMode RepMode,
			out SharePointMajorVersion WSSVersion,
			out uint RDCVersion)
		{
			string ReplicatorVersion = null;
			return this.GetVirtualServerDetails(VirtualServerID, VirtualServerName, WebAppURL, RepMode, out WSSVersion, out RDCVersion, out ReplicatorVersion);
		}
		/// <summary>
		/// Not a web method; it supplies an empty pass phrase to the full form.
		/// </summary>
		public Guid GetVirtualServerDetails(
		   Guid VirtualServerID,
		   string VirtualServerName,
		   string WebAppURL,
		   ReplicationMode RepMode,
		   out SharePointMajorVersion WSSVersion,
		   out uint RDCVersion,
		   out string ReplicatorVersion)
		{
			return GetVirtualServerDetails(VirtualServerID, VirtualServerName, WebAppURL, RepMode, out WSSVersion, out RDCVersion, out ReplicatorVersion, string.Empty);
		}


		[WebMethod(MessageName="GetVirtualServerDetails1")]
		public Guid GetVirtualServerDetails(
			Guid VirtualServerID,
			string VirtualServerName,
			string WebAppURL,
			ReplicationMode RepMode,
			out SharePointMajorVersion WSSVersion,
			out uint RDCVersion,
			out string ReplicatorVersion,
			string PassPhrase)
		{
			// Authentication is checked outside the try, so this fault is thrown directly and is
			// not wrapped a second time.
			testUser();

            try
			{
				PublishServer p = getPublishServer();
                // The major part of the publish server's version is cast to the SharePoint version
                // enum. If reading it throws, the error is logged at debug level and WSS3 is
                // reported, so the handshake still goes on.
                try { WSSVersion = (SharePointMajorVersion)p.Version.Major; }
                catch (Exception e)
                {
                    ReplicatorException.LogException(e, "Replicator XML Web Service", "Error retrieving WSS versions. ID '" + p.ID + "'", ReplicatorException.Level.Debug);
                    WSSVersion = SharePointMajorVersion.WSS3;
                }

				// The pass phrase is checked before any server record is touched, so an exception
				// here leaves the server list unchanged.
				p.ValidatePassPhrase(PassPhrase);

				// Only a caller that declares itself a firewalled sender needs a local server
				// record, which must be marked as a firewalled receiver.
				if (RepMode == ReplicationMode.FirewalledSender)
				{
					// Only the host and port of the caller's web application URL are kept. A
					// malformed URL throws UriFormatException, which becomes a SOAP fault.
					Uri u = new Uri(WebAppURL);
					Server s = null;
					// A ReplicatorException from the lookup is swallowed, leaving s null so that a
					// new record is created below.
					try {s = p.Servers.GetServerByRemoteVirtualServerID(VirtualServerID);}
					catch (ReplicatorException) {}
					bool AutoCreatedServer = false;
					// An existing record with the caller's ID is reused only if it is already a
					// firewalled receiver. For example, a record with that ID in another mode is
					// left alone and a second, automatically named server is added.
					if (s == null || s.ServerReplicationMode != ReplicationMode.FirewalledReceiver)
					{
						AutoCreatedServer = true;
						s = p.Servers.Add();
						// The name is the caller's server name followed by localized text that
						// includes the web application URL.
						s.Name = VirtualServerName + " "  +ResourceText.GetString("SERVER_AUTOMATICALLY_CREATED", WebAppURL);
						s.Address = u.Host;
						s.Port = u.Port;
						s.RDCVersion = p.Replicator.RDCVersion;
						s.RemoteVirtualServerID = VirtualServerID;
						s.ServerReplicationMode = ReplicationMode.FirewalledReceiver;
                        s.ReplicatorVersion = Replicator.ReplicatorVersion;
					}
					// Runs for reused and new records alike: the record is saved, a transport is
					// generated for it, and it is saved again through the variant that skips the
					// remote test.
					s.Update();
					s.GenerateTransport();
					s.UpdateWithoutRemoteTest();

					// Only a record created in this call joins every replication group flagged to
					// auto-add new connections. A reused record keeps its current memberships.
					if (AutoCreatedServer)
					{
						foreach (ReplicationGroup rg in p.ReplicationGroups)
						{
							if (rg.AutoAddNewConnections)
							{
								rg.Members.Add(s).Update();
							}
						}
					}
				}
				
				// The out values are set only on the success path. Any failure ends in the throw
				// below, so a caller never gets partial results.
				RDCVersion = p.Replicator.RDCVersion;
                ReplicatorVersion = Replicator.ReplicatorVersion.ToString();
				// The publish server's RemoteID is returned as the identifier of this side.
				return p.RemoteID;
			}
			catch (Exception e) 
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}
		}
		[WebMethod]
		public string[] GetVirtualServerSiteInfo(string CurrentUser)
		{
			// Allows the request to run for up to 600 seconds, because it enumerates the sites of
			// the whole web application.
			Server.ScriptTimeout = 600;
			try
			{
				// The cast requires the publish server to be an SPPublishServer. Any other type
				// throws InvalidCastException, which is reported as a SOAP fault like every other
				// failure.
				return ((SPPublishServer)getPublishServer()).GetVirtualServerSiteInfo(CurrentUser);
			}
			catch (Exception e) 
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}
		}
		[WebMethod]
		public string[] GetVirtualServerWebSiteInfo(string CurrentUser)
		{
			Server.ScriptTimeout = 600;
			try
			{
				return ((SPPublishServer)getPublishServer()).GetVirtualServerWebSiteInfo(CurrentUser);
			}
			catch (Exception e) 
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);			
			}
		}
		[WebMethod]
		public void GetVirtualServerSingleSiteInfo(string SiteURL, out Guid SiteID)
		{
			try
			{
				SPPublishServer p = (SPPublishServer)getPublishServer();
				// Resolves one site URL to its site ID. A failure is reported as a SOAP fault, and
				// SiteID is then never returned.
				SiteID = p.GetVirtualServerSingleSiteInfo(SiteURL);
			}
			catch (Exception e) 
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}
		}

		[WebMethod]
		public void GetVirtualServerSingleWebSiteInfo(string CurrentUser, string WebURL, out Guid SiteID, out Guid WebID, out string WebTitle)
		{
			try
			{
				((SPPublishServer)getPublishServer()).GetVirtualServerSingleWebSiteInfo(CurrentUser, WebURL, out SiteID, out WebID, out WebTitle);
			}
			catch (Exception e) 
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "", true);
			}
		}



		#region Remote Methods

		/// <summary>
		/// Parses the caller's version string with System.Version. A null string throws
		/// ArgumentNullException, and a string that is malformed, has a negative part or overflows
		/// throws from the constructor. The call in NewReplicationPackage6 sits outside any try, so
		/// such an exception reaches the caller as the framework's own SOAP fault, not one built by
		/// SoapExceptionEngine.
		/// </summary>
		protected void checkVersion(Replicator Replicator, string RemoteVersion)
		{
			Version RemoteVersionNumber = new Version(RemoteVersion);
		}

		[WebMethod]
		public Lorvevex.Replicator.Utilities.PackageInfo[] CheckForNewReplicationPackages(Guid PublishServerID)
		{
			try
			{
                // Finds the server record by the caller's publish server ID and lists the outbound
                // packages waiting for it. A failed lookup becomes a SOAP fault.
                return getPublishServer().Servers.GetServerByRemoteVirtualServerID(PublishServerID).CheckForNewOutboundReplicationPackages();
			}
			catch (Exception e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}
		}
        [WebMethod]
        public Lorvevex.Replicator.Utilities.PackageInfo[] RetrievePackageStatus(Guid PublishServerID)
        {
            try
            {
                // Same server lookup as above, but returns the status of the local packages for
                // that server.
                return getPublishServer().Servers.GetServerByRemoteVirtualServerID(PublishServerID).RetrieveLocalPackageStatus();
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
        }

        /// <summary>
        /// Oldest package-notice form: it has no destination URL and passes an empty queue set name
        /// to NewReplicationPackage3.
        /// </summary>
        [WebMethod(MessageName = "NewReplicationPackage")]
        public void NewReplicationPackage(
			String ServerName,
			Guid SiteID,
			Guid WebID,
			Guid PackageID,
			String Name,
			Guid PublishServerID,
			String ReplicatorVersion,
			bool UploadPackage,
			ReplicationPackageState PackageState,
			long TotalPackageSize,
			long FileCRC)
        {
            NewReplicationPackage(ServerName, null, SiteID, WebID, PackageID, Name, PublishServerID, ReplicatorVersion, UploadPackage, PackageState, TotalPackageSize, FileCRC, string.Empty);

        }
        [WebMethod(MessageName = "NewReplicationPackage2")]
        public void NewReplicationPackage(
			String ServerName,
            string DestinationURL,
			Guid SiteID,
			Guid WebID,
			Guid PackageID,
			String Name,
			Guid PublishServerID,
			String ReplicatorVersion,
			bool UploadPackage,
			ReplicationPackageState PackageState,
			long TotalPackageSize,
			long FileCRC)
		{
            // Adds the destination URL and forwards to NewReplicationPackage3 with an empty queue
            // set name.
            NewReplicationPackage(ServerName, DestinationURL, SiteID, WebID, PackageID, Name, PublishServerID, ReplicatorVersion, UploadPackage, PackageState, TotalPackageSize, FileCRC, string.Empty);

		}

        [WebMethod(MessageName = "NewReplicationPackage3")]
        public void NewReplicationPackage(
            String ServerName,
            string DestinationURL,
            Guid SiteID,
            Guid WebID,
            Guid PackageID,
            String Name,
            Guid PublishServerID,
            String ReplicatorVersion,
            bool UploadPackage,
            ReplicationPackageState PackageState,
            long TotalPackageSize,
            long FileCRC,
            string QueueSetName)
        {
            // PackageID is passed twice, so in this form the record ID and the package ID are the
            // same value.
            NewReplicationPackage(ServerName,
                                    DestinationURL,
                                    PackageID,
                                    SiteID,
                                    WebID,
                                    PackageID,
                                    Name,
                                    PublishServerID,
                                    ReplicatorVersion,
                                    UploadPackage,
                                    PackageState,
                                    TotalPackageSize,
                                    FileCRC,
                                    string.Empty);
        }
        [WebMethod(MessageName = "NewReplicationPackage4")]
        public void NewReplicationPackage(
            String ServerName,
            string DestinationURL,
            Guid ID,
            Guid SiteID,
            Guid WebID,
            Guid PackageID,
            String Name,
            Guid PublishServerID,
            String ReplicatorVersion,
            bool UploadPackage,
            ReplicationPackageState PackageState,
            long TotalPackageSize,
            long FileCRC,
            string QueueSetName)
        {
            // Passes int.MinValue as the classification ID. If looking up that key throws,
            // NewReplicationPackage5 falls back to the default classification.
            NewReplicationPackage(ServerName, DestinationURL, ID, SiteID, WebID, PackageID, Name, PublishServerID, ReplicatorVersion, UploadPackage, PackageState, TotalPackageSize, FileCRC, QueueSetName, int.MinValue);
        }
        [WebMethod(MessageName = "NewReplicationPackage5")]
        public void NewReplicationPackage(
            String ServerName,
            string DestinationURL,
            Guid ID,
            Guid SiteID,
            Guid WebID,
            Guid PackageID,
            String Name,
            Guid PublishServerID,
            String ReplicatorVersion,
            bool UploadPackage,
            ReplicationPackageState PackageState,
            long TotalPackageSize,
            long FileCRC,
            string QueueSetName,
            int ClassificationId)
        {
            SPPublishServer p = null;
            try
            {
                // A publish server that cannot be resolved stops the notice before any lookup by
                // site or server.
                p = (SPPublishServer)getPublishServer();
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
            }
            try 
            {
                // When a destination URL is given, the caller's SiteID is replaced by the ID of
                // the site resolved from it. Any failure is swallowed and the warning is dropped,
                // so the original SiteID is kept.
                if (DestinationURL != null && DestinationURL.Length > 0)
                {
                    string warning = string.Empty;
                    SiteID = p.DetermineSite(DestinationURL, SiteID, out warning).ID;
				}
            }
            catch { }

            Server s = null;
            try
            {
                // The server whose name matches is preferred, but only if its remote ID equals the
                // caller's. A lookup error or an ID mismatch leaves s null, so the remote-ID
                // lookup below decides.
                s = p.Servers.GetServerByName(ServerName);
                if (s.RemoteVirtualServerID != PublishServerID)
                {
                    s = null;
                }
            }
            catch { }

            if (s == null)
            {
                try
                {
                    s = p.Servers.GetServerByRemoteVirtualServerID(PublishServerID);
                }
                catch (Exception e)
                {
                    throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
                }
            }
            // A server with inbound replication switched off is rejected before a sequence number
            // is requested.
            if (!s.EnableInbound)
            {
                throw SoapExceptionEngine.GetSoapException(
                    ResourceText.GetString("INBOUND_REP_IS_DISABLED", p.Url),
                    string.Empty,
                    null,
                    "",
                    true);
            }

            Classification c = null;
            try
            {
                // Any exception from the classification lookup falls back to the default
                // classification. The chosen classification's queue number becomes part of the
                // sequence key.
                c = p.Classifications[ClassificationId];
            }
            catch
            {
                c = p.Classifications.DefaultClassification;
            }
            // The key joins the remote server ID, the site ID and the queue number, then
            // upper-cases the result. For example, two GUIDs followed by queue number 2 give one
            // string of both GUIDs in capitals ending in 2, the same however the GUIDs were cased.
            string sequenceKey = string.Format("{0}{1}{2}", s.RemoteVirtualServerID, SiteID.ToString(), c.QueueNumber).ToUpper();
            // If GetNextSequenceNumber throws, long.MinValue stays as the sequence number and the
            // package is still recorded with it.
            long sequenceNumber = long.MinValue;
            try
            {
                sequenceNumber = p.GetNextSequenceNumber(s.RemoteVirtualServerID, sequenceKey);
            }
            catch { }
            NewReplicationPackage(ServerName, DestinationURL, ID, SiteID, WebID, PackageID, Name, PublishServerID, ReplicatorVersion, UploadPackage, PackageState, TotalPackageSize, FileCRC, QueueSetName, ClassificationId, sequenceKey, sequenceNumber);
        }
        [WebMethod(MessageName = "NewReplicationPackage6")]
        public void NewReplicationPackage(
                String ServerName,
                string DestinationURL,
                Guid ID,
                Guid SiteID,
                Guid WebID,
                Guid PackageID,
                String Name,
                Guid PublishServerID,
                String ReplicatorVersion,
                bool UploadPackage,
                ReplicationPackageState PackageState,
                long TotalPackageSize,
                long FileCRC,
                string QueueSetName,
                int ClassificationId,
                string SequenceKey,
                long SequenceNumber)
		{
			SPPublishServer p = null;
			try
			{
				p = (SPPublishServer)getPublishServer();
			}
			catch (Exception e)
			{
                // Failures in this form are wrapped in a ReplicatorException numbered BadRequest,
                // so the fault carries that error number. The earlier forms pass on the raw
                // exception.
                ReplicatorException ex = new ReplicatorException(e.Message, e);
                ex.Number = ReplicatorException.ErrorNumber.BadRequest;
				throw SoapExceptionEngine.GetSoapException(e.Message,"", ex, "",true);
			}
            // Runs before any site or server lookup; see checkVersion for what an unparseable
            // version string does.
            checkVersion(p.Replicator, ReplicatorVersion);
            try 
            {
                if (DestinationURL != null && DestinationURL.Length > 0)
                {
                    string warning = string.Empty;
                    SiteID = p.DetermineSite(DestinationURL, SiteID, out warning).ID;
				}
            }
            catch { }

			Server s = null;
			try
			{
                // Same server choice as in NewReplicationPackage5: a name match counts only if its
                // remote ID agrees, and otherwise the remote-ID lookup is used.
                s = p.Servers.GetServerByName(ServerName);
                if (s.RemoteVirtualServerID != PublishServerID)
                {
                    s = null;
                }
			}
			catch {}

			if (s == null)
			{
			    try
			    {
				    s = p.Servers.GetServerByRemoteVirtualServerID(PublishServerID);
			    }
			    catch (Exception e)
			    {
                    ReplicatorException ex = new ReplicatorException(e.Message, e);
                    ex.Number = ReplicatorException.ErrorNumber.BadRequest;
				    throw SoapExceptionEngine.GetSoapException(e.Message,"", ex, "",true);
			    }
            }
			// The fault for disabled inbound replication also carries the BadRequest number, like
			// every other rejection in this method.
			if (!s.EnableInbound)
			{
                ReplicatorException ex = new ReplicatorException(
					ResourceText.GetString("INBOUND_REP_IS_DISABLED", p.Url));
                ex.Number = ReplicatorException.ErrorNumber.BadRequest;
				throw SoapExceptionEngine.GetSoapException(
								ResourceText.GetString("INBOUND_REP_IS_DISABLED", p.Url),
								string.Empty,
                                ex,
								"",
								true);
			}

            try
            {
                ReplicationPackage rp = null;
                try
                {
                    // A package already stored under this ID is reused, so a repeated notice does
                    // not add a second record. A missing key leaves rp null.
                    rp = p.ReplicationPackages[ID] as ReplicationPackage;
                }
                catch (KeyNotFoundException) { }
                if (rp == null)
                {
                    // Only KeyNotFoundException falls back to the default classification here.
                    // Other errors reach the outer catch and are reported as a cascading-package
                    // error.
                    Classification c = null;
                    try
                    {
                        c = p.Classifications[ClassificationId];
                    }
                    catch (KeyNotFoundException)
                    {
                        c = p.Classifications.DefaultClassification;
                    }
                    // The new record is inbound, linked only to the resolved server, and starts in
                    // the Aborted state. It carries the caller's sequence key and number and the
                    // chosen classification; the remaining flag and number arguments are fixed
                    // values.
                    rp = p.ReplicationPackages.Add(
                            p,
                            ID,
                            ReplicationDirection.Inbound,
                            Brabefen.Replicator.Interfaces.PackageState.Aborted,
                            new List<Server>() { s },
                            true,
                            SiteID,
                            s.RemoteVirtualServerID,
                            SequenceKey,
                            SequenceNumber,
                            c,
                            false,
                            true,
                            -1,
                            false
                            );
                    // The package is saved before any connection is attached to it.
                    rp.Update();
                }
                else
                {
                    // A package seen before is marked for preprocessing again instead of being
                    // created anew.
                    rp.MarkPackagePreprocess();
                }

                // A connection for this server is added only once. A repeated notice from the same
                // server leaves the existing connection as it is.
                if (rp.PackageConnections.GetByServerId(s.ServerID) == null)
                {
                    PackageConnection PackageConnection = rp.PackageConnections.Add(
                                                    s.ServerID,
                                                    Brabefen.Replicator.Interfaces.PackageState.Transferring,
                                                    PackageStatus.Active,
                                                    PackageDataState.Pending,
                                                    PackageConnection.PackageConnectionStatus.None,
                                                    string.Empty,
                                                    true,
                                                    DestinationURL,
                                                    Guid.Empty,
                                                    Guid.Empty,
                                                    false);
                    // The alert fields copy the package's current state and local status. The
                    // remote side is recorded as Transferring and Active, the same values the
                    // connection was created with.
                    PackageConnection.AlertState = rp.State;
                    PackageConnection.AlertStatus = rp.LocalStatus;
                    PackageConnection.RemoteState = Brabefen.Replicator.Interfaces.PackageState.Transferring;
                    PackageConnection.RemoteStatus = PackageStatus.Active;
                    PackageConnection.Update();
                    PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "NewPackage");
                }
                // Runs for new and repeated notices alike, flagging the package as needing
                // attention with both flags set.
                rp.MarkPackageAttentionNeeded(true, true);
            }
            catch (Exception e)
            {
                // Any failure while recording is reported under the localized cascading-package
                // message, with the original as the inner exception and the number BadRequest.
                ReplicatorException re = new ReplicatorException(ResourceText.GetString("ERROR_CASCADING_PACKAGE"), e);
                re.Number = ReplicatorException.ErrorNumber.BadRequest;
                throw SoapExceptionEngine.GetSoapException(re.Message, "", re, "", true);
            }
		}

        [WebMethod]
		public bool PackageError(Guid PackageID, string ErrorMessage)
		{
            try
            {
                bool RetryDataTransfer = false;
                // getReplicationQueueItem throws when the last queue lookup fails, so an unknown
                // package ID becomes a SOAP fault. A null item is skipped quietly.
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    if (queueItem.PackageConnection != null)
                    {
                        queueItem.PackageConnection.RemoteStatus = PackageStatus.Error;
                        queueItem.PackageConnection.ConnectionStatusMessage = ErrorMessage;
                        queueItem.PackageConnection.Update();
                        queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Error, PackageDataState.None, string.Format("Error - {0}", ErrorMessage));
                    }
                    // Only for a firewalled receiver are the package's current values copied into
                    // the connection's alert fields.
                    if (IsFirewalledReceiver(queueItem))
                    {
                        forceAlertStatusNotification(queueItem);
                    }
                }
                return RetryDataTransfer;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

		[WebMethod]
		public bool PackageDownloadStarted(Guid PackageID, DateTime DownloadStartedDateTime)
		{
            try
            {
                bool CancelDownload = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    // Only a Transferring notification is logged; the state of the queue item and
                    // the connection is left as it is.
                    queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "Transferring");
                }
                return CancelDownload;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

		[WebMethod]
		public bool PackageDownloadCompleted(Guid PackageID, DateTime DownloadStartedDateTime)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    // A firewalled receiver also marks the queue item's download as complete,
                    // using the caller's start time.
                    bool IsFireWalledServer = IsFirewalledReceiver(queueItem);
                    if (IsFireWalledServer)
                    {
                        queueItem.MarkDownloadComplete(DownloadStartedDateTime, false, true);
                    }
                    // Sets the connection's remote state for the item's direction. For a
                    // firewalled receiver it also refreshes the alert fields.
                    markConnectionAsDownloaded(queueItem, IsFireWalledServer);
                    if (queueItem.PackageConnection != null)
                    {
                        queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "TransferComplete");
                    }
                }
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

        /// <summary>
        /// For an outbound item the remote side has the package, so it is recorded as
        /// TransferComplete and Success; for an inbound item it stays Transferring and Active. The
        /// status message is then cleared and the connection saved after any alert refresh, which
        /// saves on its own. A null PackageConnection makes this throw.
        /// </summary>
        private static void markConnectionAsDownloaded(ReplicationQueueItem queueItem, bool UpdateAlerted)
        {
            if (queueItem.LogicalDirection == ReplicationDirection.Outbound)
            {
                queueItem.PackageConnection.RemoteState = PackageState.TransferComplete;
                queueItem.PackageConnection.RemoteStatus = PackageStatus.Success;
            }
            else
            {
                queueItem.PackageConnection.RemoteState = PackageState.Transferring;
                queueItem.PackageConnection.RemoteStatus = PackageStatus.Active;
            }
            if (UpdateAlerted)
            {
                forceAlertStatusNotification(queueItem);
            }
            queueItem.PackageConnection.ConnectionStatusMessage = string.Empty;
            queueItem.PackageConnection.Update();
        }

		[WebMethod]
		public bool PackageWaiting(Guid PackageID, DateTime DateTime, string StatusMessage)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
	            if (queueItem != null)
	            {
                    // Handled like a completed download: the remote state is set first, then a
                    // Waiting notification is logged.
                    markConnectionAsDownloaded(queueItem, IsFirewalledReceiver(queueItem));
                    queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "Waiting");
	            }
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}
		
		[WebMethod]
		public bool PackageWaitingForData(Guid PackageID, DateTime DateTime, string StatusMessage, long FileCRC)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                // Unlike the other callbacks, a null result from the lookup is turned into an
                // error that names the package ID.
                if (queueItem == null) throw new ReplicatorException("Can't find Queue item. PackageID='" + PackageID + "'");
                // Passes the status message and file CRC to the queue item's retrieve-data-blocks
                // marking, then logs WaitingForDataBlocks.
                queueItem.MarkRetrieveDataBlocks(StatusMessage, FileCRC);
                queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "WaitingForDataBlocks");
                return OK;
            }
            catch (Exception e)
			{
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
			}
		}

		[WebMethod]
		public void TransferDataBlocks(Guid PackageID, bool UploadPackage, long FileCRC)
		{
            try
            {
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                // Acts only while the item is waiting for a package data transfer. In any other
                // state, or for a null item, the call does nothing, so a repeated request has no
                // effect.
                if (queueItem != null && queueItem.State == ReplicationQueueItemState.WaitingForPackageDataTransfer)
                {
                    queueItem.MarkDataBlockTransfer(UploadPackage, FileCRC);
                    queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "TransferDataBlocks");
                }
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

		[WebMethod]
		public bool PackageReadyToProcess(Guid PackageID, DateTime DateTime)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    // Logs only; the package and connection state stay unchanged.
                    queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "PackageReadyToProcess");
                }
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

		[WebMethod]
		public bool ApplyingPackage(Guid PackageID, DateTime Time)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    // Logs an Applying notification and changes nothing else.
                    queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "Applying");
                }
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}
		[WebMethod]
		public bool PackageAppliedWithErrors(Guid PackageID, DateTime CompletionDateTime, bool ContainsConflict, string Status)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = getReplicationQueueItem(PackageID, true);
                if (queueItem != null)
                {
                    // The firewalled check is read before the item is marked applied with errors.
                    bool IsFireWalledServer = IsFirewalledReceiver(queueItem);
                    queueItem.MarkAppliedWithErrors(CompletionDateTime, ContainsConflict, true, Status);
                    // Events are marked transferred here as well as on success, so an application
                    // with errors also closes out the package's events.
                    markReplicationPackageEventsTransferred(queueItem.PackageID);
                    if (queueItem.PackageConnection != null)
                    {
                        // Remote state Applied with status Error, and the status text kept as the
                        // connection message.
                        queueItem.PackageConnection.RemoteState = PackageState.Applied;
                        queueItem.PackageConnection.RemoteStatus = PackageStatus.Error;
                        queueItem.PackageConnection.ConnectionStatusMessage = Status;
                        queueItem.PackageConnection.Update();
                        queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Error, PackageDataState.None, string.Format("AppliedWithErrors - {0}", Status));
                    }
                    if (IsFireWalledServer)
                    {
                        forceAlertStatusNotification(queueItem);
                    }
                }
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

		[WebMethod]
		public bool PackageApplied(Guid PackageID, DateTime CompletionDateTime, bool ContainsConflict, string Status)
		{
            try
            {
                bool OK = false;
                ReplicationQueueItem queueItem = null;
                // Only a KeyNotFoundException escaping the lookup is swallowed, leaving queueItem
                // null so the method returns quietly. Other errors reach the outer catch.
                try 
                {
                    queueItem = getReplicationQueueItem(PackageID, true);
                }
                catch (KeyNotFoundException) {}
                if (queueItem != null)
                {
                    bool IsFireWalledServer = IsFirewalledReceiver(queueItem);
                    queueItem.MarkApplied(CompletionDateTime, ContainsConflict, true, Status);
                    markReplicationPackageEventsTransferred(queueItem.PackageID);
                    if (queueItem.PackageConnection != null)
                    {
                        queueItem.PackageConnection.RemoteState = PackageState.Applied;
                        queueItem.PackageConnection.RemoteStatus = PackageStatus.Active;
                        queueItem.PackageConnection.ConnectionStatusMessage = Status;
                        queueItem.PackageConnection.Update();
                        queueItem.PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "Applied");
                        // Here the alert refresh runs only inside the connection check, while
                        // PackageAppliedWithErrors runs it regardless;
                        // forceAlertStatusNotification checks for a null connection itself.
                        if (IsFireWalledServer)
                        {
                            forceAlertStatusNotification(queueItem);
                        }
                    }
                }
                
                return OK;
            }
            catch (Exception e)
            {
                throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", true);
            }
		}

        /// <summary>
        /// Reading queueItem.Server can throw KeyNotFoundException. That case counts as not
        /// firewalled instead of failing the callback.
        /// </summary>
        private static bool IsFirewalledReceiver(ReplicationQueueItem queueItem)
        {
            bool IsFireWalledServer = false;
            try
            {
                IsFireWalledServer = queueItem.Server.ServerReplicationMode == ReplicationMode.FirewalledReceiver;
            }
            catch (KeyNotFoundException) { }
            return IsFireWalledServer;
        }

        /// <summary>
        /// Copies the package's state, local status and data state into the connection's alert
        /// fields and saves the connection. An item without a connection is left alone.
        /// </summary>
        private static void forceAlertStatusNotification(ReplicationQueueItem queueItem)
        {
            if (queueItem.PackageConnection != null)
            {
                queueItem.PackageConnection.AlertState = queueItem.ReplicationPackage.State;
                queueItem.PackageConnection.AlertStatus = queueItem.ReplicationPackage.LocalStatus;
                queueItem.PackageConnection.AlertPackageData = queueItem.ReplicationPackage.DataState;
                queueItem.PackageConnection.Update();
            }
        }
		#endregion

		#region Reports

		[WebMethod(MessageName="BuildReplicationReport")]
		public Lorvevex.Replicator.ReplicationReport BuildReplicationReport(
			string SiteURL,
			Guid SiteID,
			Guid WebID,
			Guid ReplicationObjectID,
			string ListName)
		{
			// Reports on the whole list: an empty relative URL and no restriction to a folder.
			return this.BuildReplicationReport(SiteURL, SiteID, WebID, ReplicationObjectID, ListName, string.Empty, false);
		}
		[WebMethod(MessageName="BuildReplicationReport1")]
		public Lorvevex.Replicator.ReplicationReport BuildReplicationReport(
			string SiteURL,
			Guid SiteID,
			Guid WebID,
			Guid ReplicationObjectID,
			string ListName,
            string ListRelativeURL,
            bool OnlySpecifiedFolder)
		{
			// Allows up to 600 seconds, because building the report can read a large list.
			this.Server.ScriptTimeout = 600;
			System.Globalization.CultureInfo EnCulture = new System.Globalization.CultureInfo("en-US", true);
			try
			{
                SPPublishServer ps = (SPPublishServer)getPublishServer();
                string warningMessage = string.Empty;
                // Resolves the site from its URL and ID, then the web from its ID; the warning
                // from site resolution is passed on to DetermineWeb.
                Web CD = ps.DetermineSite(SiteURL, SiteID, out warningMessage).DetermineWeb(warningMessage, WebID);
                // The root folder is included in the list collection before the named list is read
                // and exported.
                CD.SPWeb.Lists.IncludeRootFolder = true;
                return CD.Lists[ListName].ExportReport(CD.PublishServer.Connection, CD, ReplicationObjectID, ListRelativeURL, OnlySpecifiedFolder);
			}
			catch (ArgumentException e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message, "", e, "", false);			
			}
			catch (Exception e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "", true);
			}
		}

		#endregion

		#region Utility
		private Uri getVirtualServerURI()
		{
			return new Uri(
				Context.Request.Url.Scheme + 
				"://" + 
				Context.Server.MachineName + 
				":" + 
				Context.Request.Url.Port);
		}

		/// <summary>
		/// Returns the publish server registered under the ID of the web application serving this
		/// request. It throws a ReplicatorException with localized text in three cases: no web
		/// application can be found, none is registered for it, or it is disabled.
		/// </summary>
		private PublishServer getPublishServer()
		{
			// A new Replicator is built on every call, so nothing is cached on the handler between
			// lookups.
			Replicator R = new Replicator();
			
			PublishServer p = null;

			Microsoft.SharePoint.Administration.SPWebApplication webapp = Microsoft.SharePoint.WebControls.SPControl.GetContextWebApplication(Context);
			if(webapp == null)
			{
				throw new ReplicatorException(ResourceText.GetString("REMOTE_WEB_APP_UNABLE_TO_DETERMINE", Context.Request.Url));
			}
   
			p = R.PublishServers.GetPublishServerByID(webapp.Id);

			if (p == null)
			{
				throw new ReplicatorException(ResourceText.GetString("REMOTE_WEB_APP_DOESNT_APPEAR_TO_BE_REP_ENABLED", Context.Request.Url));
			}

			if (!p.Enabled)
			{
				throw new ReplicatorException(ResourceText.GetString("REP_IS_DISABLED_ON_REMOTE_WEB_APP"));
			}
    
			return p;
		}
		/// <summary>
		/// Searches the outbound queue first, then the inbound queue when CheckInboundQueue is true
		/// and nothing was found. The outbound error is cleared before the inbound lookup, so only
		/// the last lookup's error counts. For example, if the outbound lookup misses and the
		/// inbound one finds the item, it is returned; if both miss, an error is thrown.
		/// </summary>
		private ReplicationQueueItem getReplicationQueueItem(Guid ID, bool CheckInboundQueue)
		{
			ReplicationQueueItem i = null;

			PublishServer p = getPublishServer();

			if (!p.Enabled)
			{
				throw new ReplicatorException(ResourceText.GetString("REMOTE_WEB_APP_IS_DISABLED"));
			}

			System.Collections.Generic.KeyNotFoundException ex = null;
			try
			{
				i = p.ReplicationQueue.GetOutBoundReplicationQueueItemByID(ID);
			}
			catch (System.Collections.Generic.KeyNotFoundException knfe)
			{
				ex = knfe;
			}
			if (i == null && CheckInboundQueue)
			{
				ex = null;
				try
				{
					i = p.ReplicationQueue.GetInBoundReplicationQueueItemByID(ID);
				}
				catch (System.Collections.Generic.KeyNotFoundException knfe)
				{
					ex = knfe;
				}
			}
			// On failure the package is looked up among all packages, so that the error number can
			// tell an aborted package (PackageAborted) from an absent one (EntityNotFound).
			if (ex != null)
			{
				ReplicationPackage rp = null;
				try
				{
					rp = (ReplicationPackage)p.AllReplicationPackages[ID];
				}
				catch (KeyNotFoundException)
				{
				}
				ReplicatorException re = new ReplicatorException((ex).Message, false);
				re.Number = ReplicatorException.ErrorNumber.EntityNotFound;
				if (rp != null && rp.State == PackageState.Aborted)
				{
					re.Number = ReplicatorException.ErrorNumber.PackageAborted;					
				}
				throw re;
			}
			// Can return null when a lookup returns null without throwing; callers check for that
			// case.
			return i;
		}

		/// <summary>
		/// Loads the package again through a fresh publish server, marks each of its events as
		/// transferred and saves the package. An unknown package ID does nothing.
		/// </summary>
		private void markReplicationPackageEventsTransferred(Guid PackageID)
		{
			PublishServer p = getPublishServer();
			if (p != null)
			{
				ReplicationPackage Rp = null;
				try {Rp = (ReplicationPackage)p.ReplicationPackages[PackageID];
					// Set right after loading and before Events is enumerated below.
					Rp.OnlyBaseEventTypes = true;
				}
				catch (KeyNotFoundException) {}

				if (Rp != null)
				{
					foreach (ReplicationPackageEvent rpe in Rp.Events)
                    {
						rpe.MarkTransferred();
					}
					Rp.Update();
				}

			}
		}
		#endregion

		[WebMethod]
		public Guid RetrieveMapID(Guid SiteID, Guid WebID, string Url)
		{
			Guid ret = Guid.Empty;
			SPPublishServer p = null;
			try
			{
				p = (SPPublishServer)getPublishServer();
			}
			catch (Exception e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}
			string warning = string.Empty;
			try
			{
				Web CD = null;
				CD = p.DetermineSite(Url, SiteID, out warning).DetermineWeb(warning, WebID);

				// Exactly one map must belong to the web's entity; none or several raise an error
				// naming the web URL, which is reported as a SOAP fault.
				var maps = p.Connection.FetchMapsByEntityContainer(CD.Entity);
				if (maps.Count == 0)
				{
					throw new ReplicatorException("No maps exists at the site '" + CD.SPWeb.Url + "'");
				}
				if (maps.Count > 1)
				{
					throw new ReplicatorException("More than one maps exists at the site '" + CD.SPWeb.Url + "'");
				}
				ret = maps[0].ID;
			}
			catch (Exception e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}

			return ret;
		}

		/// <summary>
		/// Returns with no value once a server record is found by name and remote ID, or by remote
		/// ID alone. Only a failure to resolve the publish server or an exception from the
		/// remote-ID lookup reaches the caller, as a SOAP fault.
		/// </summary>
		[WebMethod]
		public void VerifyConnection(string ServerName, Guid PublishServerID)
		{
			PublishServer p = null;
			try
			{
				p = getPublishServer();
			}
			catch (Exception e)
			{
				throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
			}

			Server s = null;
			try
			{
				// A name match counts only if its remote ID equals the caller's; otherwise the
				// lookup falls back to the remote ID, as in NewReplicationPackage5.
				s = p.Servers.GetServerByName(ServerName);
				if (s.RemoteVirtualServerID != PublishServerID)
				{
					s = null;
				}
			}
			catch { }

			if (s == null)
			{
				try
				{
					s = p.Servers.GetServerByRemoteVirtualServerID(PublishServerID);
				}
				catch (Exception e)
				{
					throw SoapExceptionEngine.GetSoapException(e.Message,"", e, "",true);
				}
			}
		}

	}
}
