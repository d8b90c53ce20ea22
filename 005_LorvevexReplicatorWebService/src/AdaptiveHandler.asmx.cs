/*
 * Exposes SOAP web methods that let a remote web application read and update the state of
 * replication packages on the publish server of the SharePoint web application serving the
 * request. Every web method starts from getPublishServer, which resolves that publish server from
 * the request context and rejects the call when replication is missing or disabled. The read
 * methods go through getPackage, which looks in the package collection and then in the replication
 * queue. The update methods find the calling server, require inbound replication on it, and record
 * the remote state through updatePackageConnection or by creating a new package.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Lorvevex.Replicator;
using System.Collections.Generic;

namespace Lorvevex.Replicator.WebService
{
	/// <summary>
	/// RequestElement routing picks the method from the first element of the SOAP body, so the two
	/// CascadePackage overloads need distinct MessageName values.
	/// </summary>
	[WebService(Namespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler"), SoapDocumentService(RoutingStyle=SoapServiceRoutingStyle.RequestElement)]
	public class AdaptiveHandler : System.Web.Services.WebService
	{
		public AdaptiveHandler()
		{
		}

		/// <summary>
		/// Returns the publish server registered under the ID of the current web application. It
		/// throws ReplicatorException when the web application can't be found, when no publish
		/// server exists for it, or when that server is disabled, so callers get either an enabled
		/// server or an exception.
		/// </summary>
		private Lorvevex.Replicator.PublishServer getPublishServer()
		{
			Replicator repMgr = new Replicator();

			PublishServer ps = null;
			// The web application comes from the request context, so the service acts for
			// whichever web application it is hosted under.
			Microsoft.SharePoint.Administration.SPWebApplication webApp = Microsoft.SharePoint.WebControls.SPControl.GetContextWebApplication(this.Context);
			if ( webApp == null )
				throw new Brabefen.Replicator.ReplicatorException("Unable to determine Web Application. Url '" + this.Context.Request.Url + "'");

			// A lookup failure is swallowed so it surfaces as the "not replication enabled" error
			// with ReplicatorNotEnabled.
			try
			{
				ps = repMgr.PublishServers.GetPublishServerByID(webApp.Id);
			}
			catch(Brabefen.Replicator.ReplicatorException)
			{
			}

			if ( ps == null )
			{
				// The missing and the disabled case both carry ReplicatorNotEnabled; only the
				// resource text tells them apart.
				throw new Brabefen.Replicator.ReplicatorException( Lorvevex.Replicator.Utilities.ResourceText.GetString("REMOTE_WEB_APP_DOESNT_APPEAR_TO_BE_REP_ENABLED",this.Context.Request.Url),Brabefen.Replicator.ReplicatorException.ErrorNumber.ReplicatorNotEnabled);
			}
			else if ( ps.Enabled == false )
			{
				throw new Brabefen.Replicator.ReplicatorException( Lorvevex.Replicator.Utilities.ResourceText.GetString("REP_IS_DISABLED_ON_REMOTE_WEB_APP"),Brabefen.Replicator.ReplicatorException.ErrorNumber.ReplicatorNotEnabled);
			}
			return ps;
		}

		/// <summary>
		/// Returns the package with PackageId, or null when neither the package collection nor the
		/// replication queue holds it. When ConfirmDataState is true and a live package is found,
		/// it calls MarkPackageAttentionNeeded if the status is Attention, and it sets the alert
		/// data of the connection to RemoteWebAppId to NotPresent. A failure to get the publish
		/// server is rethrown as a SOAP exception.
		/// </summary>
		private Lorvevex.Replicator.ReplicationPackage getPackage(Guid RemoteWebAppId, Guid PackageId, bool ConfirmDataState)
		{
			Lorvevex.Replicator.ReplicationPackage package = null;
			Lorvevex.Replicator.PublishServer ps = null;
			try
			{
				ps = getPublishServer();
			}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}

			try
			{
				package = (Lorvevex.Replicator.ReplicationPackage)( ps.ReplicationPackages[PackageId] );
				// A deleted package is treated as missing here, but the queue lookup below can
				// still return its queued copy.
				if ( true == package.Deleted )
					package = null;

				//If this is an Alert and we know for sure that the data is present on the origin web app
				//Reset the DataState for the connection to the origin web app
				if ( null != package && ConfirmDataState )
				{
					if ( package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Attention )
					{
						package.MarkPackageAttentionNeeded(true, false);
					}

					//If we're here, it can only be because a Pull has found something locally
					foreach ( PackageConnection connection in package.PackageConnections )
					{
						// Only the first connection whose server points at RemoteWebAppId is
						// reset; any later match keeps its alert data state.
						if ( connection.Server.RemoteVirtualServerID == RemoteWebAppId )
						{
							connection.AlertPackageData = Brabefen.Replicator.Interfaces.PackageDataState.NotPresent; connection.Update();
							break;
						}
					}
				}
			}
			catch ( System.Collections.Generic.KeyNotFoundException )
			{
			}

			// Also reached when the package collection threw KeyNotFoundException; an ID absent
			// from the queue raises ArgumentOutOfRangeException, which leaves null.
			if ( null == package )
				try { package = ps.ReplicationQueue.GetQueueItemByID(PackageId).ReplicationPackage; } catch ( System.ArgumentOutOfRangeException ) {}

			return package;
		}

		/// <summary>
		/// Stores the remote side's reported state, status and data state on the package's
		/// connection to Server, creating that connection when there is none, and saves it. A
		/// Cancelled status then cancels the package, while a Received state may mark the package
		/// events transferred. The notification is logged on the connection last.
		/// </summary>
		private void updatePackageConnection(Guid PackageId, Lorvevex.Replicator.ReplicationPackage Package,
			Lorvevex.Replicator.PublishServer PublishServer, Lorvevex.Replicator.Server Server,
			Brabefen.Replicator.Interfaces.PackageState RemoteState, Brabefen.Replicator.Interfaces.PackageStatus RemoteStatus, Brabefen.Replicator.Interfaces.PackageDataState RemoteDataState)
		{
			PackageConnection con = null;
			con = Package.PackageConnections.GetByServerId(Server.ServerID);
			if ( con == null )
			{
				//create new connection
				con = Package.PackageConnections.Add(Server.ServerID, RemoteState, RemoteStatus,RemoteDataState, 
					Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available, "", false, "", Guid.Empty, Guid.Empty, false);
			}
			else	//update connection
			{
				con.RemoteState = RemoteState;
				con.RemoteStatus = RemoteStatus;
				con.RemotePackageData = RemoteDataState;
			}
			// This is set after both branches, so an existing connection with another status
			// becomes Available again.
			con.ConnectionStatus = Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available;
			con.ConnectionStatusMessage = "";

			con.Update();

			// Cancelled takes priority: a Cancelled report that also says Received never reaches
			// the completion check.
			if ( RemoteStatus == Brabefen.Replicator.Interfaces.PackageStatus.Cancelled )
			{
				Package.MarkCancelled();
			}
			else if ( RemoteState == Brabefen.Replicator.Interfaces.PackageState.Received )
			{
				// Stays true only if every connection reports Received; the loop stops at the
				// first one that does not. With no connections it stays true.
				bool allComplete = true;
				foreach (Lorvevex.Replicator.PackageConnection recon in Package.PackageConnections)
				{
					allComplete = (recon.RemoteState == Brabefen.Replicator.Interfaces.PackageState.Received);
					if ( false == allComplete) break;
				}


				//we want to be sure on the last package that nothing still thinks that it hasn't completed
				//because we're calling direct from the WebServices, we need some help realising this
				foreach ( Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent ev in Package.Events )
				{
					// With connections A Received and B not yet Received, allComplete is false and
					// no event is marked; once B also reports Received, every event is marked.
					if ( allComplete ) ev.MarkTransferred();
				}

				Package.Update();
			}

			con.LogReceiveNotification(RemoteStatus, RemoteDataState, "");
		}

		/// <summary>
		/// Returns true and fills the outputs from the package's family, sequence and state when
		/// getPackage finds it, passing false so no alert data is changed. Otherwise it returns
		/// false with the defaults set below.
		/// </summary>
		[WebMethod]
		public bool RetrieveFullPackageDetails(
			Guid WebAppId,
			Guid PackageId,
			out Guid MapFamilyId,
			out string SequenceKey,
			out long SequenceNumber,
			out Guid PrevPackageId,
			out long PrevSequenceNumber,
			out short State,
			out short Status,
			out short DataState
			)
		{
			Lorvevex.Replicator.ReplicationPackage package = null;
			bool success = false;
			MapFamilyId = Guid.Empty;
			SequenceKey = string.Empty;
			SequenceNumber = long.MinValue;
			PrevPackageId = Guid.Empty;
			PrevSequenceNumber = long.MinValue;
			State = 0;
			Status = -4;
			DataState = 0;

			// KeyNotFoundException counts as not found; any other error, including one getPackage
			// already converted, is wrapped again as a SOAP exception.
			try { package = this.getPackage(WebAppId, PackageId, false); }
			catch ( System.Collections.Generic.KeyNotFoundException ) {}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}

			if ( null != package )
			{
				success = true;
				MapFamilyId = package.FamilyId;
				SequenceKey = package.SequenceKey;
				SequenceNumber = package.SequenceNumber;
				PrevSequenceNumber = package.PrevSequenceNumber;
				PrevPackageId = package.PrevPackageID;
				// The enums travel as short values, and the receiving side casts them back, as
				// UpdatePackageConnection does.
				State = (short)package.State;
				Status = (short)(package.LocalStatus);
				DataState = (short)package.DataState;
			}
			return success;
		}

		/// <summary>
		/// Does the same lookup as RetrieveFullPackageDetails but returns only state, status and
		/// data state. ConfirmState is passed on to getPackage, so true also resets the Attention
		/// status and the alert data of the connection to RemoteWebAppId. When the package is not
		/// found, State defaults to -1 here rather than 0.
		/// </summary>
		[WebMethod]
		public bool ConfirmPackageState(
			Guid RemoteWebAppId,
			Guid PackageId,
			bool ConfirmState,
			out short State,
			out short Status,
			out short DataState
			)
		{
			Lorvevex.Replicator.ReplicationPackage package = null;
			bool success = false;
			State = -1;
			Status = -4;
			DataState = 0;
			
			try		{ package = this.getPackage(RemoteWebAppId, PackageId, ConfirmState); }
			catch ( System.Collections.Generic.KeyNotFoundException ) {}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}

			if ( null != package )
			{
				success = true;
				State = (short)package.State;
				Status = (short)(package.LocalStatus);
				DataState = (short)package.DataState;
			}
			return success;
		}

		/// <summary>
		/// Applies a status report from remote web application WebAppId to an existing package,
		/// after checking that inbound replication is enabled on its Server record. Unlike
		/// CascadePackage, a missing package is an error, raised with ErrorNumber.Cancelled and
		/// sent back as a SOAP exception.
		/// </summary>
		[WebMethod]
		public void UpdatePackageConnection(Guid WebAppId, Guid PackageId, short State, short Status, short DataState)
		{
			Lorvevex.Replicator.PublishServer ps = null;
			try
			{
				ps = getPublishServer();
			}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}

			Lorvevex.Replicator.Server server = null;
			if ( null == server )
			{
				try
				{
					server = ps.Servers.GetServerByRemoteVirtualServerID(WebAppId);
				}
				catch ( Exception ex )
				{
					throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
				}
			}

			if ( false == server.EnableInbound )
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(Lorvevex.Replicator.Utilities.ResourceText.GetString("INBOUND_REP_IS_DISABLED")
					, string.Empty, null, "", true);


			Lorvevex.Replicator.ReplicationPackage package = null;
			try
			{
				try
				{
					package = (Lorvevex.Replicator.ReplicationPackage)( ps.ReplicationPackages[PackageId] );
					package.OnlyBaseEventTypes = true;
				}
				catch ( System.Collections.Generic.KeyNotFoundException )
				{
					throw new Brabefen.Replicator.ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("PACKAGE_MISSING",PackageId),Brabefen.Replicator.ReplicatorException.ErrorNumber.Cancelled);
				}
						
				updatePackageConnection(PackageId, package, ps, server, 
					(Brabefen.Replicator.Interfaces.PackageState)State,
					(Brabefen.Replicator.Interfaces.PackageStatus)Status,
					(Brabefen.Replicator.Interfaces.PackageDataState)DataState
					);
			}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}
		}

		/// <summary>
		/// This message form has no TargetID and forwards to CascadePackage2 with Guid.Empty as the
		/// target.
		/// </summary>
		[WebMethod(MessageName = "CascadePackage")]
		public void CascadePackage(Guid OriginWebAppId, Guid WebAppId, Guid PackageId, Guid MapFamilyId, Guid MapId, string SequenceKey, long SequenceNumber,
			Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer)
		{
			this.CascadePackage(OriginWebAppId, WebAppId, PackageId, MapFamilyId, MapId, SequenceKey, SequenceNumber,
				PrevPackageID, PrevSequenceNumber, State, Status, DataState, ClassificationId, Name, QueueSetName, TotalPackageSize, SetSpecificServer, Guid.Empty);

		}
		/// <summary>
		/// Creates or updates the local copy of a package that remote web application WebAppId
		/// announces. After the same publish server, server and inbound checks as
		/// UpdatePackageConnection, a known package has its connection updated through
		/// updatePackageConnection. An unknown PackageId instead creates a package in Creating
		/// state with the given sequence and map data, plus a connection to the sending server.
		/// </summary>
		[WebMethod(MessageName = "CascadePackage2")]
		public void CascadePackage(Guid OriginWebAppId, Guid WebAppId, Guid PackageId, Guid MapFamilyId, Guid MapId, string SequenceKey, long SequenceNumber,
			Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer, Guid TargetID)
		{
			Lorvevex.Replicator.PublishServer ps = null;
			try
			{
				ps = getPublishServer();
			}
			catch ( Exception ex )
			{
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
			}

			Lorvevex.Replicator.Server server = null;
			if ( null == server )
			{
				try
				{
					server = ps.Servers.GetServerByRemoteVirtualServerID(WebAppId);
				}
				catch ( Exception ex )
				{
					throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
				}
			}

			if ( false == server.EnableInbound )
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(Lorvevex.Replicator.Utilities.ResourceText.GetString("INBOUND_REP_IS_DISABLED")
					, string.Empty, null, "", true);


			Lorvevex.Replicator.ReplicationPackage package = null;
			try
			{
				package = (Lorvevex.Replicator.ReplicationPackage)( ps.ReplicationPackages[PackageId] );
				package.OnlyBaseEventTypes = true;
			}
			catch ( System.Collections.Generic.KeyNotFoundException ) {}
			catch ( Exception ex )
			{
				// Only the message is passed on here; the inner exception is not.
				throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, string.Empty, null, "", true);
			}

			if ( null == package )
			{
				//create new item
				System.Collections.Generic.List<Lorvevex.Replicator.Server> FixedCascadeServers = new System.Collections.Generic.List<Lorvevex.Replicator.Server>();
				// With SetSpecificServer, the sending server is the single fixed cascade server;
				// otherwise the list stays empty.
				if ( SetSpecificServer ) FixedCascadeServers.Add(server);
				try
				{
					Lorvevex.Replicator.Classification cls = null;
					// Any failure reading ClassificationId, not only a missing key, falls back to
					// the default classification.
					try { cls = ps.Classifications[ClassificationId]; }
					catch
					{
						cls = ps.Classifications.DefaultClassification;
					}

					Brabefen.Replicator.Interfaces.ReplicationDirection rd = Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound;
					// The package is Outbound only when OriginWebAppId equals this publish
					// server's RemoteID; any other origin counts as Inbound.
					if ( OriginWebAppId == ps.RemoteID )
						rd = Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound;

					package = ps.ReplicationPackages.Add(ps, PackageId, rd,
						Brabefen.Replicator.Interfaces.PackageState.Creating, 
						cls,
						true, FixedCascadeServers,
						SetSpecificServer, TargetID, OriginWebAppId,
						SequenceKey,SequenceNumber,PrevPackageID,PrevSequenceNumber,MapFamilyId,Guid.Empty,MapId, QueueSetName, cls.InternalId, -1);
					
					package.Update();
					Lorvevex.Replicator.PackageConnection con;

					con = package.PackageConnections.Add(server.ServerID,
						(Brabefen.Replicator.Interfaces.PackageState)State,
						(Brabefen.Replicator.Interfaces.PackageStatus)Status,
						(Brabefen.Replicator.Interfaces.PackageDataState)DataState,
						Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available, "", false, string.Empty, Guid.Empty, Guid.Empty, false);

					// The alert values come from the newly saved package, while the remote values
					// above come from the caller's report.
					con.AlertState = package.State;
					con.AlertStatus = package.LocalStatus;
					con.AlertPackageData = package.DataState;
					con.Update();
					con.LogReceiveNotification((Brabefen.Replicator.Interfaces.PackageStatus)Status, (Brabefen.Replicator.Interfaces.PackageDataState)DataState, "");
				}
				catch ( Exception ex )
				{
					// Errors during creation pass CascadePackage as the second argument, where the
					// other conversions pass an empty string.
					throw Lorvevex.Replicator.Utilities.SoapExceptionEngine.GetSoapException(ex.Message, "CascadePackage", ex, "", true);
				}
			}
			else
			{
				updatePackageConnection(PackageId, package, ps, server,
					(Brabefen.Replicator.Interfaces.PackageState)State,
					(Brabefen.Replicator.Interfaces.PackageStatus)Status,
					(Brabefen.Replicator.Interfaces.PackageDataState)DataState
					);
			}

		}
	}
}
