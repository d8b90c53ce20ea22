/*
 * Resolves the replication map a page works on from a family Guid and a container id, and
 * redirects away when no map can be found. The ids come from the query string on the first request
 * and from view state on postbacks. The map is then fetched through the publish server's
 * connection and cached for the rest of the request. WebMap gives the same object cast to the
 * web-level map type.
 */
using System;
using Lorvevex.Replicator.ReplicationMaps;
using Microsoft.SharePoint.Utilities;
using Brabefen.Replicator;
using Lorvevex.Common;

namespace Lorvevex.Replicator.WebUICommon
{
    public class MapPage : ReplicatorPage
    {
        #region ReplicationMap
        private ReplicationMap _map;
        public ReplicationMap Map
        {
            get
            {
                if (_map == null)
                {
                    Guid FamilyId = Guid.Empty;
                    string ContainerId = string.Empty;

                    // The query string is read only while view state holds neither key. A missing
                    // or malformed FamilyId makes new Guid throw, and the error is swallowed, so
                    // FamilyId stays Guid.Empty.
                    if ((ViewState["FamilyId"] == null) && (ViewState["ContainerId"] == null))
                    {
                        try { FamilyId = new Guid(Request["FamilyId"]); ViewState["FamilyId"] = FamilyId; }catch{ }
                        try { ContainerId = Request["ContainerId"]; ViewState["ContainerId"] = ContainerId; } catch { }


                    }
                    else
                    {
                        try { FamilyId = (Guid)ViewState["FamilyId"]; }catch{}
                        try { ContainerId = (string)ViewState["ContainerId"]; } catch { }
                    }
                    try
                    {
                        // Fetch errors are swallowed so that they end in the same redirect as a
                        // map that was not found.
                        _map = (ReplicationMap)PublishServer.Connection.FetchMapByRepositoryId(ContainerId, FamilyId, false);
                    }
                    catch { }
                    
                    if (_map == null)
                    {
                        // The target is the post destination that ReplicatorPage.Page_Load records
                        // in view state on the first load.
                        SPUtility.Redirect(PostDestinationUrl, SPRedirectFlags.DoNotEncodeUrl, Context);
                    }
                
                }
                return _map;
            }
        }
        #endregion

        #region WebReplicationMap
        private WebReplicationMap _webMap;
        public WebReplicationMap WebMap
        {
            get
            {
                if (_webMap == null)
                {
                    // If Map is not a WebReplicationMap, this cast throws InvalidCastException.
                    _webMap = (WebReplicationMap)Map;
                }
                return _webMap;
            }
        }
        #endregion
    }
}
