// Stands in for Microsoft.SharePoint's features, alerts, recycle bin and meeting workspaces (SPFeature, SPFeatureDefinition, SPAlert, SPRecycleBinItem, SPMeeting and their collections), held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A feature activated on a web, site or web application.</summary>
    public class SPFeature
    {
        internal SPFeature(Guid definitionId) { DefinitionId = definitionId; TimeActivated = DateTime.UtcNow; Properties = new SPFeaturePropertyCollection(); }
        public Guid DefinitionId { get; private set; }
        public SPFeatureDefinition Definition { get { return SPFarm.Local.FeatureDefinitions[DefinitionId]; } }
        public DateTime TimeActivated { get; private set; }
        public Version Version { get { SPFeatureDefinition d = Definition; return d == null ? new Version(1, 0, 0, 0) : d.Version; } }
        public SPFeaturePropertyCollection Properties { get; private set; }
    }

    public class SPFeatureProperty
    {
        public SPFeatureProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; set; }
    }

    public class SPFeaturePropertyCollection : SPStubCollection<SPFeatureProperty>
    {
        public SPFeatureProperty this[string name] { get { return Items.FirstOrDefault(p => p.Name == name); } }
        public void Add(SPFeatureProperty property) { Items.Add(property); }
        /// <summary>
        /// Does nothing in this stub, so property changes are not persisted or committed as
        /// SharePoint's Update does; values set on a property are visible only through the
        /// in-memory objects.
        /// </summary>
        public void Update() { }
    }

    /// <summary>The features activated on a scope.</summary>
    public class SPFeatureCollection : SPStubCollection<SPFeature>
    {
        private readonly SPFeatureScope _scope;
        internal SPFeatureCollection(SPFeatureScope scope) { _scope = scope; }

        public SPFeature this[Guid featureId] { get { return Items.FirstOrDefault(f => f.DefinitionId == featureId); } }

        /// <summary>Activates the feature (a feature the farm doesn't know is refused).</summary>
        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        /// <summary>
        /// Activation here adds the feature to the list and nothing else. It does not run feature
        /// receivers or element manifests, and it does not check ActivationDependencies or whether
        /// the definition's scope matches the collection's scope. With force on a feature that is
        /// already active, it returns the existing entry without reactivating it.
        /// </summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeature existing = this[featureId];
            if (existing != null)
            {
                if (force) return existing;
                throw new InvalidOperationException("Feature with Id '" + featureId + "' is already activated at scope.");
            }
            if (SPFarm.Local.FeatureDefinitions[featureId] == null && !force)
                throw new InvalidOperationException("Feature '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            SPFeature f = new SPFeature(featureId);
            Items.Add(f);
            SPFarmStore.Changed();
            return f;
        }

        public void Remove(Guid featureId) { Remove(featureId, false); }

        /// <summary>
        /// Removal only drops the entry from the list. It runs no deactivation receivers and does
        /// not touch dependent features.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            if (Items.RemoveAll(f => f.DefinitionId == featureId) == 0 && !force)
                throw new InvalidOperationException("Feature '" + featureId + "' is not activated at this scope.");
        }
    }

    /// <summary>An alert of a user on a list or item.</summary>
    public class SPAlert
    {
        internal SPAlert(SPAlertCollection owner) { Owner = owner; ID = Guid.NewGuid(); Properties = new SPPropertyBag(); AlertFrequency = SPAlertFrequency.Immediate; EventType = SPEventType.All; Status = SPAlertStatus.On; }

        internal SPAlertCollection Owner { get; private set; }
        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPList List { get; set; }
        public SPListItem Item { get; set; }
        public int ItemID { get { return Item == null ? 0 : Item.ID; } }
        public SPUser User { get; set; }
        public SPAlertType AlertType { get; set; }
        public SPAlertFrequency AlertFrequency { get; set; }
        public SPEventType EventType { get; set; }
        public SPAlertStatus Status { get; set; }
        public string Filter { get; set; }
        public DateTime AlertTime { get; set; }
        public SPAlertTemplate AlertTemplate { get; set; }
        public SPPropertyBag Properties { get; private set; }
        public SPWeb ParentWeb { get { return Owner.Web; } }

        /// <summary>Saves the alert in its web.</summary>
        public void Update() { Update(true); }
        /// <summary>
        /// sendMail is ignored and no confirmation mail is sent. The alert is only added to the
        /// web's stored alerts once and the store is marked changed.
        /// </summary>
        public void Update(bool sendMail) { if (!Owner.Web.S.Alerts.Items.Contains(this)) Owner.Web.S.Alerts.Items.Add(this); SPFarmStore.Changed(); }
    }

    public class SPAlertTemplate
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
    }

    /// <summary>The alerts of a web or user.</summary>
    public class SPAlertCollection : SPStubCollection<SPAlert>
    {
        private readonly SPWeb _web;
        internal SPAlertCollection(SPWeb web) { _web = web; }
        internal SPAlertCollection(SPWeb web, IEnumerable<SPAlert> alerts) { _web = web; Items.AddRange(alerts); }

        internal SPWeb Web { get { return _web; } }

        public SPAlert this[Guid idAlert] { get { return Items.FirstOrDefault(a => a.ID == idAlert); } }

        /// <summary>A new alert (saved on Update).</summary>
        public SPAlert Add() { return new SPAlert(_web.S.Alerts); }

        public Guid Add(SPList list, SPEventType eventType, SPAlertFrequency alertFrequency)
        {
            SPAlert a = new SPAlert(_web.S.Alerts) { List = list, EventType = eventType, AlertFrequency = alertFrequency, AlertType = SPAlertType.List, User = _web.CurrentUser, Title = list.Title };
            a.Update();
            return a.ID;
        }

        public Guid Add(SPListItem item, SPEventType eventType, SPAlertFrequency alertFrequency)
        {
            SPAlert a = new SPAlert(_web.S.Alerts) { List = item.ParentList, Item = item, EventType = eventType, AlertFrequency = alertFrequency, AlertType = SPAlertType.Item, User = _web.CurrentUser, Title = item.DisplayName };
            a.Update();
            return a.ID;
        }

        public void Delete(Guid idAlert) { _web.S.Alerts.Items.RemoveAll(a => a.ID == idAlert); Items.RemoveAll(a => a.ID == idAlert); }
        public void Delete(int index) { Delete(Items[index].ID); }
    }

    /// <summary>Something deleted to the site's recycle bin, restorable.</summary>
    public class SPRecycleBinItem
    {
        private readonly Action _restore;
        private readonly SPRecycleBinItemCollection _bin;

        internal SPRecycleBinItem(SPRecycleBinItemCollection bin, object deleted, SPRecycleBinItemType type, string leafName, string dirName, Action restore)
        {
            _bin = bin; Deleted = deleted; ItemType = type; LeafName = leafName; DirName = (dirName ?? "").TrimStart('/'); _restore = restore;
            ID = Guid.NewGuid(); DeletedDate = DateTime.UtcNow;
        }

        internal object Deleted { get; private set; }
        public Guid ID { get; private set; }
        public SPRecycleBinItemType ItemType { get; private set; }
        public string LeafName { get; private set; }
        public string DirName { get; private set; }
        public string Title { get { return LeafName; } }
        public DateTime DeletedDate { get; private set; }
        public SPUser DeletedBy { get; internal set; }
        public Guid WebId { get; internal set; }
        /// <summary>
        /// Always 0 in this stub. SharePoint reports the deleted item's actual size.
        /// </summary>
        public long Size { get { return 0; } }

        /// <summary>
        /// Runs the restore callback supplied by whoever recycled the object, then drops the entry.
        /// If the callback throws, the entry stays in the bin.
        /// </summary>
        public void Restore() { _restore(); _bin.Store.RecycleBin.Items.Remove(this); }
        public void Delete() { _bin.Store.RecycleBin.Items.Remove(this); }
    }

    /// <summary>The recycle bin of a site collection.</summary>
    public class SPRecycleBinItemCollection : SPStubCollection<SPRecycleBinItem>
    {
        internal readonly SPSiteStore Store;
        internal SPRecycleBinItemCollection(SPSiteStore store) { Store = store; }

        public SPRecycleBinItem this[Guid id] { get { return Items.FirstOrDefault(i => i.ID == id); } }

        public SPRecycleBinItem GetItemById(Guid id)
        {
            SPRecycleBinItem item = this[id];
            if (item == null) throw new ArgumentException("Value does not fall within the expected range.");
            return item;
        }

        internal Guid Recycled(object deleted, SPRecycleBinItemType type, string leafName, string dirName, Action restore)
        {
            SPRecycleBinItem item = new SPRecycleBinItem(this, deleted, type, leafName, dirName, restore);
            Items.Add(item);
            return item.ID;
        }

        public void Delete(Guid[] ids) { Items.RemoveAll(i => ids.Contains(i.ID)); }
        public void Restore(Guid[] ids) { foreach (Guid id in ids) { SPRecycleBinItem i = this[id]; if (i != null) i.Restore(); } }
        public void DeleteAll() { Items.Clear(); }
    }
}

