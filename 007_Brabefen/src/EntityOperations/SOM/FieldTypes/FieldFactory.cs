/*
 * Turns SharePoint SPField objects into the replicator's typed Field subclasses, and rebuilds
 * empty entities from serialized element names. The Create overloads all lead to one method. It
 * binds the optional item version to a ReplicatorListItemEntity and settles on an SPFieldType,
 * taking it from the field's class when SharePoint reports Invalid. It then picks a subclass by
 * that type, and when none fits it tries checkAdditionalTypes, then checkValueTypes, then the base
 * Field. Some field classes are reached only by type name or from an assembly file loaded at run
 * time. CreateEntity maps element names such as "GuidMetadata", the names the field classes write
 * in SaveToXML, to parameterless instances.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Brabefen.Entities;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.Replicator.Utilities;
using System.Reflection;
using System.IO;
using Lorvevex.Replicator.Utilities;
using Brabefen.Utilities.Extensibility;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
    /// <summary>
    /// Holds no state; every member except CreateEntity is static, so an instance is needed only
    /// where an IEntityFactory is expected.
    /// </summary>
    public class FieldFactory
        : IEntityFactory
    {
        /// <summary>
        /// Constructs a field given a connection and a SharePoint SPField
        /// </summary>
        public static Field Create(IConnection Connection, ReplicatorWebEntity Web, SPField SPField)
        {
            // Defaults CaptureSchema to true and passes no operation host.
            return Create(Connection, Web, SPField, true, null);
        }

        /// <summary>
        /// Constructs a field given a connection and a SharePoint SPField
        /// </summary>
        public static Field Create(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, bool CaptureSchema, IEntityOperationHost OperationHost)
        {
            // Leaves out the item-version step and hands on a fresh, unbound
            // ReplicatorListItemEntity.
            return Create(Connection, Web, SPField, new ReplicatorListItemEntity(), CaptureSchema, null);
        }

        /// <summary>
        /// Constructs a field given a connection and a SharePoint SPField
        /// </summary>
        /// <param name="Web"></param>
        public static Field Create(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ListItemVersion, bool CaptureSchema, IEntityOperationHost OperationHost)
        {
            ReplicatorListItemEntity item = new ReplicatorListItemEntity();

            // With a version, its parent list is wrapped in a ReplicatorListEntity tied to Web,
            // and the item entity is bound to that list and version; with null, the item entity
            // stays unbound.
            if (ListItemVersion != null)
            {
                ReplicatorListEntity BaseList = new ReplicatorListEntity();
                BaseList.SetSPList(Web, ListItemVersion.ListItem.ParentList);
                item.SetSPListItemVersion(BaseList, ListItemVersion);
            }

            return Create(Connection, Web, SPField, item, CaptureSchema, null);
        }

        public static Field Create(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, ReplicatorListItemEntity ItemEntity, bool CaptureSchema, IEntityOperationHost OperationHost)
        {
            // Tracing is read only when TraceInfo is on, and the SPField null check here guards
            // only these trace calls.
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("Fields", "Start - Field::Create");

                if (SPField != null)
                {
                    GeneralSettings.TraceExecution("Fields", " Field::Create", "SPField.Title=" + SPField.Title);
                    GeneralSettings.TraceExecution("Fields", " Field::Create", "SPField.InternalName=" + SPField.InternalName);

                    if (SPField.FieldValueType != null)
                    {
                        GeneralSettings.TraceExecution("Fields", " Field::Create", "SPField.FieldValueType=" + SPField.FieldValueType.ToString());
                    }
                }
            }

            // The version is read back from the entity, so every constructor below gets the same
            // one whichever overload built the entity.
            SPListItemVersion ItemVersion = ItemEntity.GetSPListItemVersion();
            Field field = null;

            // Resolve the field type from the field class when SharePoint reports it as invalid.
            SPFieldType fieldType = SPFieldType.Invalid;
            // The class tests run in order and the first match wins; a class that matches none
            // keeps Invalid, which no case below handles, so it goes to the fallback chain.
            if (SPField.Type == SPFieldType.Invalid)
            {
                if (SPField is SPFieldText)
                    fieldType = SPFieldType.Text;

                else if (SPField is SPFieldBoolean)
                    fieldType = SPFieldType.Boolean;

                else if (SPField is SPFieldDateTime)
                    fieldType = SPFieldType.DateTime;

                else if (SPField is SPFieldUser)
                    fieldType = SPFieldType.User;

                else if (SPField is SPFieldNumber)
                    fieldType = SPFieldType.Number;

                else if (SPField is SPFieldModStat)
                    fieldType = SPFieldType.ModStat;

                else if (SPField is SPFieldUrl)
                    fieldType = SPFieldType.URL;
            }
            else
            {
                fieldType = SPField.Type;
            }

            // Several SharePoint types share a subclass: Recurrence, CrossProjectLink and
            // AllDayEvent become BooleanField, and Currency becomes NumberField like Number.
            switch (fieldType)
            {
                case SPFieldType.Boolean:
                case SPFieldType.Recurrence:
                case SPFieldType.CrossProjectLink:
                case SPFieldType.AllDayEvent:
                    field = new BooleanField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.DateTime:
                    field = new DateTimeField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.User:
                    field = new UserField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;

                case SPFieldType.Text:
                    // Only the _SourceUrl text column jumps to the URL case; any other Text field
                    // leaves field null here and goes through the fallback chain, which for a
                    // plain text column ends in a base Field.
                    if (SPField.InternalName == "_SourceUrl")
                    {
                        goto case SPFieldType.URL;
                    }
                    break;
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    field = new NumberField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.Integer:
                    field = new IntegerField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.Guid:
                    field = new GuidField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.ContentTypeId:
                    field = new ContentTypeIdField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.ModStat:
                    field = new ModStatField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case SPFieldType.URL:
                    field = new UrlField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
            }

            // The fallbacks run in a fixed order: publishing and other named types first, then
            // lookup and taxonomy value types, then the base Field. The last step always
            // constructs an object, so field is never null after this block.
            if(field == null)
            {
                if (field == null)
                    field = checkAdditionalTypes(Connection, Web, SPField, ItemVersion, CaptureSchema);

                if(field == null)
                    field = checkValueTypes(Connection, Web, SPField, ItemVersion, CaptureSchema, OperationHost);

                if (field == null)
                    field = new Field(Connection, Web, SPField, ItemVersion, CaptureSchema);
            }

            if (GeneralSettings.TraceInfo)
            {
                // field is non-null here because the fallback above always ends in a constructor.
                GeneralSettings.TraceExecution("Fields", "Field::Create", "field.GetType()=" + field.GetType().ToString());
                GeneralSettings.TraceExecution("Fields", "End - Field::Create");
            }

            return field;
        }

        /// <summary>
        /// Loads the assembly by name and finds the class by its full name. With no connection, the
        /// public parameterless constructor is used. Otherwise, a non-public instance constructor
        /// taking (IConnection, ReplicatorWebEntity, string) is invoked with Connection, Web and
        /// Value, and the result must be castable to Field.
        /// </summary>
        internal static Field createTargetToField(IConnection Connection, ReplicatorWebEntity Web, string Value)
        {
            Field field = null;
            Assembly ass = Assembly.Load("Lorvevex.Replicator");
            Type fieldType = ass.GetType("Lorvevex.PresentationPublisher.Utilities.FieldTypes.ppTargetToField");

            if (Connection == null)
                field = (Field)fieldType.GetConstructor(new Type[] { }).Invoke(null);
            else
                field = (Field)fieldType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(IConnection), typeof(ReplicatorWebEntity), typeof(string) }, null).Invoke(new object[] { Connection, Web, Value });

            return field;
        }



        /// <summary>
        /// Copies a content type's field link into a metadata link entity. Both EntityName and
        /// Title take the link's Name, while FieldTitle and FieldInternalName come from the SPField
        /// passed alongside it.
        /// </summary>
        public static IMetadataLinkEntity CreateFieldLink(IConnection Connection, ReplicatorWebEntity web, SPFieldLink fieldLink, SPField field)
        {
            IMetadataLinkEntity link = new MetadataLinkEntity();

            link.Xml = fieldLink.SchemaXml;

            link.EntityName = fieldLink.Name;
           
            link.Title = fieldLink.Name;
            link.DisplayName = fieldLink.DisplayName;
            link.Required = fieldLink.Required;
            link.Hidden = fieldLink.Hidden;
            link.Customization = fieldLink.Customization;
            link.ReadOnly = fieldLink.ReadOnly;
            link.FieldTitle = field.Title;
            link.FieldInternalName = field.InternalName;

            return link;
        }

        /// <summary>
        /// Picks a subclass from the field's value type, or returns null when FieldValueType is
        /// null or matches none of the checks, which sends Create on to the base Field.
        /// </summary>
        static Field checkValueTypes(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema, IEntityOperationHost OperationHost)
        {
            Field newField = null;

            if (SPField.FieldValueType != null)
            {
                // Single and multiple lookup values both map to LookupField, and this is the only
                // subclass here that also receives the operation host.
                if (SPField.FieldValueType == typeof(SPFieldLookupValue) ||
                    SPField.FieldValueType == typeof(SPFieldLookupValueCollection)
                    )
                {
                    newField = new LookupField(Connection, Web, SPField, ItemVersion, CaptureSchema, OperationHost);
                }
                else if (SPField.FieldValueType.ToString() == "Smartlogic.Semaphore.Fields.TaxonomyFieldValue")
                {
                    // The Semaphore and SharePoint taxonomy types are matched by their full
                    // type-name strings, so this code needs no compile-time reference to their
                    // assemblies.
                    newField = createExternalField(SPField.FieldValueType.ToString(), Connection, Web, SPField, ItemVersion, CaptureSchema);
                }
                else if (SPField.FieldValueType.ToString() == "Microsoft.SharePoint.Taxonomy.TaxonomyFieldValueCollection" ||
                    SPField.FieldValueType.ToString() == "Microsoft.SharePoint.Taxonomy.TaxonomyFieldValue")
                {
                    try
                    {
                        // The taxonomy field class is created by name through WSSVersionHelper. If
                        // its constructor throws, the resulting TargetInvocationException is
                        // traced only, and null is returned, so Create falls back to a base Field.
                        newField = (Field)WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Entities.FieldTypes.TaxonomyField", new object[] { Connection, Web, SPField, ItemVersion, CaptureSchema });
                    }
                    catch(System.Reflection.TargetInvocationException ex)
                    {
                        //The field object could not be initialized.
                        if(GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Fields", "Failed to package field.", ex.ToString());
                    }
                }
            }

            return newField;
        }

        /// <summary>
        /// Builds a one-entry lookup keyed by fieldValueType, pointing at
        /// Brabefen.Replicator.Semaphore.dll in this assembly's folder and at one class name. It
        /// then loads that file and constructs the class with the same five arguments the built-in
        /// field types take.
        /// </summary>
        private static Field createExternalField(string fieldValueType, IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
        {
            Field newField = null;

            string strAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            MEFHelper helper = new MEFHelper();
            Dictionary<string, MEFLookupInfo> dicLookups = new Dictionary<string, MEFLookupInfo>();
            MEFLookupInfo mefLook = new MEFLookupInfo();
            mefLook.AssemblyName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Brabefen.Replicator.Semaphore.dll";
            mefLook.ClassName = "Brabefen.Replicator.Utilities.FieldTypes.SemaphoreTaxonomyFieldValue";
            mefLook.Key = fieldValueType;
            dicLookups.Add(fieldValueType, mefLook); //"Smartlogic.Semaphore.Fields.TaxonomyFieldValue"

            if (dicLookups.ContainsKey(fieldValueType))
            {
                // Only a BadImageFormatException, raised when the file is not a loadable assembly,
                // is absorbed and yields null; a missing file, a missing class or a failing
                // constructor still throws to the caller.
                try
                {
                    Assembly a = Assembly.GetExecutingAssembly();

                    MEFLookupInfo mefLookup = dicLookups[fieldValueType];
                    if (!string.IsNullOrEmpty(mefLookup.AssemblyName))
                        a = Assembly.LoadFile(mefLookup.AssemblyName);
                    
                    Type eType = null;
                    if (!string.IsNullOrEmpty(mefLookup.ClassName))
                    {
                        eType = a.GetType(mefLookup.ClassName);
                        if (eType != null)
                        {
                            newField = (Field)Activator.CreateInstance(eType, Connection, Web, SPField, ItemVersion, CaptureSchema);
                        }
                        else
                        {
                            // The message joins the resource text, this assembly's path and the
                            // class name, separated by "->".
                            throw new Exception(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + Assembly.GetExecutingAssembly().Location + "->" + mefLookup.ClassName);
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                }                
            }

            return newField;
        }
        /// <summary>
        /// Same lookup as the overload above, but it constructs the class through its parameterless
        /// constructor, for CreateEntity to use when rebuilding from XML.
        /// </summary>
        private static Field createExternalField(string fieldValueType)
        {
            Field newField = null;

            string strAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            MEFHelper helper = new MEFHelper();
            Dictionary<string, MEFLookupInfo> dicLookups = new Dictionary<string, MEFLookupInfo>();
            MEFLookupInfo mefLook = new MEFLookupInfo();
            mefLook.AssemblyName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Brabefen.Replicator.Semaphore.dll";
            mefLook.ClassName = "Brabefen.Replicator.Utilities.FieldTypes.SemaphoreTaxonomyFieldValue";
            mefLook.Key = fieldValueType;
            dicLookups.Add(fieldValueType, mefLook); //"Smartlogic.Semaphore.Fields.TaxonomyFieldValue"

            if (dicLookups.ContainsKey(fieldValueType))
            {
                try
                {
                    Assembly a = Assembly.GetExecutingAssembly();

                    MEFLookupInfo mefLookup = dicLookups[fieldValueType];
                    if (!string.IsNullOrEmpty(mefLookup.AssemblyName))
                        a = Assembly.LoadFile(mefLookup.AssemblyName);
                    
                    Type eType = null;
                    if (!string.IsNullOrEmpty(mefLookup.ClassName))
                    {
                        eType = a.GetType(mefLookup.ClassName);
                        if (eType != null)
                        {
                            newField = (Field)Activator.CreateInstance(eType);
                        }
                        else
                        {
                            throw new Exception(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_CLASS") + Assembly.GetExecutingAssembly().Location + "->" + mefLookup.ClassName);
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                }
            }

            return newField;
        }

        /// <summary>
        /// Names are matched case-insensitively against TypeAsString or the value type's short
        /// name. Invalid is -1 and marks "no match". TaxonomyFieldType and TaxonomyFieldTypeMulti
        /// have no case in checkAdditionalTypes, so those fields return null there and are resolved
        /// by checkValueTypes.
        /// </summary>
        private enum AdditionalFieldTypes { Invalid = -1, PublishingScheduleEndDateFieldType = 0, PublishingScheduleStartDateFieldType, Image, HTML, SummaryLinks, TargetTo, SPFieldMultiColumnValue, TaxonomyFieldType, TaxonomyFieldTypeMulti }

        static Field checkAdditionalTypes(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema)
        {
            Field newField = null;

            AdditionalFieldTypes afType = AdditionalFieldTypes.Invalid;
            // An unknown type name makes Enum.Parse throw, and the empty catch leaves afType as
            // Invalid.
            try { afType = (AdditionalFieldTypes)Enum.Parse(typeof(AdditionalFieldTypes), SPField.TypeAsString, true); }
            catch { }

            try
            {
                if (afType == AdditionalFieldTypes.Invalid)
                {
                    // Falls back to the value type's short name, e.g. a value type named
                    // SPFieldMultiColumnValue gives MultiColumnField. A null value type or an
                    // unmatched name is absorbed by the catch and leaves Invalid.
                    Type type = SPField.FieldValueType;

                    string fieldTypeName = string.Empty;
                    fieldTypeName = type.Name;

                    if (!string.IsNullOrEmpty(fieldTypeName))
                    {
                        afType = (AdditionalFieldTypes)Enum.Parse(typeof(AdditionalFieldTypes), fieldTypeName, true);
                    }
                }
            }
            catch { }

            // HTML fields get a base Field, both publishing schedule date types get DateTimeField,
            // and Invalid or any other value returns null.
            switch (afType)
            {
                case AdditionalFieldTypes.HTML:
                    newField = new Field(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.Image:
                    newField = new ImageField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.PublishingScheduleStartDateFieldType:
                    newField = new DateTimeField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.PublishingScheduleEndDateFieldType:
                    newField = new DateTimeField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.SummaryLinks:
                    newField = new SummaryLinkField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.TargetTo:
                    newField = new TargetToField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
                case AdditionalFieldTypes.SPFieldMultiColumnValue:
                    newField = new MultiColumnField(Connection, Web, SPField, ItemVersion, CaptureSchema);
                    break;
            }

            return newField;
        }

        #region IEntityFactory Members
        /// <summary>
        /// Maps a serialized element name to an empty instance. A few names share a class:
        /// rep:ContentTypeEntity and ContentTypeEntity, and also GroupEntity and IGroupEntity.
        /// </summary>
        public IEntity CreateEntity(String EntityName)
        {
            IEntity instance = null;

            switch (EntityName)
            {
                #region attachments
                case "AttachmentEntity":
                    instance = new AttachmentEntity();
                    break;
                #endregion
                #region fields
                case "Metadata":
                    instance = new Field();
                    break;
                case "MetadataEntity":
                    instance = new MetadataEntity();
                    break;
                case "DatetimeMetadata":
                    instance = new DateTimeField();
                    break;
                case "GuidMetadata":
                    instance = new GuidField();
                    break;
                case "IntegerMetadata":
                    instance = new IntegerField();
                    break;
                case "NumberMetadata":
                    instance = new NumberField();
                    break;
                case "UrlMetadata":
                    instance = new UrlField();
                    break;
                case "LookupMetadata":
                    instance = new LookupField();
                    break;
                case "TaxonomyMetadata":
                    // The taxonomy class is created by name, like in checkValueTypes, but through
                    // its parameterless constructor.
                    instance = (IEntity)WSSVersionHelper.CreateInstance("Brabefen.Replicator.WSS40.Entities.FieldTypes.TaxonomyField");
                    break;
                case "ModerationStatusMetadata":
                    instance = new ModStatField();
                    break;
                case "TargetToMetadata":
                    instance = new TargetToField();
                    break;
                case "UserMetadata":
                    instance = new UserField();
                    break;
               
                #endregion
                #region gathering
                case "UserEntity":
                    instance = new ReplicatorUserEntity();
                    break;
                case "GroupEntity":
                    instance = new ReplicatorGroupEntity();
                    break;
                case "IGroupEntity":
                    instance = new ReplicatorGroupEntity();
                    break;
                case "PermissionEntity":
                    instance = new ReplicatorPermissionEntity();
                    break;
                case "PropertyBagEntity":
                    instance = new ReplicatorPropertyBagEntity();
                    break;
                case "SemaphoreTaxonomyMetadata":
                    // Can yield null when the Semaphore assembly file is not loadable, which then
                    // ends in the ArgumentException below.
                    instance = createExternalField("Smartlogic.Semaphore.Fields.TaxonomyFieldValue");
                    break;
                    #endregion
                #region lists
                case "ListEntity":
                    instance = new ReplicatorListEntity();
                    break;
                case "ListItemEntity":
                    instance = new ReplicatorListItemEntity();
                    break;
                case "FolderEntity":
                    instance = new ReplicatorFolderEntity();
                    break;
                case "MetadataLink":
                    instance = new MetadataLinkEntity();
                    break;
                #endregion
                #region security
                case "rep:ContentTypeEntity":
                case "ContentTypeEntity":
                    instance = new ReplicatorContentTypeEntity();
                    break;
                #endregion
                #region WSS
                case "WebEntity":
                    instance = new ReplicatorWebEntity();
                    break;
                case "SiteEntity":
                    instance = new ReplicatorSiteEntity();
                    break;
                case "InfoPathTemplate":
                    instance = new Replicator.Entities.InfoPath.InfoPathTemplate();
                    break;
                case "FileEntity":
                    instance = new FileEntity();
                    break;                   
                #region lookandfeel
                case "WebPartConnectionsEntity":
                    instance = new Replicator.Entities.LookAndFeel.WebPartConnectionsEntity();
                    break;
                case "WebPartConnectionEntity":
                    instance = new Replicator.Entities.LookAndFeel.WebPartConnectionEntity();
                    break;
                case "WebPartEntity":
                    instance = new Replicator.Entities.LookAndFeel.WebPartEntity();
                    break;
                case "WebPartPageEntity":
                    instance = new Replicator.Entities.LookAndFeel.WebPartPageEntity();
                    break;
                #endregion
                #endregion
            }

            // An unknown name, or a type created at run time that came back null, raises an
            // ArgumentException whose resource message includes the name.
            if (instance == null)
                throw new ArgumentException(ResourceText.GetString("UNABLE_TO_MATCH_ENTITY", new object[] { EntityName }));

            return instance;
        }
        #endregion
    }
}
