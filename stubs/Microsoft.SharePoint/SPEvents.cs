// Stands in for Microsoft.SharePoint's event receivers (SPItemEventReceiver, SPItemEventProperties, SPEventReceiverDefinition): receivers registered on a list or content type are raised, in the calling thread, when the in-memory farm changes an item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType
    {
        InvalidReceiver = -1, ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5,
        ItemUncheckingOut = 6, ItemAttachmentAdding = 7, ItemAttachmentDeleting = 8, ItemFileMoving = 9,
        ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005,
        ItemUncheckedOut = 10006, ItemAttachmentAdded = 10007, ItemAttachmentDeleted = 10008, ItemFileMoved = 10009,
        ItemFileConverted = 10010
    }

    public enum SPEventReceiverSynchronization { Default = 0, Synchronous = 1, Asynchronous = 2 }

    public enum SPEventReceiverStatus { Continue = 0, CancelNoError = 1, CancelWithError = 2, CancelWithRedirectUrl = 3 }

    /// <summary>A receiver class registered for an event type.</summary>
    public class SPEventReceiverDefinition
    {
        internal SPEventReceiverDefinitionCollection Owner;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Assembly { get; set; }
        public string Class { get; set; }
        public SPEventReceiverType Type { get; set; }
        public int SequenceNumber { get; set; } = 10000;
        public string Data { get; set; }
        /// <summary>
        /// Stored but never read here: every receiver, before-event or after-event, runs
        /// synchronously in the raising thread, whereas SharePoint runs after-events such as
        /// ItemAdded asynchronously unless they are marked Synchronous.
        /// </summary>
        public SPEventReceiverSynchronization Synchronization { get; set; }
        public void Update() { if (!Owner.Items.Contains(this)) Owner.Items.Add(this); }
        public void Delete() { Owner.Items.Remove(this); }
    }

    /// <summary>The receivers registered on a list or content type.</summary>
    public class SPEventReceiverDefinitionCollection : SPStubCollection<SPEventReceiverDefinition>
    {
        public SPEventReceiverDefinition this[Guid id] { get { return Items.FirstOrDefault(d => d.Id == id); } }

        public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition { Owner = this }; }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            Items.Add(new SPEventReceiverDefinition { Owner = this, Type = receiverType, Assembly = assembly, Class = className });
        }

    }

    /// <summary>Base of receivers.</summary>
    public class SPEventReceiverBase
    {
        protected bool EventFiringEnabled { get { return SPEventReceiverRegistry.Enabled; } set { SPEventReceiverRegistry.Enabled = value; } }
        protected void DisableEventFiring() { EventFiringEnabled = false; }
        protected void EnableEventFiring() { EventFiringEnabled = true; }
    }

    /// <summary>Receives item events of a list.</summary>
    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleted(SPItemEventProperties properties) { }
        public virtual void ItemCheckedIn(SPItemEventProperties properties) { }
        public virtual void ItemCheckedOut(SPItemEventProperties properties) { }
        public virtual void ItemFileMoved(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentAdded(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentDeleted(SPItemEventProperties properties) { }
    }

    /// <summary>What an item event carries.</summary>
    public class SPItemEventProperties : IDisposable
    {
        internal SPItemEventProperties(SPList list, SPListItem item, SPEventReceiverType type, string data)
        {
            List = list; ListItem = item; EventType = type; ReceiverData = data;
            ListItemId = item.ID; ListId = list.ID; WebUrl = list.ParentWeb.Url; SiteId = list.ParentWeb.Site.ID;
            AfterProperties = new SPItemEventDataCollection(); BeforeProperties = new SPItemEventDataCollection();
            foreach (KeyValuePair<string, object> kv in item.Values) AfterProperties[kv.Key] = kv.Value;
            AfterUrl = item.Url; BeforeUrl = item.Url;
        }

        public SPList List { get; private set; }
        /// <summary>
        /// Here this is always the changed item, even for ItemAdding and ItemDeleted, where
        /// SharePoint passes null; ListItemId and the copied AfterProperties come from it as well.
        /// </summary>
        public SPListItem ListItem { get; private set; }
        public SPWeb Web { get { return List.ParentWeb; } }
        /// <summary>
        /// Gives the list's own web, the same object as Web, where SharePoint opens a new SPWeb
        /// that the caller is expected to dispose.
        /// </summary>
        public SPWeb OpenWeb() { return List.ParentWeb; }
        public SPEventReceiverType EventType { get; private set; }
        public string ReceiverData { get; private set; }
        public int ListItemId { get; private set; }
        public Guid ListId { get; private set; }
        public string ListTitle { get { return List.Title; } }
        public string WebUrl { get; private set; }
        public Guid SiteId { get; private set; }
        public string UserLoginName { get { return List.ParentWeb.CurrentUser.LoginName; } }
        public string AfterUrl { get; private set; }
        public string BeforeUrl { get; private set; }
        public SPItemEventDataCollection AfterProperties { get; private set; }
        public SPItemEventDataCollection BeforeProperties { get; private set; }
        public SPEventReceiverStatus Status { get; set; }
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
        public void Dispose() { }
    }

    public class SPItemEventDataCollection : IEnumerable
    {
        private readonly Hashtable _values = new Hashtable(StringComparer.OrdinalIgnoreCase);
        public object this[string key] { get { return _values[key]; } set { _values[key] = value; } }
        public int Count { get { return _values.Count; } }
        public IEnumerator GetEnumerator() { return _values.GetEnumerator(); }
    }

    /// <summary>Raises the receivers registered on an item's list and content type.</summary>
    internal static class SPEventReceiverRegistry
    {
        [ThreadStatic] private static bool _disabled;
        internal static bool Enabled { get { return !_disabled; } set { _disabled = !value; } }

        /// <summary>Raises a before-event: what the receivers put in AfterProperties goes into the item; a cancel stops the change.</summary>
        internal static void RaiseBefore(SPList list, SPListItem item, SPEventReceiverType type)
        {
            if (!Enabled) return;
            foreach (SPItemEventProperties properties in Run(list, item, type))
            {
                if (properties.Cancel || properties.Status != SPEventReceiverStatus.Continue)
                    throw new SPException(string.IsNullOrEmpty(properties.ErrorMessage) ? "An event receiver has cancelled the request." : properties.ErrorMessage);
                foreach (DictionaryEntry e in properties.AfterProperties)
                {
                    object current;
                    if (!item.Values.TryGetValue((string)e.Key, out current) || !Equals(current, e.Value)) item.Values[(string)e.Key] = e.Value;
                }
            }
        }

        internal static void Raise(SPList list, SPListItem item, SPEventReceiverType type)
        {
            if (!Enabled) return;
            foreach (SPItemEventProperties properties in Run(list, item, type)) { }
        }

        private static IEnumerable<SPItemEventProperties> Run(SPList list, SPListItem item, SPEventReceiverType type)
        {
            IEnumerable<SPEventReceiverDefinition> defs = list.EventReceivers.Items.ToList();
            SPContentType ct = item.ContentType;
            if (ct != null) defs = defs.Concat(ct.EventReceivers.Items.ToList());
            foreach (SPEventReceiverDefinition def in defs.Where(d => d.Type == type).OrderBy(d => d.SequenceNumber))
            {
                Type receiverType = null;
                try { receiverType = System.Reflection.Assembly.Load(def.Assembly).GetType(def.Class, false); }
                catch (System.IO.IOException) { }
                if (receiverType == null) continue;
                SPItemEventReceiver receiver = Activator.CreateInstance(receiverType) as SPItemEventReceiver;
                if (receiver == null) continue;
                // Event types with no virtual method declared above, such as ItemCheckingIn or
                // ItemAttachmentAdding, find no method here, so their receivers are skipped;
                // SharePoint's SPItemEventReceiver declares and calls those methods too.
                MethodInfo method = typeof(SPItemEventReceiver).GetMethod(type.ToString());
                if (method == null) continue;
                SPItemEventProperties properties = new SPItemEventProperties(list, item, type, def.Data);
                try { method.Invoke(receiver, new object[] { properties }); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                yield return properties;
            }
        }
    }
}
