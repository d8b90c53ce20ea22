/*
 * Builds SoapException objects that carry the server fault code and a detail element holding the
 * message and description. When the inner exception is a ReplicatorException, the detail also gets
 * a RetryAllowed attribute and an errorNumber element. SoapExceptionHelper reads these same
 * element and attribute names back on the receiving side, so both classes must change together.
 */
using System;
using System.Xml;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Class used for centralize exception information to be
    /// returned from a web service based component.  When an exception
    /// is thrown from a web service based component it must conform
    /// to the SOAP standard.  This class centralizes such activity.
    /// </summary>
    public class SoapExceptionEngine
    {
        public SoapExceptionEngine()
        {
        }

        public static System.Web.Services.Protocols.SoapException GetSoapException(
            string Message, string Description, Exception InnerException, string actor, bool logException = true)
        {

            // The document serves only as a factory for the detail nodes; nothing is appended to
            // the document itself.
            XmlDocument doc = new XmlDocument();

            //create a detail node
            XmlNode detailNode = getDetailNode(doc, Message, Description, InnerException);

            return new System.Web.Services.Protocols.SoapException(Message, System.Web.Services.Protocols.SoapException.ServerFaultCode, actor, detailNode, InnerException);
        }

        private static XmlNode getDetailNode(XmlDocument Doc, string Message, string Description, Exception InnerException)
        {
            // The detail element takes the SOAP detail name and namespace so that it is the node
            // SoapException.Detail returns; the children are created without a namespace, so plain
            // names such as message find them in XPath.
            XmlNode detailNode = Doc.CreateNode(XmlNodeType.Element, System.Web.Services.Protocols.SoapException.DetailElementName.Name, System.Web.Services.Protocols.SoapException.DetailElementName.Namespace);

            XmlNode messageNode = Doc.CreateNode(XmlNodeType.Element, "message", null);
            XmlNode messageTextNode = Doc.CreateNode(XmlNodeType.Text, "messagetext", null);
            messageTextNode.Value = Message;
            messageNode.AppendChild(messageTextNode);
            detailNode.AppendChild(messageNode);

            XmlNode descriptionNode = Doc.CreateNode(XmlNodeType.Element, "description", null);
            XmlNode descriptionTextNode = Doc.CreateNode(XmlNodeType.Text, "descriptiontext", null);
            descriptionTextNode.Value = Description;
            descriptionNode.AppendChild(descriptionTextNode);
            detailNode.AppendChild(descriptionNode);
            // Other exception types get neither the retry attribute nor an error number, so a
            // helper reading this fault falls back to retry allowed and the default error number.
            if (InnerException is Brabefen.Replicator.ReplicatorException)
            {
                XmlAttribute retryAllowedAttribute = Doc.CreateAttribute("RetryAllowed");
                // XmlConvert writes lowercase true or false, the form that XmlConvert.ToBoolean
                // parses on the helper side.
                retryAllowedAttribute.Value = XmlConvert.ToString(((Brabefen.Replicator.ReplicatorException)InnerException).RetryAllowed);
                detailNode.Attributes.Append(retryAllowedAttribute);

                XmlNode errorNumberNode = Doc.CreateNode(XmlNodeType.Element, "errorNumber", null);
                XmlNode errorNumberTextNode = Doc.CreateNode(XmlNodeType.Text, "errorNumbertext", null);
                // The helper parses this text with Enum.Parse, which accepts either an enum name
                // or a numeric string.
                errorNumberTextNode.Value = ((Brabefen.Replicator.ReplicatorException)InnerException).Number.ToString();
                errorNumberNode.AppendChild(errorNumberTextNode);
                detailNode.AppendChild(errorNumberNode);
            }
            return detailNode;
        }
    }
}
