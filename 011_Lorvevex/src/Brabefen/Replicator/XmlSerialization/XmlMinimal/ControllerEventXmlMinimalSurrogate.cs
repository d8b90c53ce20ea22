/*
 * Converts a replication event to and from an Event XML element. The event's identity, timing,
 * status and source metadata are stored as attributes, followed by a ReplicationInfo child with a
 * nested SourceMapContainer and an optional Entities child. saveToXml writes the element and
 * passes each list item entity to the list item, page library or form library surrogate, chosen by
 * the entity's runtime type. It then tags the result with a Name of OldListItem or NewListItem.
 * loadXML reverses this: it picks the surrogate from each entity element's local name and uses the
 * Name tag to decide whether the loaded entity becomes the old or the new entity. The old entity
 * travels without contents and the new one with them.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Brabefen.Replicator;
using Brabefen.Entities;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.EventHandlers;
namespace Brabefen.Replicator.XmlSerialization.XmlMinimal
{
	#region ControllerEventXmlMinimalSurrogate

	internal class ControllerEventXmlMinimalSurrogate : IEntityXmlSerilizationSurrogate
	{
		#region loadXML
		/// <summary>
		/// Builds a ControllerEvent from an element written by saveToXml. ID, Time, Type, SubType,
		/// SequenceNumber, ForceAdd, Status and StatusDate must all be present and parseable, or
		/// the matching Parse call throws.
		/// </summary>
		public object loadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
		    var controllerEvent = new ControllerEvent();

		    controllerEvent.EventID = new Guid(Element.GetAttribute("ID"));
		    // The origin ID defaults to the event's own ID and is replaced below only when
		    // OriginalEventID is present and parses as a Guid.
		    controllerEvent.OriginEventID = controllerEvent.EventID;

		    controllerEvent.EventTime = DateTime.Parse(Element.GetAttribute("Time"));
		    // Likewise the origin capture time starts as the event time. A missing or malformed
		    // OriginalEventTime leaves this default, because the parse failure is swallowed.
		    controllerEvent.OriginEventCaptureTime = controllerEvent.EventTime;
		    
            controllerEvent.EventType = int.Parse(Element.GetAttribute("Type"));
            controllerEvent.SubEventType = int.Parse(Element.GetAttribute("SubType"));
		    
            controllerEvent.SequenceNumber = long.Parse(Element.GetAttribute("SequenceNumber"));
		    // saveToXml omits CascadeEvent for adaptive packages, so an absent or empty attribute
		    // is read as true. For example, an element with no CascadeEvent loads with
		    // CascadeEvent set to true.
		    if (!String.IsNullOrEmpty(Element.GetAttribute("CascadeEvent")))
		    {
		        controllerEvent.CascadeEvent = bool.Parse(Element.GetAttribute("CascadeEvent"));
		    }
		    else
		    {
		        controllerEvent.CascadeEvent = true; // set base package. backwards compatibility
		    }

		    
            controllerEvent.ErrorDetails = Element.GetAttribute("ErrorDetails");
            controllerEvent.EventDescription = Element.GetAttribute("Description");
            
            // bool.Parse accepts the true/false text that XmlConvert.ToString writes. An absent
            // attribute gives an empty string, which throws.
            controllerEvent.ForceAdd = bool.Parse(Element.GetAttribute("ForceAdd"));

            if (!String.IsNullOrEmpty(Element.GetAttribute("OriginalEventTime")))
            {
                try
                {
                    controllerEvent.OriginEventCaptureTime = XmlConvert.ToDateTime(Element.GetAttribute("OriginalEventTime"));
                }
                catch { }
            }
            if (!String.IsNullOrEmpty(Element.GetAttribute("OriginalEventID")))
            {
                try
                {
                    controllerEvent.OriginEventID = new Guid(Element.GetAttribute("OriginalEventID"));
                }
                catch { }
            }

            // Status is saved as its integer value. Enum.Parse accepts numeric text, so "2" yields
            // the member whose value is 2.
            controllerEvent.Status = (EventStatus)Enum.Parse(typeof(EventStatus), Element.GetAttribute("Status"));
            controllerEvent.StatusDate = DateTime.Parse(Element.GetAttribute("StatusDate"));
            controllerEvent.StatusMessage = Element.GetAttribute("StatusMessage");
            controllerEvent.OriginWebApplicationName = Element.GetAttribute("OriginalRepository");

            // Only RepositoryVersion is read from ReplicationInfo. Its text must be a form
            // System.Version accepts, such as the Version.ToString output that saveToXml writes.
            XmlElement replicationInfo = XmlSerializationHelpers.GetElement(Element, "ReplicationInfo");
            controllerEvent.SourceSharePointVersion = new Version(replicationInfo.GetAttribute("RepositoryVersion"));

            XmlElement sourceInfo = XmlSerializationHelpers.GetElement(replicationInfo, "SourceMapContainer");
            ReplicationPackageEvent.SourceMapContainerInfo requestEventSourceInfo = new ReplicationPackageEvent.SourceMapContainerInfo();
            requestEventSourceInfo.Name = sourceInfo.GetAttribute("Name");
            requestEventSourceInfo.Url = sourceInfo.GetAttribute("Url");
            // saveToXml writes no ContainerId, so after a round trip it is the empty string that
            // GetAttribute returns for a missing attribute.
            requestEventSourceInfo.ContainerId = sourceInfo.GetAttribute("ContainerId");

            controllerEvent.SourceInfo = requestEventSourceInfo;

            // SourceData is assigned only when the attribute exists, so an absent attribute keeps
            // whatever value the new ControllerEvent starts with.
            if(Element.Attributes["SourceData"] != null)
            {
                controllerEvent.SourceData = Element.Attributes["SourceData"].Value;      
            }

            // get entities
            XmlElement entitiesElement = XmlSerializationHelpers.GetElement(Element, "Entities");
            // saveToXml writes Entities only when at least one entity is set. Its absence leaves
            // both OldEntity and NewEntity unassigned.
            if (entitiesElement != null)
            {
                foreach (XmlElement entityElement in entitiesElement.ChildNodes)
                {
                    IEntity entity = null;
                    ReplicatorListItemEntityXmlMinimalSurrogate listItemXmlSerializer = null;
                    string entityType = entityElement.LocalName;
                    
                    // The element's local name picks the surrogate and is matched
                    // case-insensitively. The page and form library surrogates force their element
                    // names to match the second and third cases. Any other child name stops the
                    // whole load with an exception before anything is read from it.
                    if (entityType.ToUpperInvariant() == "LISTITEMENTITY")
                    {
                        listItemXmlSerializer = new ReplicatorListItemEntityXmlMinimalSurrogate();
                    }
                    else if (entityType.ToUpperInvariant() == "PAGELIBRARYITEMENTITY")
                    {
                        listItemXmlSerializer = new PageLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else if (entityType.ToUpperInvariant() == "FORMLIBRARYITEMENTITY")
                    {
                        listItemXmlSerializer = new FormLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else
                    {
                        throw new ReplicatorException(ResourceText.GetString("UNSUPPORTED_ENTITY_TYPE_XML_MIN"));
                    }

                    // An item tagged OldListItem is loaded without contents. This mirrors
                    // saveToXml, which saves the old entity with SaveContents false.
                    bool loadContents = true;
                    string attName = "Name";
                    if (entityElement.GetAttribute(attName) == "OldListItem")
                    {
                        loadContents = false;
                    }

                    if (listItemXmlSerializer != null)
                    {
                        try
                        {
                            // Any failure from the item surrogate, including the cast to
                            // ReplicatorListItemEntity, is passed with the entity type to
                            // ReplicatorException.ThrowException.
                            entity = (ReplicatorListItemEntity)listItemXmlSerializer.loadXML(entityElement, loadContents, new Brabefen.EntityOperations.SOM.FieldTypes.FieldFactory());
                        }
                        catch (Exception ex)
                        {
                            ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_LOAD_ENTITY", entityType), ex);
                        }
                    }

                    // Elements whose Name is neither tag are loaded but not kept. If two elements
                    // carry the same tag, the later one wins.
                    if (entityElement.GetAttribute(attName) == "OldListItem")
                    {
                        controllerEvent.OldEntity = entity;
                    }
                    else if (entityElement.GetAttribute(attName) == "NewListItem")
                    {
                        controllerEvent.NewEntity = entity;
                    }
                }
            }

			return controllerEvent;
		}
        
		#endregion
        
		#region saveToXml
        /// <summary>
        /// Writes the event as an Event element in XmlNamespace. ElementName does not name the
        /// event itself; it is only handed on to the entity surrogates. ReplicationPackage,
        /// Replicator, SourceSharePointVersion, SourceInfo and ErrorDetails are dereferenced and
        /// must be non-null.
        /// </summary>
        public XmlElement saveToXml(IEntity entity, XmlDocument XmlDoc, string XmlNamespace, string ElementName, bool SaveContents)
		{
            ControllerEvent controllerEvent = (ControllerEvent)entity;
            XmlAttribute att = null;
            XmlElement eventElement = XmlDoc.CreateElement("Event", XmlNamespace);

            // XML SCHEMA MODEL ELEMENT 
            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("ID"));
            att.Value = controllerEvent.EventID.ToString();

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("Time"));
            // Unspecified mode writes the time without converting it or adding a zone offset.
            // StatusDate and OriginalEventTime below use the same mode.
            att.Value = XmlConvert.ToString(controllerEvent.EventTime, XmlDateTimeSerializationMode.Unspecified);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("Type"));
            att.Value = controllerEvent.EventType.ToString();

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("SubType"));
            att.Value = XmlConvert.ToString(controllerEvent.SubEventType);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("SequenceNumber"));
            att.Value = controllerEvent.SequenceNumber.ToString();

            // CascadeEvent is left out for adaptive packages, and loadXML then reads it as true.
            if (!controllerEvent.ReplicationPackage.Adaptive)
            {
                att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("CascadeEvent"));
                att.Value = XmlConvert.ToString(controllerEvent.CascadeEvent);
            }

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("ErrorDetails"));
            // ErrorDetails is capped at 1000 characters. A 2500-character message keeps its first
            // 1000, while a 40-character one is written whole.
            att.Value = controllerEvent.ErrorDetails.Substring(0, Math.Min(controllerEvent.ErrorDetails.Length, 1000));

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("Description"));
            att.Value = controllerEvent.EventDescription;
            
            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("ForceAdd"));
            att.Value = XmlConvert.ToString(controllerEvent.ForceAdd);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalEventID"));
            att.Value = controllerEvent.OriginEventID.ToString();

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalRepository"));
            att.Value = controllerEvent.OriginWebApplicationName;

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalEventTime"));
            att.Value = XmlConvert.ToString(controllerEvent.OriginEventCaptureTime, XmlDateTimeSerializationMode.Unspecified);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("Status"));
            // Status is written as its numeric value rather than its name, and loadXML's
            // Enum.Parse reads either form.
            att.Value = ((int)controllerEvent.Status).ToString();
            
            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("StatusDate"));
            att.Value = XmlConvert.ToString(controllerEvent.StatusDate, XmlDateTimeSerializationMode.Unspecified);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("StatusMessage"));
            att.Value = controllerEvent.StatusMessage;

            // create ReplicationInfo element
            XmlElement replicationInfo = XmlDoc.CreateElement("ReplicationInfo", XmlNamespace);
            eventElement.AppendChild(replicationInfo);

            att = replicationInfo.Attributes.Append(XmlDoc.CreateAttribute("ReplicatorVersion"));
            att.Value = controllerEvent.Replicator.Version.ToString();

            att = replicationInfo.Attributes.Append(XmlDoc.CreateAttribute("RepositoryPlatform"));
            att.Value = "SharePoint";

            att = replicationInfo.Attributes.Append(XmlDoc.CreateAttribute("RepositoryVersion"));
            att.Value = controllerEvent.SourceSharePointVersion.ToString();

            // create SourceMapContainer element
            XmlElement sourceMap = XmlDoc.CreateElement("SourceMapContainer", XmlNamespace);
            replicationInfo.AppendChild(sourceMap);

            att = sourceMap.Attributes.Append(XmlDoc.CreateAttribute("Name"));
            att.Value = controllerEvent.SourceInfo.Name;

            att = sourceMap.Attributes.Append(XmlDoc.CreateAttribute("Url"));
            att.Value = controllerEvent.SourceInfo.Url;

            // ParentRelativeUrl, SiteID and WebID are written with fixed empty values, as is
            // PrimaryEntityId below. loadXML reads none of them.
            att = sourceMap.Attributes.Append(XmlDoc.CreateAttribute("ParentRelativeUrl"));
            att.Value = String.Empty;

            att = sourceMap.Attributes.Append(XmlDoc.CreateAttribute("SiteID"));
            att.Value = XmlConvert.ToString(Guid.Empty);

            att = sourceMap.Attributes.Append(XmlDoc.CreateAttribute("WebID"));
            att.Value = XmlConvert.ToString(Guid.Empty);
            // end - create sourceMap element

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("PrimaryEntityId"));
            att.Value = XmlConvert.ToString(Guid.Empty);

            att = eventElement.Attributes.Append(XmlDoc.CreateAttribute("SourceData"));
            att.Value = controllerEvent.SourceData;

            // The Entities element is created only when at least one entity exists. loadXML treats
            // a missing Entities element as having no entities.
            if (controllerEvent.OldEntity != null || controllerEvent.NewEntity != null)
            {
                // create entities element
                XmlElement entitiesElement = XmlDoc.CreateElement("Entities", XmlNamespace);
                eventElement.AppendChild(entitiesElement);

                string attName = "Name";
                
                // create entity nodes
                if (controllerEvent.OldEntity != null && controllerEvent.OldEntity is ReplicatorListItemEntity)
                {
                    ReplicatorListItemEntityXmlMinimalSurrogate xmlSerializer = null;
                    // Page and form library items are checked before falling back to the plain
                    // list item surrogate, so each gets the element name its loader case expects.
                    if (controllerEvent.OldEntity is PageLibraryItemEntity)
                    {
                        xmlSerializer = new PageLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else if (controllerEvent.OldEntity is FormLibraryItemEntity)
                    {
                        xmlSerializer = new FormLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else
                    {
                        xmlSerializer = new ReplicatorListItemEntityXmlMinimalSurrogate();
                    }

                    // The old entity is saved with contents off, matching loadXML, which loads an
                    // OldListItem without contents.
                    XmlElement xmlChild = xmlSerializer.saveToXml(controllerEvent.OldEntity, XmlDoc, XmlNamespace, ElementName, false);
                    if (xmlChild != null)
                    {
                        // The Name tag is added after the item surrogate returns. loadXML relies
                        // on it alone to assign OldEntity.
                        XmlAttribute xa = xmlChild.Attributes.Append(XmlDoc.CreateAttribute(attName));
                        xa.Value = "OldListItem";

                        entitiesElement.AppendChild(xmlChild);
                    }
                }

                if (controllerEvent.NewEntity != null)
                {
                    ReplicatorListItemEntityXmlMinimalSurrogate xmlSerializer = null;
                    if (controllerEvent.NewEntity is PageLibraryItemEntity)
                    {
                        xmlSerializer = new PageLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else if (controllerEvent.NewEntity is FormLibraryItemEntity)
                    {
                        xmlSerializer = new FormLibraryItemEntityXmlMinimalSurrogate();
                    }
                    else
                    {
                        xmlSerializer = new ReplicatorListItemEntityXmlMinimalSurrogate();
                    }
                    
                    // The new entity is saved with its contents and tagged NewListItem, which
                    // loadXML maps back to NewEntity.
                    XmlElement xmlChild = xmlSerializer.saveToXml(controllerEvent.NewEntity, XmlDoc, XmlNamespace, ElementName, true);
                    if (xmlChild != null)
                    {
                        XmlAttribute xa = xmlChild.Attributes.Append(XmlDoc.CreateAttribute(attName));
                        xa.Value = "NewListItem";

                        entitiesElement.AppendChild(xmlChild);
                    }
                }
            }

			return eventElement;
		}
		#endregion
	}
    #endregion ControllerEventXmlMinimalSurrogate
}
