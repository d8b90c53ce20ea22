/*
 * Turns a change on a replicated entity into a queued replication event. The single AddEvent
 * checks the runtime type of Entity in a fixed order, and the first match wins. Each branch works
 * out the owning site and web, and sometimes a list, from the entity's parent chain. It then
 * derives ids, names and paths from Entity and, in several branches, from OldEntity. It hands
 * these to one of the other AddEvent overloads, each of which takes a different set of parameters.
 * ForceAdd, QueueSetName and ClassificationId pass through unchanged.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Security;

using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator.Interfaces;


using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;

using Brabefen.Licensing;

using Brabefen;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Events;
using Brabefen.Events.Interfaces;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Portal;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

using System.Web.Services.Protocols;
using Brabefen.Connections;

using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Security.Apis;


using Newtonsoft.Json;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator
{
	[DebuggerDisplay("Name = {this.Name}")]
	public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
	{
        /// <summary>
        /// OldEntity is cast to the same concrete type as Entity in several branches, so a caller
        /// passing a different type gets an InvalidCastException. A null OldEntity casts without
        /// error but fails wherever its members are read. Entities matching none of the type tests
        /// fall to the last branch, which treats the parent as a site.
        /// </summary>
        public void AddEvent(ReplicatorDatabase AddEventDatabase, IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId)
        {
            // List items are tested first. Both OldEntity and Entity are cast to the list item
            // type before the event group is checked.
            if (Entity is ReplicatorListItemEntity)
            {
                ReplicatorListItemEntity oldLi = (ReplicatorListItemEntity)OldEntity;
                ReplicatorListItemEntity li = (ReplicatorListItemEntity)Entity;

                // For item-level events the site comes from the web that owns the item's parent
                // list. The overload here takes the site, web and item objects themselves plus
                // OldEntity, rather than loose ids and strings.
                if (EventGroup == EventGroupIds.ListItemEvents)
                {
                    ReplicatorWebEntity Web = li.ParentList.ParentWeb;
                    ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                    Site.SetSPSite(Entity, Web.GetSPWeb().Site);

                    AddEvent(AddEventDatabase, Map, EventGroup, EventTypeId, Site, Web, li, SourceData, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
                    return;
                }
                else
                {
                    // For any other event group, the item's parent entity is cast straight to a
                    // web entity. In this path oldLi must be non-null because its relative path is
                    // read below.
                    ReplicatorWebEntity Web = (ReplicatorWebEntity)li.ParentEntity;
                    ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                    Site.SetSPSite(Entity, Web.GetSPWeb().Site);

                    string webRelUrl = string.Empty;
                    string itemsFolder = string.Empty;
                    Guid targetId = Guid.Empty;
                    string itemName = string.Empty;

                    // A null or empty old path becomes an empty string, so webRelUrl is never null
                    // when passed on.
                    if (string.IsNullOrEmpty(oldLi.PlatformRelativePath))
                        webRelUrl = "";
                    else
                        webRelUrl = oldLi.PlatformRelativePath;
                    // Only event type 703 targets the web itself and carries the item's name.
                    // Every other type targets the item's own id and leaves itemName empty.
                    // itemsFolder stays empty either way.
                    if (EventTypeId == 703)
                    {
                        targetId = Web.GetSPWeb().ID;
                        itemName = li.EntityName;
                    }
                    else
                    {
                        targetId = li.EntityId;
                    }


                    // The item id and targetId are passed separately. They hold the same value
                    // except for type 703, where targetId is the web id.
                    AddEvent(AddEventDatabase, Map, string.Empty, Site.GetSPSite().ID, Site, Web, null, -1, li.EntityId, li.PlatformRelativePath, targetId, itemName, string.Empty, EventGroup, EventTypeId, itemsFolder, true, false, ForceAdd, QueueSetName, webRelUrl, null, ClassificationId, String.Empty, OldEntity);
                    return;
                }
            }



            // Add List Event
            if (Entity is ReplicatorListEntity)
            {
                // List events resolve the site from the list's parent web. The list entity goes to
                // the overload together with the site and web objects.
                ReplicatorListEntity li = (ReplicatorListEntity)Entity;
                ReplicatorWebEntity web = li.ParentWeb;

                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);

                AddEvent(AddEventDatabase, Map, null, EventGroup, EventTypeId, site, web, li, ForceAdd, SourceData, QueueSetName, null, ClassificationId);

                return;
            }

            // Add Site Event
            if (Entity is ReplicatorSiteEntity)
            {
                // Site-level events pick different argument shapes by event type. OldEntity is
                // passed through only on the three numbered types.
                ReplicatorSiteEntity es = (ReplicatorSiteEntity)Entity;

                if (EventTypeId == 800)
                {
                    // For type 800 the site object slot is null. The site's id appears as both the
                    // site id and a string value, the root web title is passed as a name, and this
                    // object's Description member is passed as the description.
                    AddEvent(AddEventDatabase, Map, null, es.EntityId, null, null, null, -1, Guid.Empty, string.Empty, Guid.Empty, es.RootWeb.Title, es.EntityId.ToString(), EventGroup, EventTypeId, Description, true, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
                }
                else if (EventTypeId == 801)
                {
                    // Types 801 and 803 produce identical calls that pass the site entity and its
                    // url. The event group is fixed to SiteEvents no matter what EventGroup the
                    // caller gave.
                    AddEvent(AddEventDatabase, Map, null, es.EntityId, es, null, null, -1, Guid.Empty, string.Empty, es.EntityId, string.Empty, es.EntityId.ToString(), EventGroupIds.SiteEvents, EventTypeId, es.Url, true, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
                }
                else if (EventTypeId == 803)
                {
                    AddEvent(AddEventDatabase, Map, null, es.EntityId, es, null, null, -1, Guid.Empty, string.Empty, es.EntityId, string.Empty, es.EntityId.ToString(), EventGroupIds.SiteEvents, EventTypeId, es.Url, true, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);

                }
                else
                {
                    // Any other site event type is re-emitted as a web application event with the
                    // fixed type 802. Leading slashes are trimmed from the url, so "/sites/a"
                    // becomes "sites/a", and a null url becomes an empty string.
                    string webAppUrl = es.Url != null ? es.Url.TrimStart('/') : string.Empty;
                    AddEvent(AddEventDatabase, Map, EventGroupIds.WebApplicationEvents, 802, es.EntityId, string.Empty, webAppUrl, webAppUrl, ForceAdd, QueueSetName, null, ClassificationId, string.Empty);
                }

                return;
            }

            // Add site column Event
            else if (Entity is SiteColumnEntity)
            {
                // Site column events take the column's parent as its web. They pass both the
                // display name and the internal name under the fixed group WebEvents.
                SiteColumnEntity sc = (SiteColumnEntity)Entity;
                ReplicatorWebEntity Web = (ReplicatorWebEntity)sc.ParentEntity;
                ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                Site.SetSPSite(Entity, Web.GetSPWeb().Site);

                string siteColumnName = sc.EntityName;
                string siteColumnInternalName = sc.InternalName;
                AddEvent(AddEventDatabase, Map, null, Site, Web, null, -1, sc.EntityId, sc.EntityName, Web.GetSPWeb().ID, siteColumnInternalName, string.Empty, EventGroupIds.WebEvents, EventTypeId, siteColumnName, false, ForceAdd, QueueSetName, null, ClassificationId, -1);

                return;
            }

            // Add Web Event
            else if (Entity is IWebEntity)
            {
                // Anything implementing IWebEntity is cast to ReplicatorWebEntity. Another
                // implementation of that interface would throw here.
                ReplicatorWebEntity web = (ReplicatorWebEntity)Entity;

                // When the entity can supply an SPWeb, the event is built from live platform data.
                // Otherwise the else path below uses the stored ids and url.
                if (web.GetSPWeb() != null)
                {
                    string _sTitle = string.Empty;

                    // For type 9010, the defaults come from the web's title, and the name is built
                    // as "title;server-relative url", e.g. "Home;/sites/a". If the web has a
                    // navigation node, the node's title replaces all three values and the node id
                    // replaces -1.
                    if (EventTypeId == 9010)
                    {
                        _sTitle = web.GetSPWeb().Title;
                        string _sName = web.GetSPWeb().Title + ";" + web.GetSPWeb().ServerRelativeUrl;
                        string _sItem = web.GetSPWeb().Title;
                        int _iID = -1;

                        if (web.SiteNavigation != null && web.SiteNavigation.SPNavNode != null)
                        {
                            _sTitle = web.SiteNavigation.SPNavNode.Title;
                            _sName = web.SiteNavigation.SPNavNode.Title + ";" + web.GetSPWeb().ServerRelativeUrl;
                            _sItem = web.SiteNavigation.SPNavNode.Title;
                            _iID = web.SiteNavigation.SPNavNode.Id;
                        }

                        ReplicatorSiteEntity rs = new ReplicatorSiteEntity();
                        rs.SetSPSite(Entity, web.GetSPWeb().Site);
                        ReplicatorWebEntity w = web;
                        // For event types that are not members of LookAndFeelEvents, a non-root
                        // web is reported against its parent web rather than itself. Root webs and
                        // look-and-feel types keep the original web.
                        bool isNotLookAndFeel = !Enum.IsDefined(typeof(Lorvevex.Replicator.SharePointEvents.PPEvent.LookAndFeelEvents), EventTypeId);
                        if (isNotLookAndFeel && !web.GetSPWeb().IsRootWeb)
                        {
                            //in this case, the website will be replaced by the parentWeb
                            w = new ReplicatorWebEntity();
                            w.SetSPWeb(rs, web.GetSPWeb().ParentWeb);
                        }

                        AddEvent(AddEventDatabase, Map, null, rs, w, null, _iID, web.GetSPWeb().ID, _sItem, web.GetSPWeb().ID, _sItem, _sName, EventGroup, EventTypeId, _sTitle, false, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
                        return;
                    }
                    else if (EventTypeId == 701)
                    {
                       
                        // Type 701 passes the web's server-relative url a second time as an extra
                        // argument. The following branch passes an empty string in that position
                        // instead.
                        AddEvent(AddEventDatabase, Map, EventGroup, EventTypeId, web.ServerRelativeUrl, web, ForceAdd, QueueSetName, web.ServerRelativeUrl, null, ClassificationId);
                    }
                    else
                    {
                        AddEvent(AddEventDatabase, Map, EventGroup, EventTypeId, web.ServerRelativeUrl, web, ForceAdd, QueueSetName, string.Empty, null, ClassificationId);
                    }
                    return;

                }
                else
                {
                    // Without an SPWeb, the site comes from ParentSite. The parent web is set only
                    // when the parent entity is itself a web. If the site is null, no event is
                    // added and the method ends without a return.
                    ReplicatorSiteEntity site = web.ParentSite;
                    ReplicatorWebEntity parentWeb = null;
                    if (web.ParentEntity is IWebEntity)
                    {
                        parentWeb = (ReplicatorWebEntity)web.ParentEntity;
                    }

                    if (site != null)
                    {
                        string name = string.Empty;
                        // Types 700 and 701 identify the web by its id string, and every other
                        // type uses its server-relative url. The web id is passed as both the
                        // entity id and the target id.
                        if (EventTypeId == 700 || EventTypeId == 701)
                        {
                            name = web.EntityId.ToString();
                        }
                        else
                        {
                            name = web.ServerRelativeUrl;
                        }

                        AddEvent(AddEventDatabase, Map, null, site, parentWeb, null, -1, web.EntityId, string.Empty, web.EntityId, string.Empty, name, EventGroup, EventTypeId, Description, false, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
                        return;
                    }
                }
            }
            else if (Entity is ReplicatorPermissionLevelEntity)
            {
                // Permission levels take the site and web from the parent web's live SPWeb. Both
                // the level's name and its numeric id are passed to the overload.
                IPermissionLevelEntity pLevel = (IPermissionLevelEntity)Entity;
                ReplicatorWebEntity web = (ReplicatorWebEntity)Entity.ParentEntity;
                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);

                string pLevelValue = string.Empty;
                // Type 400 keys the event by the level's name. Other types key it by the numeric
                // id as text, so an Id of 5 becomes "5".
                if (EventTypeId == 400)
                {
                    pLevelValue = pLevel.EntityName;
                }
                else
                {
                    int id = pLevel.Id;
                    pLevelValue = id.ToString();
                }

                AddEvent(AddEventDatabase, Map, site.GetSPSite().ID, web.GetSPWeb().ID, Guid.Empty, EventGroupIds.WebEvents, pLevel.Id, EventTypeId, web.GetSPWeb().ID, pLevelValue, pLevel.EntityName, pLevel.EntityName, ForceAdd, QueueSetName, null, ClassificationId, string.Empty);
            }
            else if (Entity is ReplicatorPermissionEntity)
            {
                IPermissionEntity pEntity = (IPermissionEntity)Entity;
                string memberType = string.Empty;
                // int.MinValue marks a member whose id could not be read. A member that is neither
                // a user nor a group also leaves it unset.
                int id = int.MinValue;
                try
                {
                    IEntity member = pEntity.Member;
                    if (member is ReplicatorUserEntity)
                    {
                        // Int32.Parse throws ArgumentNullException (a subclass of
                        // ArgumentException) on null and FormatException on non-numeric text. Both
                        // are caught below and leave id at int.MinValue. OverflowException is not
                        // caught and propagates.
                        id = Int32.Parse(((ReplicatorUserEntity)member).Id);
                        memberType = Lorvevex.Replicator.SharePointEvents.WebPermissionEvent.MemberType.User.ToString();
                    }
                    else if (member is ReplicatorGroupEntity)
                    {
                        id = Int32.Parse(((ReplicatorGroupEntity)member).Id);
                        memberType = Lorvevex.Replicator.SharePointEvents.WebPermissionEvent.MemberType.Group.ToString();
                    }
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
                // A member id that parses to exactly int.MinValue is indistinguishable from a
                // failed lookup. It takes the warning path.
                if (id != int.MinValue)
                {
                    ReplicatorWebEntity web = (ReplicatorWebEntity)Entity.ParentEntity;
                    string pEntityValue = pEntity.EntityName;

                    // memberType is the enum member's name, "User" or "Group". It is passed after
                    // the member id and the permission's name.
                    AddEvent(AddEventDatabase, Map, EventGroupIds.WebEvents, EventTypeId, web.GetSPWeb().ID, id.ToString(), pEntity.EntityName, memberType, ForceAdd, QueueSetName, null, ClassificationId, string.Empty);
                }
                else
                {
                    // When no member id is available, no event is queued, and only a warning
                    // naming the entity is logged.
                    ReplicatorException.LogException(ResourceText.GetString("UNABLE_TO_CASCADE_ENTITY", pEntity.EntityName), ReplicatorException.Level.Warning, true);
                }
            }
            else if (Entity is SPDWorkflowAssociationEntity)
            {
                SPDWorkflowAssociationEntity wfA = (SPDWorkflowAssociationEntity)Entity;
                SPDWorkflowAssociationEntity oldWfA = (SPDWorkflowAssociationEntity)OldEntity;

                ReplicatorWebEntity web = (ReplicatorWebEntity)wfA.ParentEntity;
                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);

                // When the old association records a list title, the list is looked up by that
                // title in the web's Lists collection, and its id becomes the target. Otherwise
                // the web id is the target. The old association's BaseID is passed as text.
                if (!string.IsNullOrEmpty(oldWfA.ListTitle))
                {
                    ReplicatorListEntity list = new ReplicatorListEntity();
                    list.SetSPList(web, web.GetSPWeb().Lists[oldWfA.ListTitle]);

                    AddEvent(AddEventDatabase, Map, null, site, web, list, -1, wfA.EntityId, wfA.EntityName, list.EntityId, wfA.EntityName, oldWfA.BaseID.ToString(), EventGroup, EventTypeId, wfA.EntityName, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
                }
                else
                {
                    AddEvent(AddEventDatabase, Map, null, site, web, null, -1, wfA.EntityId, wfA.EntityName, web.GetSPWeb().ID, wfA.EntityName, oldWfA.BaseID.ToString(), EventGroup, EventTypeId, wfA.EntityName, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
                }
            }
            else if (Entity is ContentTypeWorkflowAssociationEntity)
            {
                ContentTypeWorkflowAssociationEntity wfA = (ContentTypeWorkflowAssociationEntity)Entity;
                ContentTypeWorkflowAssociationEntity oldWfA = (ContentTypeWorkflowAssociationEntity)OldEntity;

                ReplicatorWebEntity web = (ReplicatorWebEntity)wfA.ParentEntity;
                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);

                // Content type associations use the platform association's Id as the entity id,
                // not wfA.EntityId. SourceData is passed as a value, and the old name is passed
                // alongside the new one.
                SPWorkflowAssociation platformWFA = (SPWorkflowAssociation)wfA.PlatformEntity;

                AddEvent(AddEventDatabase, Map, null, site, web, null, -1, platformWFA.Id, wfA.EntityName, web.GetSPWeb().ID, wfA.EntityName, SourceData, EventGroup, EventTypeId, wfA.EntityName, false, ForceAdd, QueueSetName, oldWfA.EntityName, null, ClassificationId, OldEntity);
            }
            else if (Entity is ListWorkflowAssociationEntity)
            {
                ListWorkflowAssociationEntity wfA = (ListWorkflowAssociationEntity)Entity;
                ListWorkflowAssociationEntity oldWfA = (ListWorkflowAssociationEntity)OldEntity;

                ReplicatorWebEntity web = (ReplicatorWebEntity)wfA.ParentEntity;
                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);

                ReplicatorListEntity list = new ReplicatorListEntity();
                // List associations look up the list by the old association's ListTitle with no
                // empty-title check first.
                list.SetSPList(web, web.GetSPWeb().Lists[oldWfA.ListTitle]);

                AddEvent(AddEventDatabase, Map, null, site, web, list, -1, wfA.EntityId, wfA.EntityName, list.EntityId, wfA.EntityName, string.Empty, EventGroup, EventTypeId, wfA.EntityName, false, ForceAdd, QueueSetName, oldWfA.EntityName, null, ClassificationId, OldEntity);
            }
            else if (Entity is WorkflowAssociationEntity)
            {
                WorkflowAssociationEntity wfA = (WorkflowAssociationEntity)Entity;
                WorkflowAssociationEntity oldWfA = (WorkflowAssociationEntity)OldEntity;

                ReplicatorWebEntity web = (ReplicatorWebEntity)wfA.ParentEntity;
                ReplicatorSiteEntity site = new ReplicatorSiteEntity();
                site.SetSPSite(Entity, web.GetSPWeb().Site);
                // Generic associations use the old entity's id in both branches. When the new name
                // is empty, the old name fills every name slot. Otherwise the new name is used and
                // the old name goes in the previous-name slot.
                if (string.IsNullOrEmpty(wfA.EntityName))
                {
                    AddEvent(AddEventDatabase, Map, null, site, web, null, -1, oldWfA.EntityId, oldWfA.EntityName, web.GetSPWeb().ID, oldWfA.EntityName, string.Empty, EventGroup, EventTypeId, oldWfA.EntityName, false, ForceAdd, QueueSetName, oldWfA.EntityName, null, ClassificationId, OldEntity);
                }

                else

                {
                    AddEvent(AddEventDatabase, Map, null, site, web, null, -1, oldWfA.EntityId, wfA.EntityName, web.GetSPWeb().ID, wfA.EntityName, string.Empty, EventGroup, EventTypeId, wfA.EntityName, false, ForceAdd, QueueSetName, oldWfA.EntityName, null, ClassificationId, OldEntity);
                }
            }
            else if (Entity is WorkflowInstanceEntity)
            {
                WorkflowInstanceEntity wfI = (WorkflowInstanceEntity)Entity;
                WorkflowInstanceEntity oldWfI = (WorkflowInstanceEntity)OldEntity;

                ReplicatorWebEntity Web = (ReplicatorWebEntity)wfI.ParentEntity;
                ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                Site.SetSPSite(Entity, Web.GetSPWeb().Site);

                // Workflow instances are identified by the platform workflow's InstanceId. The web
                // id serves as the target and, as text, as a value. The description is the old
                // instance's association name.
                SPWorkflow platformWF = (SPWorkflow)wfI.PlatformEntity;

                AddEvent(AddEventDatabase, Map, null, Site, Web, null, -1, platformWF.InstanceId, string.Empty, Web.GetSPWeb().ID, Web.GetSPWeb().ID.ToString(), string.Empty, EventGroup, EventTypeId, oldWfI.WorkflowAssociationName, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
            }
            else if (Entity is FeaturesEntity)
            {
                FeaturesEntity f = (FeaturesEntity)Entity;
                ReplicatorSiteEntity site;
                ReplicatorWebEntity web;

                // A feature set owned by a site is reported against that site's root web. One
                // owned by a web derives the site from that web.
                if (f.ParentEntity is ReplicatorSiteEntity)
                {
                    site = (ReplicatorSiteEntity)f.ParentEntity;
                    web = new ReplicatorWebEntity();
                    web.SetSPWeb(site, site.GetSPSite().RootWeb);
                }
                else
                {
                    web = (ReplicatorWebEntity)f.ParentEntity;
                    site = new ReplicatorSiteEntity();
                    site.SetSPSite(Entity, web.GetSPWeb().Site);
                }

                // The site id is the target, and the description is built from the root web title,
                // e.g. "Team - Features".
                AddEvent(AddEventDatabase, Map, null, site, web, null, -1, Guid.Empty, string.Empty, site.GetSPSite().ID, web.GetSPWeb().ID.ToString(), string.Empty, EventGroup, EventTypeId, string.Format("{0} - Features", site.GetSPSite().RootWeb.Title), true, ForceAdd, QueueSetName, string.Empty, null, ClassificationId, OldEntity);
            }
            else if (Entity is ReplicatorGroupEntity)
            {
                ReplicatorGroupEntity group = (ReplicatorGroupEntity)Entity;
                ReplicatorSiteEntity site;

                // Groups take their site from a site parent directly or from a web parent's
                // ParentSite. No web object is passed for them.
                if (Entity.ParentEntity is ReplicatorSiteEntity)
                {
                    site = (ReplicatorSiteEntity)Entity.ParentEntity;
                }
                else
                {
                    site = ((ReplicatorWebEntity)Entity.ParentEntity).ParentSite;
                }

                string name;
                int id;

                name = group.EntityName;
                // Unlike the permission branch, a non-numeric group Id throws here and is not
                // caught.
                id = int.Parse(group.Id);

                AddEvent(AddEventDatabase, Map, null, site, null, null, id, Guid.Empty, string.Empty, site.GetSPSite().ID, name, group.EntityName, EventGroupIds.WebEvents, EventTypeId, group.EntityName, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
            }
            else if (Entity is ReplicatorUserEntity)
            {
                ReplicatorUserEntity user = (ReplicatorUserEntity)Entity;
                ReplicatorSiteEntity site;

                // Users resolve their site the same way as groups.
                if (Entity.ParentEntity is ReplicatorSiteEntity)
                {
                    site = (ReplicatorSiteEntity)Entity.ParentEntity;
                }
                else
                {
                    site = ((ReplicatorWebEntity)Entity.ParentEntity).ParentSite;
                }

                string name;
                int id;

                name = user.EntityName;
                // A non-numeric user Id throws FormatException, which is not caught.
                id = int.Parse(user.Id);

                AddEvent(AddEventDatabase, Map, null, site, null, null, id, Guid.Empty, string.Empty, site.GetSPSite().ID, name, user.EntityName, EventGroupIds.WebEvents, EventTypeId, user.EntityName, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
            }
            else if (Entity is ViewEntity)
            {
                ViewEntity v = (ViewEntity)Entity;
                ViewEntity oldVie = (ViewEntity)OldEntity;
                // Views take their list and web from the view's parent chain, and the site from
                // that web's live SPWeb.
                ReplicatorListEntity list = v.ParentList;
                ReplicatorWebEntity web = list.ParentWeb;
                ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                Site.SetSPSite(Entity, web.GetSPWeb().Site);

                string webRelUrl = string.Empty;
                string itemsFolder = string.Empty;
                string objectPaths = string.Empty;
                string windowsView = string.Empty;
                Guid targetId = Guid.Empty;
                if (v != null)
                {
                    // itemsFolder combines the view url and name, e.g.
                    // "/sites/a/Lists/T/AllItems.aspx (All Items)". The view name serves as both
                    // the object path and the view name.
                    webRelUrl = v.ServerRelativeUrl;
                    itemsFolder = v.ServerRelativeUrl + " (" + v.EntityName + ")";
                    objectPaths = v.EntityName;
                    windowsView = v.EntityName;
                    targetId = v.Id;
                }
                else
                {
                    if (oldVie != null && !string.IsNullOrEmpty(oldVie.DirName) && !string.IsNullOrEmpty(oldVie.FileName))
                        itemsFolder = StringHelpers.Combine(oldVie.DirName, oldVie.FileName) + " (" + v.EntityName + ")";

                    objectPaths = v.EntityName;
                    windowsView = v.EntityName;
                    targetId = v.Id;
                }

                string folderPath = string.Empty;
                string fileName = string.Empty;
                Guid listId = v.ParentList.EntityId;
                Guid itemId = Guid.Empty;

                ReplicatorWebEntity webHost = v.ParentList.ParentWeb;
                // The site id here comes from the stored ParentSite.EntityId, not from the SPSite
                // built above. Only webHost's ids and the site id string are derived here.
                Guid siteID = webHost.ParentSite.EntityId;
                Guid webId = webHost.EntityId;
                string src = siteID.ToString();

                // Splits the url at its last slash into folder and file. For
                // "/sites/a/Lists/T/AllItems.aspx" on web "/sites/a", fileName becomes
                // "AllItems.aspx". The folder becomes "/sites/a/Lists/T", then "/Lists/T", then
                // "Lists/T". A url whose only slash is at index 0 leaves both parts empty.
                int slashIndex = webRelUrl.LastIndexOf("/");
                if (slashIndex > 0)
                {
                    fileName = webRelUrl.Substring(slashIndex + 1, webRelUrl.Length - slashIndex - 1);
                    folderPath = webRelUrl.Substring(0, slashIndex);

                    var srcURL = web.ServerRelativeUrl;
                    // A root web url of "/" is skipped, otherwise Replace would remove every
                    // slash. Replace removes each occurrence of the web url, not just the leading
                    // one.
                    if (srcURL.Length > 1)
                    {
                        folderPath = folderPath.Replace(srcURL, "");
                    }
                    if (folderPath[0] == '/')
                    {
                        folderPath = folderPath.Substring(1, folderPath.Length - 1);
                    }
                }
                // The path is sent as "folder:file", e.g. "Lists/T:AllItems.aspx". If OldEntity
                // has both a directory and a file name, "DirName:FileName" is used instead.
                string webRelPath = folderPath + ":" + fileName;
                if (oldVie != null && !string.IsNullOrEmpty(oldVie.DirName) && !string.IsNullOrEmpty(oldVie.FileName))
                    webRelPath = oldVie.DirName + ":" + oldVie.FileName;

                string userID = string.Empty;
                if (v.User != null)
                    userID = v.User.Id.ToString();

                // The list id is passed as the target list, and itemsFolder as the description.
                // The group is fixed to WebEvents.
                AddEvent(AddEventDatabase, Map, string.Empty, Site.EntityId, Site, web, list, -1, targetId, windowsView, listId, objectPaths, webRelPath, EventGroupIds.WebEvents, EventTypeId, itemsFolder, false, ForceAdd, QueueSetName, null, ClassificationId, OldEntity);
            }
            else if (Entity is WebPartPageEntity)
            {
                WebPartPageEntity pg = (WebPartPageEntity)Entity;
                ReplicatorWebEntity Web = pg.ParentWeb;
                ReplicatorSiteEntity Site = new ReplicatorSiteEntity();
                Site.SetSPSite(Entity, Web.GetSPWeb().Site);

                string webRelUrl = pg.WebRelativeUrl;
                // fileName starts as the page's directory, not its file name. It is reshaped into
                // a path relative to the web.
                string fileName = pg.DirName;

                // Directories mentioning Lists or Forms are run through the web's inbound list url
                // remapping. The result replaces the directory only if it differs ignoring case.
                // Any exception during remapping leaves the directory unchanged.
                if (!string.IsNullOrEmpty(fileName) && (fileName.Contains("Lists") || fileName.Contains("Forms")))
                {
                    try
                    {
                        string retVal = pg.ParentWeb.RemapURLForListRemappingInbound(fileName);
                        if (retVal.ToUpper() != fileName.ToUpper())
                        {
                            fileName = retVal;
                        }
                    }
                    catch
                    {
                    }
                }
                // A leading slash is added so the prefix test below can match a web url that
                // starts with "/".
                if (!fileName.StartsWith("/"))
                {
                    fileName = "/" + fileName;
                }
                // Strips the web's relative url from the front. With WebRelativeUrl "/sites/a" and
                // directory "sites/a/SitePages", the path becomes "/sites/a/SitePages" and then
                // "/SitePages".
                if (fileName.StartsWith(webRelUrl))
                {
                    int index = 0;
                    index = fileName.IndexOf(webRelUrl);
                    if (index == 0)
                    {
                        // remove parent path the item is added to
                        fileName = fileName.Substring(webRelUrl.Length, fileName.Length - webRelUrl.Length);
                    }
                }

                string webPartPageServerRelativePath = pg.Url;
                // Produces "directory:file", e.g. "/SitePages:Home.aspx". The full page url and
                // the bare file name are passed alongside it.
                string webPartPageWebRelativePath = fileName + ":" + pg.FileName;
                string webPartPageStringWebRelativePath = pg.FileName;

                string userID = string.Empty;
                if (pg.User != null)
                    userID = pg.User.Id.ToString();


                // Web part pages are queued under the fixed group ListItemEvents with the parent
                // web's id. The page user's id, or an empty string, goes last.
                AddEvent(AddEventDatabase, Map, Site.GetSPSite().ID, Web.GetSPWeb().ID, Guid.Empty, EventGroupIds.ListItemEvents, EventTypeId, pg.ParentWeb.EntityId, webPartPageStringWebRelativePath, webPartPageServerRelativePath, webPartPageWebRelativePath, ForceAdd, QueueSetName, null, ClassificationId, userID);
            }
            else
            {
                // Site switch events
                ReplicatorSiteEntity Site = (ReplicatorSiteEntity)Entity.ParentEntity;

                if (EventTypeId == 6000 || EventTypeId == 6010)
                {
                    AddEvent(Map, string.Empty, string.Empty, Site.EntityId, Guid.Empty, -1, Guid.Empty, string.Empty, -1, -1, -1, Guid.Empty, string.Empty, Site.EntityId, string.Empty, EventTypeId, string.Empty, true, true, string.Empty, string.Empty, string.Empty, ForceAdd, string.Empty, true, QueueSetName, string.Empty, null, ClassificationId, string.Empty, Guid.Empty);
                }
            }
        }
    }
}
