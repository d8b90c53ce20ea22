/*
 * Maps document set events, including video sets, to and from Hashtable fields on top of the
 * folder mapping in FolderEntityMapper. Serialize stores the whole new entity object under one
 * field, and for sub-event type 2 it refreshes that object as a video set and flags it.
 * Deserialize reads the stored object back first to tell a document set from a video set. For a
 * video set it forces sub-event type 2 and may swap in an entity type taken from the controller
 * cache before the base call builds the entities. The stored object then fills in names, folder
 * paths and, for video sets, renditions.
 */
using System;
using System.Runtime;
using System.Web;
using System.Collections;
using System.Web.Services;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.EventHandlers;

namespace Brabefen.Replicator.EntityMappers
{
    internal class DocumentSetEntityMapper : FolderEntityMapper
    {
        private const string DOC_SET = "DocSetEvent+_docSet";
        private const string ISVIDEOSET = "DocSetEvent+_isVideoSet";
        /// <summary>
        /// Sub-event type value that both Serialize and Deserialize treat as a video set.
        /// </summary>
        private const int VIDEOSET_SUB_EVENT_TYPE = 2;

        public override void Serialize(ControllerEvent Event, Hashtable Fields)
        {
            base.Serialize(Event, Fields);
            ReplicatorListItemEntity oldDocSetEntity = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newDocSetEntity = (ReplicatorListItemEntity)Event.NewEntity;

            if (newDocSetEntity != null)
                Fields[DOC_SET] = newDocSetEntity;

            if (Event.SubEventType == VIDEOSET_SUB_EVENT_TYPE)
                serializeVideoSetProperties(Event, Fields);
        }

        public override void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType)
        {
            // A stored object that is not a DocSetEntity, and whose type offers no static
            // Parse(string), reads as null, which sends control into the video set branch.
            ReplicatorListItemEntity docSet = getField<DocSetEntity>(Fields, DOC_SET);
            if (docSet == null)
            {
                docSet = getField<VideoSetEntity>(Fields, DOC_SET);
                // The sub-event type is set before the type lookup because the cache key is built
                // from it.
                Event.SubEventType = VIDEOSET_SUB_EVENT_TYPE;
                Type deserializedType = getVideoSetEntityType(Event);
                // If the lookup fails, the entity type the caller passed in is kept.
                if (deserializedType != null)
                    DeserializedEntityType = deserializedType;

            }
            base.Deserialize(Event, Fields, DeserializedEntityType);
            ReplicatorListItemEntity oldDocSet = (ReplicatorListItemEntity)Event.OldEntity;
            ReplicatorListItemEntity newDocSet = (ReplicatorListItemEntity)Event.NewEntity;
            if (docSet != null)
            {
                if (oldDocSet != null)
                {
                    // Old entity values read from the base fields are kept; the stored object only
                    // fills the ones that are empty.
                    if (String.IsNullOrEmpty(oldDocSet.EntityName))
                        oldDocSet.EntityName = docSet.EntityName;

                    if (String.IsNullOrEmpty(oldDocSet.FolderPath))
                        oldDocSet.FolderPath = docSet.FolderPath;
                }
                if (newDocSet != null)
                {
                    // The new entity's name and path always come from the stored object, replacing
                    // whatever the base call read.
                    newDocSet.EntityName = docSet.EntityName;
                    newDocSet.FolderPath = docSet.FolderPath;
                }
                if (Event.SubEventType == VIDEOSET_SUB_EVENT_TYPE)
                    deserializeVideoSetProperties(Event, Fields);
            }
          

        }
        private Type getVideoSetEntityType(ControllerEvent Event)
        {
            Type entityType = null;
            // Example: an event type that formats as 7 gives the key "7-2-SOM-15".
            string deserializedTypeKey = string.Format("{0}-{1}-SOM-{2}", Event.EventType, Event.SubEventType, 15);
            EventControllerInfo eventControllerInfo = EventControllerFactory.EventControllerCache[deserializedTypeKey];
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Without an entity assembly name, the type is looked up in the executing
                // assembly. Otherwise the named file is loaded from the application base
                // directory, with ".dll" appended when the name lacks it in any letter case.
                if (!String.IsNullOrEmpty(eventControllerInfo.EntityAssemblyName))
                {
                    string assemblyFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, eventControllerInfo.EntityAssemblyName);
                    if (!assemblyFile.ToLower().EndsWith(".dll"))
                        assemblyFile += ".dll";
                    assembly = System.Reflection.Assembly.LoadFile(assemblyFile);
                }
                // Returns null when the type is not in the assembly or when the file is not a
                // loadable image.
                entityType = assembly.GetType(eventControllerInfo.EntityTypeName);
            }
            catch (BadImageFormatException)
            {
            }
            return entityType;
        }
        private void deserializeVideoSetProperties(ControllerEvent Event, Hashtable Fields)
        {
            VideoSetEntity oldDocSet = (VideoSetEntity)Event.OldEntity;
            VideoSetEntity newDocSet = (VideoSetEntity)Event.NewEntity;
            VideoSetEntity videoSet = getField<VideoSetEntity>(Fields, DOC_SET);
            if (videoSet != null)
            {
                if (newDocSet != null)
                    newDocSet.Renditions = videoSet.Renditions;
            }
        }

        private void serializeVideoSetProperties(ControllerEvent Event, Hashtable Fields)
        {
            VideoSetEntity oldDocSet = (VideoSetEntity)Event.OldEntity;
            VideoSetEntity newDocSet = (VideoSetEntity)Event.NewEntity;
            if (newDocSet != null)
            {
                // Reads back the object that Serialize just stored under the document set key,
                // which is the new entity itself.
                VideoSetEntity videoSet = getField<VideoSetEntity>(Fields, DOC_SET);
                videoSet.EntityName = newDocSet.EntityName;
                videoSet.Renditions = newDocSet.Renditions;
                // Hashtable.Add throws if the flag key is already present, so this may run only
                // once for each field table.
                Fields.Add(ISVIDEOSET, true);
                if (Fields.ContainsKey(DOC_SET))
                    Fields.Remove(DOC_SET);
                Fields[DOC_SET] = videoSet;
            }
        }
    }
}
