/*
 * Reads SFTP server options from the attributes of an <SFTP> element; attributes left out keep
 * these defaults, which start the server on port 22 with shell and command access off.
 */
using System.Xml.Serialization;
using Brabefen.Connections;

namespace Lorvevex.Replicator.Utilities
{
    [XmlRoot("SFTP")]
    public class SFTPSettings
    {
        [XmlAttribute(DataType = "boolean", AttributeName = "AllowShell")]
        public bool AllowShell;

        [XmlAttribute(DataType = "boolean", AttributeName = "AllowCommand")]
        public bool AllowCommand;

        [XmlAttribute(DataType = "unsignedInt", AttributeName = "SFTPServerPort")]
        public uint SFTPServerPort = 22u;

        [XmlAttribute(DataType = "boolean", AttributeName = "StartSFTPServer")]
        public bool StartSFTPServer = true;
    }
}
