using System.Collections;
using System.Xml;
using Brabefen.KPI.Utilities;

namespace Brabefen.KPI.Utilities
{
    /// <summary>
    /// Interface definition for those objects that have been designated as exportable.
    /// </summary>
	public interface IExportableKPI
    {
        /// <summary>
        /// Export the settings to an XML element.
        /// </summary>
	    XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable	ExportSettings);
        
        /// <summary>
        /// Import the settings from an XML node.
        /// </summary>
	    void ImportSettings(XmlNamespaceManager xmlNS,	XmlNode	Node, Hashtable	ImportSettings);

    }
}
