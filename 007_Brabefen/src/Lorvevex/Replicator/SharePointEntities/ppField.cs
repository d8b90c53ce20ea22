/*
 * Defines a serializable field entity that extends the base replicator field with three ways to
 * build it, plus XML-serializable types that hold pairs of old and new workflow association names.
 */
using System;
using System.Xml.Serialization;

using Microsoft.SharePoint;

using Brabefen.Replicator.Entities;

namespace Lorvevex.Replicator.SharePointEntities
	{
	[Serializable]
	public class ppField : Brabefen.Replicator.Entities.ppField
        {
        public ppField()
        {            
        }
          

        public ppField(ReplicatorListEntity List, SPField spField)
            :base(List, spField)
        {
        }

        /// <summary>
        /// Copies only the internal name, title and the three source naming values from the given
        /// field; no other base property is copied here.
        /// </summary>
        public ppField(Brabefen.Replicator.Entities.ppField PPField )
            {
            
            this.InternalName = PPField.InternalName;
            this.Title = PPField.Title;
            this.SourceInternalName = PPField.SourceInternalName;
            this.SourceTitle = PPField.SourceTitle;
            this.SourceStaticName = PPField.SourceStaticName;

            }

        }

    public class WFAssociationNameRemap
        {
        /// <summary>
        /// Each array entry serializes as its own WFAssociation element, with OldName and NewName
        /// written as attributes of it.
        /// </summary>
        [XmlElement(ElementName = "WFAssociation")]
        public WFAssociation[] WorkFlowAssociations;          
        }

    public class WFAssociation
        {
        [XmlAttribute(DataType = "string")]
        public string OldName = string.Empty;

        [XmlAttribute(DataType = "string")]
        public string NewName = string.Empty;          
        }
}
