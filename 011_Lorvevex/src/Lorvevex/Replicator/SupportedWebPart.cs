using System;
using System.Collections;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Entities.SOM;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A web part type the presentation publisher knows (a row of the SupportedWebParts table):
    /// whether it is replicated, and the handler classes that carry its extra properties from the
    /// source page to the destination page.
    /// </summary>
    [Serializable]
    [DataBound]
    public class SupportedWebPart : DatabaseBaseObject, ISupportedWebPart
    {
        [DataBound]
        private string _webPartType = string.Empty;
        [DataBound]
        private string _platformVersion = string.Empty;
        [DataBound]
        private string _webPartTitle = string.Empty;
        [DataBound]
        private string _author = string.Empty;
        [DataBound]
        private string _assemblyName = string.Empty;
        [DataBound]
        private string _persistWebPartPropertiesClass = string.Empty;
        [DataBound]
        private string _applyWebPartPropertiesClass = string.Empty;
        [DataBound]
        private bool _supported;

        internal SupportedWebPart(SupportedWebPartsCollection ParentCollection, SupportedWebPartsDS.SupportedWebPartsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        /// <summary>
        /// Full type name of the web part class.
        /// </summary>
        public string WebPartType
        {
            get { return _webPartType; }
        }

        /// <summary>
        /// SharePoint major version the entry is for, for example "15".
        /// </summary>
        public string PlatformVersion
        {
            get { return _platformVersion; }
        }

        public string WebPartTitle
        {
            get { return _webPartTitle; }
        }

        public string Author
        {
            get { return _author; }
        }

        /// <summary>
        /// Assembly of the handler classes; empty for handlers of this assembly.
        /// </summary>
        public string AssemblyName
        {
            get { return _assemblyName; }
        }

        public string PersistWebPartPropertiesClass
        {
            get { return _persistWebPartPropertiesClass; }
        }

        public string ApplyWebPartPropertiesClass
        {
            get { return _applyWebPartPropertiesClass; }
        }

        public bool Supported
        {
            get { return _supported; }
            set
            {
                if (_supported != value)
                {
                    _supported = value;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Has the persist handler add the web part's extra properties to the custom property bag
        /// when the source page is read. Without a persist handler nothing is added.
        /// </summary>
        public void ExecutePersistWebPartPropertiesClass(ReplicatorWebEntity Web, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart, IEntityOperationHost OperationHost)
        {
            IWebPartHandler handler = createHandler(this.PersistWebPartPropertiesClass);
            if (handler == null)
                return;
            ReplicationPackageEvent repEvent = replicationEvent(OperationHost);
            handler.PersistPartProperties(repEvent != null ? repEvent.SharePointEvent : null, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
        }

        /// <summary>
        /// Has the apply handler set the web part's extra properties on the destination page.
        /// </summary>
        public void ExecuteApplyWebPartPropertiesClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            IWebPartHandler handler = createHandler(this.ApplyWebPartPropertiesClass);
            if (handler == null)
                return;
            handler.ApplyWebPartProperties(replicationEvent(OperationHost), Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
        }

        /// <summary>
        /// Has the apply handler finish the web part after the page was saved; true when it changed
        /// the web part again.
        /// </summary>
        public bool ExecutePostSaveWebPartClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            IWebPartHandler handler = createHandler(this.ApplyWebPartPropertiesClass);
            if (handler == null)
                return false;
            return handler.PostSaveWebPart(replicationEvent(OperationHost), Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
        }

        /// <summary>
        /// The event being replicated, when the host is an event controller.
        /// </summary>
        private static ReplicationPackageEvent replicationEvent(IEntityOperationHost OperationHost)
        {
            IReplicatorEventController controller = OperationHost as IReplicatorEventController;
            return controller != null ? controller.Event : null;
        }

        private IWebPartHandler createHandler(string ClassName)
        {
            if (string.IsNullOrEmpty(ClassName))
                return null;
            Assembly assembly = string.IsNullOrEmpty(this.AssemblyName) ? Assembly.GetExecutingAssembly() : Assembly.Load(this.AssemblyName);
            Type type = assembly.GetType(ClassName);
            if (type == null)
                throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + this.AssemblyName + "->" + ClassName);
            return (IWebPartHandler)Activator.CreateInstance(type, true);
        }
    }
}
