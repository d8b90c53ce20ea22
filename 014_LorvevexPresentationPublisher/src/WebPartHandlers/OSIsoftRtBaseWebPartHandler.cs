/*
 * Shared capture and restore logic for OSIsoft real-time web parts during replication. On persist,
 * it stores the part's RtWPDataQueries in an RTWPDataQueryHelper and, for table parts, its
 * webPartProperties in an RTWPPropertiesHelper. Each helper goes into CustomWebPartPropertyBag
 * under a fixed string key. On apply, it looks up those same keys and pushes the saved values back
 * onto the part. The two keys link the two methods and the derived handlers, which call these
 * virtual methods after their own type casts.
 */
#region Using Directives
using System;
using System.Web;
using System.Windows.Forms;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Replicator.Entities;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Connections.SOM;
using OSIsoft.RtWebParts.Common;
using Lorvevex.PresentationPublisher.OSIsoftHelpers;
#endregion
namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    class OSIsoftRtBaseWebPartHandler
    {
        public virtual void PersistPartProperties(Event SharePointEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                #region Persist custom part properties
                if (WebPart is RtWebPart)
                {
                    // A part with no queries stores nothing, so apply finds no key later and
                    // leaves the part's queries unchanged.
                    OSIsoft.PresentationServices.Properties.RtWPDataQuery[] WebPartQueries = ((RtWebPart)WebPart).RtWPDataQueries;
                    if (WebPartQueries != null)
                    {
                        RTWPDataQueryHelper _RTWPDataQueryHelper = new RTWPDataQueryHelper();
                        _RTWPDataQueryHelper.PersistQueryProperties(WebPartQueries);
                        // Hashtable.Add throws if the key is already present, so a given bag can
                        // take this helper only once.
                        CustomWebPartPropertyBag.Add("RTWPDataQueryHelper", _RTWPDataQueryHelper);
                    }
                }
                // This check is separate from the one above, so a part that is both an RtWebPart
                // and a TableBaseWP stores both helpers.
                if (WebPart is OSIsoft.RtWebParts.TableCommon.TableBaseWP)
                {
                    OSIsoft.RtWebParts.TableCommon.TableBaseWP WP = (OSIsoft.RtWebParts.TableCommon.TableBaseWP)WebPart;
                    if (WP.webPartProperties != null)
                    {
                        RTWPPropertiesHelper _RTWPPropertiesHelper = new RTWPPropertiesHelper();
                        _RTWPPropertiesHelper.PersistQueryProperties(WP.webPartProperties);
                        CustomWebPartPropertyBag.Add("RTWPPropertiesHelper", _RTWPPropertiesHelper);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Rethrows unchanged, keeping the original stack trace.
                throw;
            }
        }
        public virtual void ApplyWebPartProperties(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                #region Apply Query Properties
                if (WebPart is RtWebPart)
                {

                    RtWebPart WP = (RtWebPart)WebPart;
                    OSIsoft.PresentationServices.Properties.RtWPDataQuery[] WebPartQueries = ((RtWebPart)WebPart).RtWPDataQueries;

                    if (CustomWebPartPropertyBag.ContainsKey("RTWPDataQueryHelper") && CustomWebPartPropertyBag["RTWPDataQueryHelper"] != null)
                    {
                        RTWPDataQueryHelper _RTWPDataQueryHelper = (RTWPDataQueryHelper)CustomWebPartPropertyBag["RTWPDataQueryHelper"];
                        // The helper builds a new array and returns it through the ref argument,
                        // so this null start value is replaced.
                        OSIsoft.PresentationServices.Properties.RtWPDataQuery[] webPartQueries = null;
                        _RTWPDataQueryHelper.ApplyQueryProperties(ref webPartQueries);
                        // The rebuilt array replaces the part's queries as a whole, in the order
                        // they were captured.
                        WP.RtWPDataQueries = webPartQueries;

                    }
                }
                if (WebPart is OSIsoft.RtWebParts.TableCommon.TableBaseWP)
                {
                    OSIsoft.RtWebParts.TableCommon.TableBaseWP WP = (OSIsoft.RtWebParts.TableCommon.TableBaseWP)WebPart;
                    if (CustomWebPartPropertyBag.ContainsKey("RTWPPropertiesHelper") && CustomWebPartPropertyBag["RTWPPropertiesHelper"] != null)
                    {
                        RTWPPropertiesHelper _RTWPPropertiesHelper = (RTWPPropertiesHelper)CustomWebPartPropertyBag["RTWPPropertiesHelper"];
                        // Values are written in place onto the part's current webPartProperties
                        // object; if that object is null, the helper throws and the catch
                        // rethrows.
                        _RTWPPropertiesHelper.ApplyQueryProperties(WP.webPartProperties);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public virtual bool PostSaveWebPart(ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
    }
}
