/*
 * Holds the Error configuration section's single flag, read from an attribute and false when
 * absent.
 */
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities
{
	[XmlRoot("Error")]
	public class ErrorSettings
	{
		#region Properties

		[XmlAttributeAttribute(DataType = "boolean", AttributeName = "IncludeStackTraceInEventLog")]
		public bool IncludeStackTraceInEventLog = false;
		#endregion
	}
}
