using System;
using System.Collections;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using Brabefen.Connections;
using Brabefen.Entities.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// A web part type the replicator knows, for one SharePoint version: whether it is supported,
    /// and the handler classes (IWebPartHandler, in the named assembly) that persist its
    /// properties when a page is captured and apply them, then finish the part after saving, when
    /// the page is replicated. A part without a handler class is taken as it is.
    /// </summary>
    [Serializable]
    public class SupportedWebPart : DatabaseBaseObject, ISupportedWebPart
    {
        internal SupportedWebPart(BaseCollection ParentCollection, SupportedWebPartsDS.SupportedWebPartsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        internal SupportedWebPartsDS.SupportedWebPartsRow Row
        {
            get { return (SupportedWebPartsDS.SupportedWebPartsRow)row; }
        }

        public string WebPartType
        {
            get { return this.Row.WebPartType; }
            set { this.Row.WebPartType = value; }
        }

        /// <summary>
        /// The SharePoint major version the entry is for, for example "15".
        /// </summary>
        public string PlatformVersion
        {
            get { return this.Row.PlatformVersion; }
            set { this.Row.PlatformVersion = value; }
        }

        public string WebPartTitle
        {
            get { return this.Row.WebPartTitle; }
            set { this.Row.WebPartTitle = value; }
        }

        public string Author
        {
            get { return this.Row.Author; }
            set { this.Row.Author = value; }
        }

        /// <summary>
        /// The assembly of the handler classes; empty for handlers in this assembly.
        /// </summary>
        public string AssemblyName
        {
            get { return this.Row.IsAssemblyNameNull() ? string.Empty : this.Row.AssemblyName; }
            set { this.Row.AssemblyName = value; }
        }

        public string PersistWebPartPropertiesClass
        {
            get { return this.Row.IsPersistWebPartPropertiesClassNull() ? string.Empty : this.Row.PersistWebPartPropertiesClass; }
            set { this.Row.PersistWebPartPropertiesClass = value; }
        }

        /// <summary>
        /// The handler that applies the properties and finishes the part after saving.
        /// </summary>
        public string ApplyWebPartPropertiesClass
        {
            get { return this.Row.IsApplyWebPartPropertiesClassNull() ? string.Empty : this.Row.ApplyWebPartPropertiesClass; }
            set { this.Row.ApplyWebPartPropertiesClass = value; }
        }

        public bool Supported
        {
            get { return this.Row.Supported; }
            set { this.Row.Supported = value; }
        }

        public void ExecutePersistWebPartPropertiesClass(ReplicatorWebEntity Web, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart, IEntityOperationHost OperationHost)
        {
            IWebPartHandler handler = this.createHandler(this.PersistWebPartPropertiesClass);
            if (handler != null)
            {
                handler.PersistPartProperties(null, Web, OperationHost, spContainerFile, WebPartPropertyBag, ref CustomWebPartPropertyBag, WebPart);
            }
        }

        public void ExecuteApplyWebPartPropertiesClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            IWebPartHandler handler = this.createHandler(this.ApplyWebPartPropertiesClass);
            if (handler != null)
            {
                handler.ApplyWebPartProperties(null, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
            }
        }

        /// <summary>
        /// Returns the handler's answer, or true when the part has no handler.
        /// </summary>
        public bool ExecutePostSaveWebPartClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart)
        {
            IWebPartHandler handler = this.createHandler(this.ApplyWebPartPropertiesClass);
            if (handler == null)
            {
                return true;
            }
            return handler.PostSaveWebPart(null, Web, OperationHost, spContainerFile, WebPartPropertyBag, CustomWebPartPropertyBag, ref WebPart);
        }

        /// <summary>
        /// Creates the named handler from the entry's assembly, or null when no class is named.
        /// </summary>
        private IWebPartHandler createHandler(string ClassName)
        {
            if (string.IsNullOrEmpty(ClassName))
            {
                return null;
            }
            Assembly assembly = string.IsNullOrEmpty(this.AssemblyName) ? Assembly.GetExecutingAssembly() : Assembly.Load(this.AssemblyName);
            object handler = assembly.CreateInstance(ClassName);
            if (handler == null)
            {
                throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("SUPPORTED_WEB_PART_NOT_FOUND", ClassName));
            }
            return (IWebPartHandler)handler;
        }
    }
}
