/*
 * Carries a site collection feature list, a web feature list and three flags, and converts them to
 * and from XML. Each feature is a Guid paired with a string, stored as one Feature element whose
 * text is the Guid, a comma, then the string. Pause and ActivatedFeatures are excluded from binary
 * serialization and are never written to XML, so they exist only in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Brabefen.Entities;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class FeaturesEntity : EntityBase
	{
		#region Instance Variables

		public const string ENTITY_ELEMENT_NAME = "FeaturesEntity";

		[NonSerialized]
		private Boolean _pause;

		[NonSerialized]
		private Hashtable _activatedFeatures;

		#endregion

		#region Public Properties

		public bool Pause
		{
			get { return _pause; }
			set { _pause = value; }
		}

		public Hashtable ActivatedFeatures
		{
			get { return _activatedFeatures; }
			set { _activatedFeatures = value; }
		}

		public IList SCFeatureList { get; set; }

		public IList WebFeatureList { get; set; }

		public Boolean IncludeHidden { get; set; }

        public Boolean IncludeSiteCollectionFeatures { get; set; }

        public bool LockEvents { get; set; }

		#endregion

		#region Inhereted Members

		public override System.Xml.XmlElement SaveToXML(XmlDocument XmlDoc, String XmlNamespace, String ElementName, short SchemaVersion, Boolean SaveContents)
		{
			String strElemName = ENTITY_ELEMENT_NAME;
			if (!String.IsNullOrEmpty(ElementName))
				strElemName = ElementName;
			// The prefix is added only for the shared entity namespace; any other namespace gets
			// the bare element name.
			if (XmlNamespace == Brabefen.Entities.EntityBase.XML_NAMESPACE)
				strElemName = String.Format("{0}:{1}", Brabefen.Entities.EntityBase.XML_PREFIX, strElemName);

			XmlElement OutEl = base.SaveToXML(XmlDoc, XmlNamespace, strElemName, SchemaVersion, SaveContents);

			if (SaveContents)
			{
				((XmlElement)OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, "IncludeHidden", XmlNamespace))).InnerText = IncludeHidden.ToString();
			    ((XmlElement)OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, "IncludeSiteCollectionFeatures", XmlNamespace))).InnerText = IncludeSiteCollectionFeatures.ToString();
			    ((XmlElement)OutEl.AppendChild(XMLHelpers.CreateElement(XmlDoc, "LockEvents", XmlNamespace))).InnerText = LockEvents.ToString();

				// The list container is written even when the list is null or empty, so LoadXML
				// then builds an empty list instead of leaving the property null.
				XmlElement siteElement = XMLHelpers.CreateElement(XmlDoc, "SiteCollectionFeatureList", XmlNamespace);
				OutEl.AppendChild(siteElement);
				if ((SCFeatureList != null) && (SCFeatureList.Count > 0))
				{
					// The IList must actually be a List<KeyValuePair<Guid, String>>; any other
					// list type makes this cast throw InvalidCastException.
					List<KeyValuePair<Guid, String>> list = (List<KeyValuePair<Guid, String>>)SCFeatureList;
					for (int i = 0; i < SCFeatureList.Count; i++)
					{
						XmlElement featureElem = XMLHelpers.CreateElement(XmlDoc, "Feature", XmlNamespace);
						siteElement.AppendChild(featureElem);
						// The text is the key, a comma and then the value, and the value may
						// itself contain commas.
						featureElem.InnerText = list[i].Key + "," + list[i].Value;
					}
				}

				XmlElement webElement = XMLHelpers.CreateElement(XmlDoc, "WebFeatureList", XmlNamespace);
				OutEl.AppendChild(webElement);
				if ((WebFeatureList != null) && (WebFeatureList.Count > 0))
				{
					List<KeyValuePair<Guid, String>> list = (List<KeyValuePair<Guid, String>>)WebFeatureList;
					for (int i = 0; i < WebFeatureList.Count; i++)
					{
						XmlElement featureElem = XMLHelpers.CreateElement(XmlDoc, "Feature", XmlNamespace);
						webElement.AppendChild(featureElem);
						featureElem.InnerText = list[i].Key + "," + list[i].Value;
					}
				}
			}

			return OutEl;
		}

		public override void LoadXML(XmlElement Element, Boolean LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			if (LoadContents)
			{
				IncludeHidden = XMLHelpers.GetElementValue<bool>(Element, "IncludeHidden", true);
			    IncludeSiteCollectionFeatures = XMLHelpers.GetElementValue<bool>(Element, "IncludeSiteCollectionFeatures", true);
			    LockEvents = XMLHelpers.GetElementValue<bool>(Element, "LockEvents", true);

				if (XMLHelpers.GetElement(Element, "SiteCollectionFeatureList") != null)
				{
					XmlElement siteElement = XMLHelpers.GetElement(Element, "SiteCollectionFeatureList");
					SCFeatureList = new List<KeyValuePair<Guid, String>>();
					// This foreach casts each child node to XmlElement, so a comment or text node
					// inside the list throws InvalidCastException.
					foreach(XmlElement child in siteElement)
					{
						// The split happens at the first comma, and the default Guid text contains
						// none, so a value such as "a,b" survives intact; an entry with no comma
						// gives -1, and Substring then throws ArgumentOutOfRangeException.
						int separator = child.InnerText.IndexOf(',');
						SCFeatureList.Add(new KeyValuePair<Guid, String>(new Guid(child.InnerText.Substring(0, separator)), child.InnerText.Substring(separator + 1)));
					}
				}

				if (XMLHelpers.GetElement(Element, "WebFeatureList") != null)
				{
					XmlElement webElement = XMLHelpers.GetElement(Element, "WebFeatureList");
					WebFeatureList = new List<KeyValuePair<Guid, String>>();
					foreach(XmlElement child in webElement)
					{
						int separator = child.InnerText.IndexOf(',');
						WebFeatureList.Add(new KeyValuePair<Guid, String>(new Guid(child.InnerText.Substring(0, separator)), child.InnerText.Substring(separator + 1)));
					}
				}
			}
		}

		#endregion
	}
}
