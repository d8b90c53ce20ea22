/*
 * Serializes a ReplicationMap as a typed DataSet plus loose entries, and on read builds an
 * instance of the concrete map subclass chosen by the stored type. GetObjectData calls
 * loadSettings before copying anything. It then writes a newly built row followed by a copy of the
 * map's own row, and adds events, URLs, ids, version, rules and event settings. SetObjectData
 * restores these in stages, each in its own try block, so a stream that lacks some entries still
 * yields a map. Only the rules stage can make the whole read fail.
 */
#region

using System;
using System.Data;
using System.Runtime.Serialization;

using Brabefen.Replicator.Interfaces.ReplicationMaps;

using Lorvevex.Replicator;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.ReplicationMaps;

#endregion

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class ReplicationMapSurrogate : ISerializationSurrogate
    {
        public virtual void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var tMap = (ReplicationMap)obj;

            // loadSettings runs before any property is read, so whatever it loads is in place when
            // the row and entries are built.
            tMap.loadSettings();

            var tempDS = new LegacyReplicationObjectsDS();
            // Written in the binary form: Mono reads a DataSet written with its XML schema back into two tables of one name.
            tempDS.RemotingFormat = System.Data.SerializationFormat.Binary;
            var repMap = tempDS.ReplicationObjects.NewReplicationObjectsRow();

            repMap.ReplicationObjectID = tMap.ID;
            repMap.VirtualServerID = tMap.VirtualServerID;
            repMap.SiteID = tMap.SiteID;
            repMap.WebID = tMap.WebID;
            repMap.LocalFamilyId = tMap.LocalFamilyId;
            repMap.ReplicationMapFamilyId = tMap.FamilyId;
            repMap.MapTemplateId = tMap.MapTemplateId;
            // WebTemplate is always written as Int32.MinValue, and the reader does not restore it.
            repMap.WebTemplate = Int32.MinValue;
            repMap.InitialReplicationPerformed = tMap.InitialReplicationPerformed;
            repMap.Enabled = tMap.Enabled;
            repMap.InheritanceReplicationMapID = tMap.InheritanceReplicationMapID;
            repMap.InheritParentSettings = tMap.InheritParentSettings;
            repMap.FullReplication = tMap.FullReplication;
            repMap.Type = (short)tMap.Type;
            repMap.ListRemapID = tMap.ListRemapID;
            repMap.ColumnMatching = tMap.ColumnMatching;
            repMap.OriginalMapServerId = tMap.OriginalWebApplicationId;
            repMap.OriginalMapServerName = tMap.OriginalMapServerName;
            repMap.OriginalMapLocation = tMap.OriginalMapLocation;
            repMap.Author = tMap.Author;
            repMap.Editor = tMap.Editor;
            repMap.Created = tMap.Created;
            repMap.Modified = tMap.Modified;



            // The built row becomes row 0, and ImportRow then appends a copy of the map's own row
            // as row 1. The reader uses only row 0.
            tempDS.ReplicationObjects.Rows.Add(repMap);

            tempDS.ReplicationObjects.ImportRow(tMap.row);

            info.AddValue("tempDS", tempDS);

            info.AddValue("SelectedEvents", tMap.SelectedEvents);
            // The key "SelectedSyntemEvents" must be spelled the same way in SetObjectData.
            info.AddValue("SelectedSyntemEvents", tMap.SelectedSystemEvents);
            info.AddValue("ParentRelativeURL", tMap.ParentRelativeUrl);
            info.AddValue("URL", tMap.Url);


            // "_settingsLoaded" and "_level" are fixed values that SetObjectData here never reads.
            info.AddValue("_settingsLoaded", true);
            info.AddValue("_familyId", tMap.FamilyId);
            info.AddValue("_id", tMap.ID);
            // The type is written as a short, matching the GetInt16 call on read.
            info.AddValue("_type", (short)tMap.Type);
            info.AddValue("_mapVersion", tMap.MapVersion);
            info.AddValue("_outboundRules", tMap.OutboundRules);
            info.AddValue("_inboundRules", tMap.InboundRules);
            info.AddValue("_eventSettings", tMap.EventSettings);
            info.AddValue("_level", 99);
        }

        public virtual object SetObjectData(object obj,
                                            SerializationInfo info, StreamingContext context,
                                            ISurrogateSelector selector)
        {
            var tMap = (ReplicationMap)obj;
            // Any failure in this block is swallowed. If it fails before the new instance is
            // created, tMap stays the passed-in obj. If it fails after that point, tMap is a
            // partly filled new instance.
            try
            {
                LegacyReplicationObjectsDS tempDS = null;
                tempDS = (LegacyReplicationObjectsDS) info.GetValue("tempDS", typeof (LegacyReplicationObjectsDS));
                LegacyReplicationObjectsDS.ReplicationObjectsRow repMap = tempDS.ReplicationObjects[0];

                Type typeToMakeFor = typeof (ReplicationMap);

                // Types without a case keep the base ReplicationMap type.
                switch ((ReplicationMap.ReplicationMapType) repMap.Type)
                {
                    case ReplicationMap.ReplicationMapType.WebApplication:
                        typeToMakeFor = typeof (VirtualServerReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.SiteCollection:
                        typeToMakeFor = typeof (SiteReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.WebSite:
                        typeToMakeFor = typeof (WebReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.List:
                        typeToMakeFor = typeof (ListReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.Folder:
                        typeToMakeFor = typeof (FolderReplicationMap);
                        break;
                    case ReplicationMap.ReplicationMapType.System:
                        typeToMakeFor = typeof (SystemMap);
                        break;
                }

                // GetSafeUninitializedObject creates the instance without running any constructor,
                // so every field not set below keeps its default value. This new object replaces
                // obj as the result.
                tMap =
                    (ReplicationMap)
                    FormatterServices.GetSafeUninitializedObject(typeToMakeFor);

                tMap.mapWasDeserialized = true;

                tMap.ID = repMap.ReplicationObjectID;
                tMap.SiteID = repMap.SiteID;
                tMap.WebID = repMap.WebID;
                // The local family id is set through setLocalFamilyId rather than a property.
                tMap.setLocalFamilyId(repMap.LocalFamilyId);
                tMap.FamilyId = repMap.ReplicationMapFamilyId;
                tMap.MapTemplateId = repMap.MapTemplateId;
                tMap.InitialReplicationPerformed = repMap.InitialReplicationPerformed;
                tMap.Enabled = repMap.Enabled;
                tMap.InheritanceReplicationMapID = repMap.InheritanceReplicationMapID;

                // A NullReferenceException while copying InheritParentSettings is ignored, leaving
                // the field at its default.
                try
                {
                    tMap.InheritParentSettings = repMap.InheritParentSettings;
                }
                catch (NullReferenceException)
                {
                }

                tMap.FullReplication = repMap.FullReplication;
                tMap.Type = (ReplicationMap.ReplicationMapType) repMap.Type;
                tMap.ListRemapID = repMap.ListRemapID;
                tMap.ColumnMatching = repMap.ColumnMatching;
                // VirtualServerID is written to the row but is not restored here.
                tMap.OriginalWebApplicationId = repMap.OriginalMapServerId;
                tMap.OriginalMapServerName = repMap.OriginalMapServerName;
                tMap.OriginalMapLocation = repMap.OriginalMapLocation;
                tMap.Author = repMap.Author;
                tMap.Editor = repMap.Editor;
                tMap.Created = repMap.Created;
                tMap.Modified = repMap.Modified;

                tMap.SelectedEvents =
                    (ReplicationMapEventCollection) info.GetValue("SelectedEvents", typeof (ReplicationMapEventCollection));
                tMap.SelectedSystemEvents =
                    (ReplicationMapEventCollection)
                    info.GetValue("SelectedSyntemEvents", typeof (ReplicationMapEventCollection));

                tMap.ParentRelativeUrl = info.GetString("ParentRelativeURL");
                tMap.Url = info.GetString("URL");

                // The map is marked as having loaded settings only after every row value and event
                // collection has been applied.
                tMap.markSettingsLoaded();
            }
            catch
            {
                //old surrogate, doesn't matter
            }

            // These entries overwrite the id, family id and type taken from the row. If they are
            // missing, the row values stay.
            try
            {
                tMap.FamilyId = (Guid) info.GetValue("_familyId", typeof (Guid));
                tMap.ID = (Guid) info.GetValue("_id", typeof (Guid));
                tMap.Type = (ReplicationMap.ReplicationMapType) info.GetInt16("_type");
            }
            catch
            {
            }

            try
            {
                tMap.MapVersion = info.GetInt32("_mapVersion");
            }
            catch
            {
            }

            // If either rule entry fails, the "Rules" entry becomes the outbound rules and the
            // inbound rules are set to null. If "Rules" is also missing, the exception is rethrown
            // and the deserialization fails.
            try
            {
                tMap.OutboundRules = (RuleCollection) info.GetValue("_outboundRules", typeof (RuleCollection));
                tMap.InboundRules = (RuleCollection) info.GetValue("_inboundRules", typeof(RuleCollection));
            }
            catch
            {
                try
                {
                    tMap.OutboundRules = (RuleCollection) info.GetValue("Rules", typeof (RuleCollection));
                }
                catch
                {
                    throw;
                }
                tMap.InboundRules = null;
            }

            try
            {
                // Event settings are optional; when they cannot be read, the field keeps its
                // default.
                tMap.EventSettings =
                    (Lorvevex.Replicator.Utilities.Settings.EventSettings)
                    info.GetValue("_eventSettings", typeof (Lorvevex.Replicator.Utilities.Settings.EventSettings));
            }
            catch
            {
            }

            // The returned map is the subclass instance when the DataSet stage got past creating
            // it; otherwise it is the original obj.
            return tMap;
        }
    }
}
