/*
 * Imports replication packages from a folder through OfflineTransport.Import. Url and Connection
 * are optional: the publish server and the connection are resolved only when given, and otherwise
 * reach the transport as null and an empty server name. A publish-server-not-found error from the
 * import is replaced by one of two messages, chosen by whether Url is an empty string.
 */
using System;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator;

namespace Lorvevex.Replicator.Jobs
{
	[Serializable()]
	public class OfflineImport : MapBase
	{
		protected bool _force = false;
		/// <summary>
		/// Null means not set; Execute passes the field as is, so Import gets null unless Adaptive
		/// was assigned.
		/// </summary>
		protected bool? _adaptive = null;
		protected string _ImportPath = string.Empty;
	
		public OfflineImport() :base()
		{
		}
		
		public override string Name
		{
			get{ return "Offline Import";}
		}
		
		public override string Description
		{
			get
			{
				string strHelp  = "Imports Replication Packages for Web Applications running in Offline Mode." + Environment.NewLine  + Environment.NewLine;
                strHelp = strHelp + "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
				strHelp = strHelp + "Connection            - Name of the Connection to import to." + Environment.NewLine;
				strHelp = strHelp + "ImportPath            - Path to import Replication Packages." + Environment.NewLine;
                strHelp = strHelp + "Force                 - Continues importing Packages when errors occur." + Environment.NewLine;
                strHelp = strHelp + "Adaptive              - Overrides the manifest to force all packages to be adaptive." + Environment.NewLine;

				strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                strHelp += @"repadm -o OfflineImport -ImportPath c:\Import -Force -Adaptive true";

				return strHelp;
			}
		}
		
		public override string Help
		{
			get
			{
				string strHelp = "Arguments:" + Environment.NewLine;
				strHelp = strHelp + "\t\t-ImportPath <Folder Path>" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-Url  <Url>]" + Environment.NewLine;
				strHelp = strHelp + "\t\t[-Connection <Connection Name>]" + Environment.NewLine;				
                strHelp = strHelp + "\t\t[-Force]" + Environment.NewLine; 
                strHelp = strHelp + "\t\t[-Adaptive <true|false>]" + Environment.NewLine; 

				return strHelp;
			}
		}

		public bool Force
		{
			get
			{
				return _force;
			}
			set { this._force = value; }
		}

		public bool Adaptive
		{
			get
			{
				// Reads Value, which throws InvalidOperationException while the field is still
				// null.
				return _adaptive.Value;
			}
			set { this._adaptive = value; }
		}

		public string ImportPath
		{
			get
			{
				return _ImportPath;
			}
			set { this._ImportPath = value; }
		}

		public override void Execute()
		{			
			// The import path is the only argument checked here; an empty or null one throws
			// before anything else is resolved.
			if (this._ImportPath == null 
				|| this._ImportPath.Length == 0)
			{
				throw new ReplicatorException(ResourceText.GetString("IMPORT_PATH_REQUIRED"));
			}
			
            PublishServer ps = null;
			Server server = null;

			if (this.Url != null && this.Url.Length > 0)
			{
                ps = this.PublishServer;
		    }
	
			if (this.Connection != null 
				&& this.Connection.Length > 0)
			{
				// Matches the name exactly with string ==, so letter case must agree; with no
				// match the server stays null.
				foreach (Server svr in this.Servers)
				{
					if (svr.Name == this.Connection)
					{
						server = svr;
						break;
					}
				}
			}

			OfflineTransport offlineTransport = new OfflineTransport(ps,server);
			// An unmatched or omitted connection is passed to Import as an empty name.
			string strServerName = (server != null) ? server.Name : String.Empty;
			try
			{
                offlineTransport.Import(this._ImportPath, strServerName, _adaptive, this.Force);
			}
			catch (ReplicatorException e)
			{
				// The error is recognized by comparing its message with the resource text, so only
				// that exact message is translated; other ReplicatorExceptions are rethrown
				// unchanged.
				if (e.Message == ResourceText.GetString("PUBLISH_SERVER_NOT_FOUND"))
				{
					// Only an empty string takes this branch; a null Url gets the
					// web-application-not-found message.
					if (this.Url == String.Empty)
					{
						throw new ReplicatorException(ResourceText.GetString("REPADM_ERR_URL_PARAM_EMPTY"));
					}              
					else
					{
						throw new ReplicatorException(ResourceText.GetString("WEB_APP_IMPORT_NOT_FOUND"));
					}
				}
				throw;
			}
		}
	}
}
