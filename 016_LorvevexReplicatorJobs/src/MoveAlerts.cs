/*
 * Turns the SharePoint alerts of one web, of every web in a site collection, or of every web in a
 * web application into replication events through PublishServer.AddEvent. One event is sent for
 * each alert that has a user, using the WebAlertAdd event code. The constructor flag picks the
 * move or copy variant. In Execute that flag changes only the logged wording and the last field of
 * each event's value string, which also carries the alert type and the two disable flags. The
 * string properties are set from command arguments before Execute runs, and an optional user name
 * narrows each web to that user's alerts.
 */
using System;
using Microsoft.SharePoint;
using Lorvevex.Replicator;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.Jobs
{
	/// <summary>
	/// Serializable, so each field below except any marked otherwise in the base is part of the
	/// job's serialized state.
	/// </summary>
	[Serializable()]
	public class MoveAlerts : MapBase
	{
		/// <summary>
		/// Event codes this job passes to AddEvent; only the alert-add code is used, cast to int at
		/// each call.
		/// </summary>
		private enum RepEvents
		{
			WebAlertAdd = 4300
		}

		/// <summary>
		/// True for the move variant, false for copy; fixed at construction, since no property
		/// writes it.
		/// </summary>
		private bool _moveAlert = false;

		/// <summary>
		/// When false, the site-collection branch reads only the current Web; when true it walks
		/// every web of that web's site collection. The web-application branch does not read it.
		/// </summary>
		protected bool _includeChildren = false;
		/// <summary>
		/// Latched flag: its setter can turn it on but never back off, and it ends up as "True" or
		/// "False" text inside each event's value string.
		/// </summary>
		private bool _disableoutbound = false;
		/// <summary>
		/// Same latching rule and same use in the event value string as the outbound flag above.
		/// </summary>
		private bool _disableinbound = false;
		/// <summary>
		/// Empty means alerts of all users; otherwise the name is looked up in each web's site
		/// users.
		/// </summary>
		private string _username = string.Empty;

		/// <summary>
		/// The same class serves both commands; Move is true for the move variant and false for
		/// copy.
		/// </summary>
		public MoveAlerts(bool Move)
		{
			this._moveAlert = Move;
		}

		/// <summary>
		/// Display name depends only on the constructor flag.
		/// </summary>
		public override string Name
		{
			get
			{
				if (this._moveAlert)
					return "Move Alerts";
				else
					return "Copy Alerts";
			}
		}
		
		public string IncludeChildren
		{
			get { return this._includeChildren.ToString(); }
			// Parsed with Convert.ToBoolean, so "true" or "False" work in any letter case, any
			// other text throws FormatException, and a null value gives false.
			set { this._includeChildren = Convert.ToBoolean(value); }
		}

		public string disableoutbound
		{
			get { return this._disableoutbound.ToString(); }
			// Only a value that parses as true changes the field; "false" leaves an earlier true
			// in place, so the flag cannot be cleared once set on an instance.
			set { if (Convert.ToBoolean(value)) { this._disableoutbound = true; } }
		}

		/// <summary>
		/// Declared with new, so it hides the inherited member of the same name; code that reaches
		/// the object through MapBase sees the base member instead of this one.
		/// </summary>
		public new string disableinbound
		{
			get { return this._disableinbound.ToString(); }
			// Same one-way rule as disableoutbound: a true value sets the flag, a false one is
			// ignored.
			set { if (Convert.ToBoolean(value)) { this._disableinbound = true; } }
		}

		public string UserName
		{
			get { return this._username; }
			set { this._username = value; }
		}
		
		/// <summary>
		/// The move variant adds a sentence about deleting the originals, leaves out the
		/// DisableOutbound line and says "transferred" where the copy variant says "copied".
		/// </summary>
		public override string Description
		{
			get
			{
                string strHelp = "";
                if (this._moveAlert == true)
                {
                    strHelp = "Transfers all alerts on all sites in the specified Web Application to" + Environment.NewLine;
                    strHelp = strHelp + "mirroring sites on other Web Applications connected by Replication," + Environment.NewLine;
                    strHelp = strHelp + "deleting the alerts on the original sites." + Environment.NewLine;
                }
                else
                {
                    strHelp = "Copies all alerts on all sites in the specified Web Application to" + Environment.NewLine;
                    strHelp = strHelp + "mirroring sites on other Web Applications connected by Replication." + Environment.NewLine;
                }
                strHelp = strHelp + "Url                     - Enter a Url to a Web Application or Site Collection." + Environment.NewLine;
                strHelp = strHelp + "Type                    - Specify whether the Url is to a Web" + Environment.NewLine;
                strHelp = strHelp + "                          Application or a Site Collection. If this " + Environment.NewLine;
                strHelp = strHelp + "                          parameter is missing the Url will be interpreted" + Environment.NewLine;
                strHelp = strHelp + "                          as a Site Collection." + Environment.NewLine;
                strHelp = strHelp + "IncludeChildren         - Include child Web Sites." + Environment.NewLine;
                strHelp = strHelp + "Connection              - Only copy for the specified Connection." + Environment.NewLine;
                // DisableOutbound is documented only for the copy variant, though the field is
                // written into events for both.
                if (this._moveAlert == false)
                {
                    strHelp = strHelp + "DisableOutbound         - Disable alerts on the outbound server." + Environment.NewLine;
                }
                strHelp = strHelp + "DisableInbound          - Disable alerts on the inbound server(s)." + Environment.NewLine;
                strHelp = strHelp + "UserName                - Enter a user name. Only alerts for this user will be" + Environment.NewLine;
                if (this._moveAlert == true)
                {
                    strHelp = strHelp + "                          transferred if one is entered. Otherwise, alerts for" + Environment.NewLine;
                    strHelp = strHelp + "                          all users will be transferred." + Environment.NewLine;
                }
                else
                {
                    strHelp = strHelp + "                          copied if one is entered. Otherwise, alerts for" + Environment.NewLine;
                    strHelp = strHelp + "                          all users will be copied." + Environment.NewLine;
                }

				strHelp += Environment.NewLine;
                strHelp = strHelp + "Example:" + Environment.NewLine;
                if (this._moveAlert == true)
                {
                    // The command name in the example is MoveAlerts or CopyAlerts, following the
                    // constructor flag.
                    strHelp += @"repadm -o MoveAlerts -Url http://localwebapplication [-Type <WebApplication|SiteCollection>] [-IncludeChildren <True>] [-Connection <Connection Name>] [-DisableInbound <False>] [-UserName <DomainName\UserName>]";
                }
                else
                {
                    strHelp += @"repadm -o CopyAlerts -Url http://localwebapplication [-Type <WebApplication|SiteCollection>] [-IncludeChildren <True>] [-Connection <Connection Name>] [-DisableOutbound <True>] [-DisableInbound <False>] [-UserName <DomainName\UserName>]";
                }

				return strHelp;
			}
		}

		/// <summary>
		/// Short argument list; like Description it leaves out DisableOutbound for the move
		/// variant.
		/// </summary>
		public override string Help
		{
			get
			{
                string strHelp = "Arguments:" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-Url <Url>]" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-Type <WebApplication|SiteCollection>]" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-Connection <Connection Name>]" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-IncludeChildren <True|False>]" + Environment.NewLine;
                if (this._moveAlert == false)
                {
                    strHelp = strHelp + "\t\t[-DisableOutbound <True|False>]" + Environment.NewLine;
                }
                strHelp = strHelp + "\t\t[-DisableInbound <True|False>]" + Environment.NewLine;
                strHelp = strHelp + "\t\t[-UserName <DomainName\\UserName>]" + Environment.NewLine; 

				return strHelp;
			}
		}
		
		/// <summary>
		/// Works out an optional server id, then picks which webs to read from the map type. For
		/// each web it collects all alerts or one user's alerts and sends one event per alert that
		/// has a user.
		/// </summary>
		public override void Execute()
		{
			// Leaves at once, before base.Execute, when the base edition check fails.
			if (!base.isValidEdtion)
				return;
			
			base.Execute();
            // Stays empty unless a connection or server name was given and the map holds that
            // server; it is passed as the third AddEvent argument.
            string strTemp = string.Empty;
            // Reassigned for every web before it is read, so a collection from an earlier web
            // never carries over.
            Microsoft.SharePoint.SPAlertCollection spalert = null;
            // Set after a web's alerts are sent and cleared after the success message, so each web
            // logs that message at most once.
            bool IsDone = false;

            if (Server != null)
            {
                // Connection and ServerName are exclusive; giving both stops the job before any
                // event is sent.
                if (_serverName.Length > 0 && _connectionName.Length > 0)
                    throw new Exception("Cannot specify both Connection and ServerName arguments");

                if (_serverName.Length > 0 || _connectionName.Length > 0)
                {
                    // The server id is used only when the map's server list contains the server;
                    // otherwise strTemp stays empty.
                    if (Map.Servers.Contains(Server))
                        strTemp = Server.ServerID.ToString();
                }
            }

            // WebApplication walks every site of the publish server; any other map type starts
            // from the current Web.
            switch (_mapType)
            {
                case ReplicationMap.ReplicationMapType.WebApplication:
                    // Every site, and within it every web from AllWebs, is visited, so the job
                    // covers the whole web application.
                    foreach (Site objSite in PublishServer.Sites)
                    {
                        string strsiteName = objSite.Name;

                        foreach (Web objWeb in objSite.AllWebs)
                        {
                            if (!string.IsNullOrEmpty(_username))
                            {
                                // Checks first that the user is among the web's site users, so the
                                // indexer below runs only for a name that was found.
                                Microsoft.SharePoint.SPUserCollection users = objWeb.SPWeb.SiteUsers.GetCollection(new string[] { _username });
                                if (users.Count != 0)
                                {
                                    spalert = objWeb.SPWeb.SiteUsers[_username.ToUpper().Replace("\\", @"\")].Alerts;
                                }
                                else
                                {
                                    Output.WriteVerbose(String.Format("The user {0} doesn't exist in the Site {1}.", _username, objWeb.Url));
                                    Output.WriteVerbose(Environment.NewLine);
                                    // With no alerts to send, clearing IsDone keeps the success
                                    // line from being written for this web.
                                    IsDone = false;
                                    spalert = null;
                                }
                            }
                            else
                            {
                                // Without a user name, all alerts of the web are taken.
                                spalert = objWeb.SPWeb.Alerts;
                            }
                            // A null collection (user not found) or an empty one sends nothing.
                            if (spalert != null && spalert.Count > 0)
                            {
                                foreach (Microsoft.SharePoint.SPAlert objAlert in spalert)
                                {
                                    // Alerts without a user are skipped; the event key below reads
                                    // the user's Email.
                                    if (objAlert.User != null)
                                    {
                                        // Value string of the form " |type|outbound|inbound|move".
                                        // For example, an alert whose type casts to 1, in the copy
                                        // job with only DisableInbound set, gives "
                                        // |1|False|True|False".
                                        string oldValue = " |" + ((int)objAlert.AlertType) + "|" + _disableoutbound.ToString() + "|" + _disableinbound.ToString() + "|" + _moveAlert.ToString();
                                        int itemid = -1;
                                        // ItemID is read only for item alerts; every other alert
                                        // type sends -1.
                                        if (objAlert.AlertType == Microsoft.SharePoint.SPAlertType.Item)
                                        {
                                            itemid = objAlert.ItemID;
                                        }
                                        // A list entity built from the web and the alert's list is
                                        // passed to AddEvent.
                                        ReplicatorListEntity listEntity = new ReplicatorListEntity();
                                        listEntity.SetSPList(objWeb, objAlert.List);
                                        // Sends the alert's ID and Title, the web ID, an empty
                                        // Guid and the WebAlertAdd code. It also passes a key made
                                        // of the user's email and the alert title joined by a
                                        // slash, and the publish server's default classification
                                        // id.
                                        PublishServer.AddEvent(null, Map, strTemp, objSite.ID, objSite, objWeb, listEntity, itemid, objAlert.ID, objAlert.Title, objWeb.ID, objAlert.Title, oldValue, new Guid(), (int)RepEvents.WebAlertAdd, objAlert.User.Email + "/" + objAlert.Title, true, true, string.Empty, null, PublishServer.Classifications.DefaultClassification.InternalId, null);
                                    }
                                }
                                // Marks the web as done only after every alert in the collection
                                // has been processed.
                                IsDone = true;
                            }
                            else if (!string.IsNullOrEmpty(_username) && spalert !=null && spalert.Count == 0)
                            {
                                // Only reached when a user was named and found but has no alerts
                                // in this web; with no user name, an empty collection logs
                                // nothing.
                                Output.WriteVerbose(String.Format("No found alerts on site {0} for user {1}.", objWeb.Url, _username));
                                Output.WriteVerbose(Environment.NewLine);
                            }
                            if (IsDone)
                            {
                                Output.WriteVerbose(String.Format("Alerts from the {0} Site have been {1}.", objWeb.Url, _moveAlert == true ? "moved" : "copied"));
                                Output.WriteVerbose(Environment.NewLine);
                                // Reset so the next web in the loop starts without a success flag.
                                IsDone = false;
                            }
                        }
                    }
                    break;
                default:
                    // Without IncludeChildren only the current Web is read, using the same user
                    // rules as the web-application branch.
                    if (!this._includeChildren)
                    {
                        if (!string.IsNullOrEmpty(_username))
                        {
                            // As in the Web Application branch, a user missing from the site is
                            // logged and skipped instead of failing on the indexer.
                            if (Web.SPWeb.SiteUsers.GetCollection(new string[] { _username }).Count != 0)
                            {
                                spalert = Web.SPWeb.SiteUsers[_username.ToUpper().Replace("\\", @"\")].Alerts;
                            }
                            else
                            {
                                Output.WriteVerbose(String.Format("The user {0} doesn't exist in the Site {1}.", _username, Web.Url));
                                Output.WriteVerbose(Environment.NewLine);
                                spalert = null;
                            }
                        }
                        else
                        {
                            // Without a user name, all alerts of the current web are taken.
                            spalert = Web.SPWeb.Alerts;
                        }
                        if (spalert != null && spalert.Count > 0)
                        {
                            foreach (Microsoft.SharePoint.SPAlert objAlert in spalert)
                            {

                                if (objAlert.User != null)
                                {
                                    // Same value string as in the web-application branch.
                                    string oldValue = " |" + ((int)objAlert.AlertType) + "|" + _disableoutbound.ToString() + "|" + _disableinbound.ToString() + "|" + _moveAlert.ToString();
                                    int itemid = -1;
                                    if (objAlert.AlertType == Microsoft.SharePoint.SPAlertType.Item)
                                    {
                                        itemid = objAlert.ItemID;
                                    }
                                    ReplicatorListEntity listEntity = new ReplicatorListEntity();
                                    listEntity.SetSPList(Web, objAlert.List);
                                    // Site and Web here are the job's current site and web, not
                                    // loop variables.
                                    PublishServer.AddEvent(null, Map, strTemp, Site.ID, Site, Web, listEntity, itemid, objAlert.ID, objAlert.Title, Web.ID, objAlert.Title, oldValue, new Guid(), (int)RepEvents.WebAlertAdd, objAlert.User.Email + "/" + objAlert.Title, true, true, string.Empty, null, PublishServer.Classifications.DefaultClassification.InternalId, null);
                                }
                            }
                            IsDone = true;
                        }
                        // Only one web is read in this branch, so IsDone needs no reset, and the
                        // success line is written without a following newline.
                        if (IsDone)
                        {
                            Output.WriteVerbose(String.Format("Alerts from the {0} Site have been {1}.", Web.Url, _moveAlert == true ? "moved" : "copied"));
                        }
                    }
                    else
                    {
                        // With IncludeChildren, every web of the current web's site collection is
                        // read, the current web among them.
                        foreach (Web web in Web.Site.AllWebs)
                        {
                            if (!string.IsNullOrEmpty(_username))
                            {
                                if (web.SPWeb.SiteUsers.GetCollection(new string[] { _username }).Count != 0)
                                {
                                    spalert = web.SPWeb.SiteUsers[_username.ToUpper().Replace("\\", @"\")].Alerts;
                                }
                                else
                                {
                                    Output.WriteVerbose(String.Format("The user {0} doesn't exist in the Site {1}.", _username, web.Url));
                                    Output.WriteVerbose(Environment.NewLine);
                                    spalert = null;
                                }
                            }
                            else
                            {
                                spalert = web.SPWeb.Alerts;
                            }
                            // Same send rules as the other branches: nothing for a null or empty
                            // collection.
                            if (spalert != null && spalert.Count > 0)
                            {
                                foreach (Microsoft.SharePoint.SPAlert objAlert in spalert)
                                {
                                    if (objAlert.User != null)
                                    {
                                        string oldValue = " |" + ((int)objAlert.AlertType) + "|" + _disableoutbound.ToString() + "|" + _disableinbound.ToString() + "|" + _moveAlert.ToString();
                                        int itemid = -1;
                                        if (objAlert.AlertType == Microsoft.SharePoint.SPAlertType.Item)
                                        {
                                            itemid = objAlert.ItemID;
                                        }
                                        ReplicatorListEntity listEntity = new ReplicatorListEntity();
                                        listEntity.SetSPList(web, objAlert.List);
                                        // Site values come from each web's own Site, so every
                                        // event names the site collection of the web being read.
                                        PublishServer.AddEvent(null, Map, strTemp, web.Site.ID, web.Site, web, listEntity, itemid, objAlert.ID, objAlert.Title, web.ID, objAlert.Title, oldValue, new Guid(), (int)RepEvents.WebAlertAdd, objAlert.User.Email + "/" + objAlert.Title, true, true, string.Empty, null, PublishServer.Classifications.DefaultClassification.InternalId, null);
                                    }
                                }
                                IsDone = true;
                            }

                            if (IsDone)
                            {
                                Output.WriteVerbose(String.Format("Alerts from the {0} Site have been {1}.", web.Url, _moveAlert == true ? "moved" : "copied"));
                                // Reset per web, as in the web-application branch.
                                IsDone = false;
                            }
                        }

                    }
                    break;
            }
		}

    }
}
