/*
 * Parses a Fields XML string into one mapping object per /Fields/Field node, and later writes each
 * object back into the same kind of XML. SaveData pairs objects with nodes by position, so the XML
 * it gets must hold the nodes in the same order and count that LoadData saw.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.SharePoint;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;
using Lorvevex.Replicator.SharePointEntities;

namespace Lorvevex.PresentationPublisher.KWizComHandlers.Helpers
{
[Serializable]
class KwizComComboListFilterPlusFields
{
	ArrayList _Fields = null;

	public KwizComComboListFilterPlusFields(){}

	public ArrayList Fields { get { return _Fields; } }

	public void LoadData(ReplicatorWebEntity Web, ReplicatorListEntity wpTargetList, string FieldXML)
	{
		if(!string.IsNullOrEmpty(FieldXML))
		{
			_Fields = new ArrayList();
			XmlDocument x = new XmlDocument();
			x.LoadXml(FieldXML);
			XmlNodeList xd = x.SelectNodes("/Fields/Field");
			foreach(XmlNode xff in xd)
			{
				KwizComComboListFilterPlusField field = new KwizComComboListFilterPlusField();
				field.LoadData(Web,wpTargetList,xff);
				_Fields.Add(field);
			}
		}
	}

	public void SaveData(ReplicatorWebEntity Web, ReplicatorListEntity wpTargetList, ref string FieldXML)
	{
		if(!string.IsNullOrEmpty(FieldXML))
		{
			XmlDocument xF = new XmlDocument();
			xF.LoadXml(FieldXML);
			XmlNodeList nF = xF.SelectNodes("/Fields/Field");
			// Fields is set only when LoadData received non-empty XML, so LoadData must be called
			// before this loop runs.
			for(int i=0; i<Fields.Count; i++)
			{
				XmlNode xn = nF[i];
				((KwizComComboListFilterPlusField)(Fields[i])).SaveData(Web,wpTargetList,xn);
			}
			FieldXML = xF.OuterXml;
		}
	}
}
}
