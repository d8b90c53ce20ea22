/*
 * Holds the DataBase configuration section: two flags that XmlSerializer reads from same-named
 * attributes, each false when its attribute is absent.
 */
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities
{
	[XmlRoot("DataBase")]
	public class DataBaseSettings
	{
		#region Properties

		[XmlAttributeAttribute(DataType = "boolean", AttributeName = "SkipDBUpgradeOnStart")]
		public bool SkipDBUpgradeOnStart = false;

		[XmlAttributeAttribute(DataType = "boolean", AttributeName = "LogExceptions")]
		public bool LogExceptions = false;
		#endregion
	}
}
