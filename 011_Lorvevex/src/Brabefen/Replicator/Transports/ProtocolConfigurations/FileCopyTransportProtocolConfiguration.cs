/*
 * Holds the settings for a file-copy transfer to a remote UNC path, stored in the protocol
 * configuration XML that the base class handles. Each setting is cached in a private field. The
 * getter fills that field from the XML while it is empty, and each setter writes both the field
 * and the XML. The password is encrypted on write and decrypted on read, and ValidateFields throws
 * when it is empty.
 */
using System;
using System.Text;

using Brabefen.Replicator;
using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
    [Serializable]
    public class FileCopyTransportProtocolConfiguration : TransportProtocolConfiguration
    {

        private string _remoteUNCPath = string.Empty;
        private string _domain = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;

        /// <summary>
        /// NonSerialized, so a deserialized copy holds Guid.Empty here; the job ID is also never
        /// written to the XML.
        /// </summary>
        [NonSerialized]
        private Guid _fileCopyJobID = Guid.Empty;

        public FileCopyTransportProtocolConfiguration()
        {
        }
        public FileCopyTransportProtocolConfiguration(string ProtocolConfigurationString)
            : base(ProtocolConfigurationString)
        {

        }

        public string RemoteUNCPath
        {
            get
            {
                if (string.IsNullOrEmpty(_remoteUNCPath))
                    _remoteUNCPath = retrieveSettingFromProtocolConfigurationXML<string>("RemoteUNCPath");
                return _remoteUNCPath;
            }
            set
            {
                _remoteUNCPath = value;
                updateSettingOnProtocolConfigurationXML<string>("RemoteUNCPath", _remoteUNCPath);
            }
        }

        public string Domain
        {
            get
            {
                if (string.IsNullOrEmpty(_domain))
                    _domain = retrieveSettingFromProtocolConfigurationXML<string>("Domain");
                return _domain;
            }
            set
            {
                _domain = value;
                updateSettingOnProtocolConfigurationXML<string>("Domain", _domain);
            }
        }

        public string UserName
        {
            get
            {
                if (string.IsNullOrEmpty(_userName))
                    _userName = retrieveSettingFromProtocolConfigurationXML<string>("UserName");
                return _userName;
            }
            set
            {
                _userName = value;
                updateSettingOnProtocolConfigurationXML<string>("UserName", _userName);
            }
        }

        public string Password
        {
            internal get
            {
                if (string.IsNullOrEmpty(_password))
                    _password = retrieveSettingFromProtocolConfigurationXML<string>("Password");
                // Decrypts on every read, because the field keeps the encrypted form.
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_password);
            }
            set
            {
                _password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("Password", _password);
            }
        }

        public bool PasswordIsSet
        {
            get
            {
                bool retVal = false;
                // Reads through the internal getter, so this check may load the value from the XML
                // and decrypt it.
                if (!string.IsNullOrEmpty(Password))
                    retVal = true;

                return retVal;
            }
        }

        public Guid FileCopyJobID
        {
            get { return _fileCopyJobID; }
            // Anyone can read it, but it can only be set from inside the assembly.
            internal set { _fileCopyJobID = value; }
        }

        protected override bool isFieldVisible(string FieldName)
        {
            // Lower-casing the name makes the check case-insensitive, so spellings such as
            // "PASSWORD" are hidden as well.
            if (FieldName.ToLower().Equals("password") ||
                FieldName.ToLower().Equals("passphrase"))
                return false;

            return true;
        }

        public override void ValidateFields()
        {
            if (!PasswordIsSet)
            {
                // The error text names FileCopyProtocolConfiguration as the source and Password as
                // the missing setting.
                throw new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("FIELD_MISSING_SETTING", "FileCopyProtocolConfiguration", "Password"));
            }
        }

        public bool EnablePaused
        {
            get
            {
                bool stored;
                // In this class the public property is the upper-case one and the private backing
                // property is the lower-case one. A failed parse returns the last in-memory value,
                // which is false by default.
                if (bool.TryParse(retrieveSettingFromProtocolConfigurationXML<string>("isPausedDisable"), out stored))
                    enablePaused = stored;
                return enablePaused;
            }
            set
            {
                enablePaused = value;
                // The flag is written under the XML key "isPausedDisable", and its getter reads
                // it back from the XML when a value is stored there.
                updateSettingOnProtocolConfigurationXML<string>("isPausedDisable", enablePaused.ToString());
            }
        }

        private bool enablePaused { get; set; }

    }
}
