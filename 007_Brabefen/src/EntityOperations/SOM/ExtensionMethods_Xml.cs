using System.Xml;

namespace Brabefen.EntityOperations.SOM
{
	public static partial class ExtensionMethods
	{
		/// <summary>
		/// Loads XML text that was read from a file: a byte order mark or white space before the
		/// root element is skipped, which LoadXml alone rejects.
		/// </summary>
		public static void LoadXmlContentsFromString(this XmlDocument XmlDoc, string Contents)
		{
			XmlDoc.LoadXml(Contents.TrimStart('\uFEFF', ' ', '\t', '\r', '\n'));
		}
	}
}
