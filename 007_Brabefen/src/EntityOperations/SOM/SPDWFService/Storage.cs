using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Brabefen.EntityOperations.SOM.SPDWFService
{
	[Serializable]
	[GeneratedCode("System.Xml", "4.6.1087.0")]
	[XmlType(Namespace = "http://microsoft.com/sharepoint/webpartpages")]
	public enum Storage
	{
		None,
		Personal,
		Shared
	}
}
