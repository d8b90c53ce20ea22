/*
 * Checks the arguments for exporting replication packages, then resolves the publish server from
 * the Url and the connection from ServerName or Connection. Both are handed to
 * OfflineTransport.Export along with the export path and the Force flag. Only a connection whose
 * transport is Offline or Gateway is exported. Any other transport, or no connection found, ends
 * in a ReplicatorException.
 */
using System;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Jobs
{
	[Serializable()]
	public class OfflineExport : MapBase
	{
		/// <summary>
		/// Passed to Export as its second argument; the help text says it keeps exporting when
		/// errors occur.
		/// </summary>
		protected bool _force = false;
		protected string _ExportPath = string.Empty;
	
		public OfflineExport() :base()
		{
		}
		
		public override string Name
		{
			get{ return "Offline Export";}
		}
		
		public override string Description
		{
			get
			{
				string strHelp  = "Exports Replication Packages for Web Applications running in Offline Mode." + Environment.NewLine  + Environment.NewLine;
                strHelp = strHelp + "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
				strHelp = strHelp + "Connection            - Enter the name of the Connection to export" + Environment.NewLine;
				strHelp = strHelp + "ExportPath            - Path to export Replication Packages." + Environment.NewLine;
                strHelp = strHelp + "Force                 - Continues exporting Packages when errors occur." + Environment.NewLine;

				strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                strHelp += @"repadm -o OfflineExport -Url http://localwebapplication -Connection ConnectionName1 -ExportPath c:\Export";

				return strHelp;
			}
		}
		
		public override string Help
		{
			get
			{
				string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t\t-Url <Url>" + Environment.NewLine;
				strHelp = strHelp + "\t\t-Connection <Connection Name>" + Environment.NewLine;
				strHelp = strHelp + "\t\t-ExportPath <Folder Path>" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-Force]" + Environment.NewLine; 

				return strHelp;
			}
		}

		public string ExportPath
		{
			get
			{ 
				return _ExportPath;
			}
			set { this._ExportPath = value;}
		}

		public bool Force
		{
			get
			{ 
				return _force;
			}
			set { this._force = value;}
		}

		public override void Execute()
		{
			if (!base.isValidEdtion)
				return;
			
			base.Execute();
			
			// Checks run in this order: export path, then a server or connection name, then Url.
			// The first one missing throws, and nothing is exported.
			if (this._ExportPath == null ||
				this._ExportPath.Length == 0)
			{
				throw new ReplicatorException(ResourceText.GetString("EXPORT_PATH_REQUIRED"));
			}
			
			
			// Either a ServerName or a Connection is enough; only both empty fails.
			if (this.ServerName == null ||
				this.ServerName.Length == 0)
			{
				if (this.Connection == null || 
					this.Connection.Length == 0)
				{
					throw new ReplicatorException("Server name or Connection Name is required.");
				}
			}

			if (this.Url == null
				|| this.Url.Length == 0)
			{
				throw new ReplicatorException("Url is required.");
			}

            PublishServer ps = null;
			Server server = null;

            if (this.Url != null && this.Url.Length > 0)
			{
                ps = this.PublishServer;
			}
			
			if ((this.ServerName != null && this.ServerName.Length > 0)
				|| (this.Connection != null && this.Connection.Length > 0))
			{
                // The name is resolved to a Server by the base class; a null result falls through
                // to the not-found error at the end.
                server = base.Server;
			}

	
			if (server!=null)
			{
				// Export is allowed only for the Offline and Gateway transports (as is the import);
				// any other transport raises ERR_NOT_OFFLINE.
				if (server.Transport == Server.TransportMode.Offline || 
					server.Transport == Server.TransportMode.Gateway)
				{
                    OfflineTransport offlineTransport = new OfflineTransport(ps, server);
					offlineTransport.Export(this._ExportPath, this.Force);
                    // Returns so the not-found exception after the block is not thrown after a
                    // successful export.
                    return;
				}
				else
				{
					throw new ReplicatorException(ResourceText.GetString("ERR_NOT_OFFLINE"));
				}
			}

			// The message is formatted with ServerName even when only Connection was given.
			throw new ReplicatorException(ResourceText.GetString("ERR_CONNECTION_NOT_FOUND", this.ServerName));
		}

	}
}