namespace Microsoft.SharePoint.Meetings
{
    /// <summary>A meeting workspace: webs made from the MPS template.</summary>
    public class SPMeeting
    {
        private readonly SPWeb _web;
        private SPMeeting(SPWeb web) { _web = web; }

        public static bool IsMeetingWorkspaceWeb(SPWeb web) { return web != null && string.Equals(web.WebTemplate, "MPS", StringComparison.OrdinalIgnoreCase); }

        public static SPMeeting GetMeetingInformation(SPWeb web) { return new SPMeeting(web); }

        public int InstanceId { get { return 0; } }
    }

    /// <summary>Meeting workspace helpers.</summary>
    public static class MtgUtility
    {
        /// <summary>Whether the web is a meeting workspace for a recurring meeting or several meetings (the stand-in's meetings are single).</summary>
        public static bool IsRecurringOrMultipleMWS(SPWeb web) { return false; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A feature installed in the farm.</summary>
    public class SPFeatureDefinition
    {
        public SPFeatureDefinition(Guid id, string displayName, SPFeatureScope scope) { Id = id; DisplayName = displayName; Scope = scope; ActivationDependencies = new SPFeatureDependencyCollection(); Properties = new Hashtable(); }
        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public string Name { get { return DisplayName; } }
        public SPFeatureScope Scope { get; private set; }
        public bool Hidden { get; set; }
        public Version Version { get; set; } = new Version(1, 0, 0, 0);
        public string RootDirectory { get; set; }
        public Hashtable Properties { get; private set; }
        public SPFeatureDependencyCollection ActivationDependencies { get; private set; }
        public SPObjectStatus Status { get; set; }
    }

    public class SPFeatureDependency
    {
        public SPFeatureDependency(Guid featureId) { FeatureId = featureId; }
        public Guid FeatureId { get; private set; }
    }

    public class SPFeatureDependencyCollection : SPStubCollection<SPFeatureDependency>
    {
        public void Add(SPFeatureDependency dependency) { Items.Add(dependency); }
    }
}
