/*
 * Holds the settings for a BITS transfer and keeps them in step with the protocol configuration
 * XML that the base class manages. Each setting caches its value in a private field. The getter
 * loads it from the XML only while the field holds its unset value, and the setter writes both the
 * field and the XML. Password and PassPhrase are stored encrypted and decrypted on read, and they
 * are hidden from field display. The BITS job ID lives only on the object and never goes to the
 * XML.
 */
using System;
using System.Text;

using Brabefen.Replicator;
using Brabefen.Replicator.Transports.ProtocolConfigurations;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
    /// <summary>
    /// Marked Serializable, so the cached fields travel with the object when it is serialized,
    /// including the encrypted secrets and the job ID.
    /// </summary>
    [Serializable]
    public class BITSTransportProtocolConfiguration : TransportProtocolConfiguration
    {

        private bool _kerberos = false;
        private string _address = string.Empty;
        private string _protocol = string.Empty;
        /// <summary>
        /// -1 means the port has not been loaded yet; any other value, 0 included, counts as cached
        /// and the XML is not read again.
        /// </summary>
        private int _port = -1;
        private string _domain = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private string _passPhrase = string.Empty;
        private Guid _BITSJobID = Guid.Empty;


        public BITSTransportProtocolConfiguration()
        {
        }
        public BITSTransportProtocolConfiguration(string ProtocolConfigurationString)
            : base(ProtocolConfigurationString)
        {

        }

        public string Address
        {
            get
            {
                if (string.IsNullOrEmpty(_address))
                    _address = retrieveSettingFromProtocolConfigurationXML<string>("Address");
                return _address;
            }
            set
            {
                _address = value;
                updateSettingOnProtocolConfigurationXML<string>("Address", _address);
            }
        }

        public string Protocol
        {
            get
            {
                // If both the field and the XML are empty, the getter falls back to the base
                // class's HTTP_PROTOCOL constant; that default is cached in the field but is not
                // written to the XML.
                if (string.IsNullOrEmpty(_protocol))
                    _protocol = retrieveSettingFromProtocolConfigurationXML<string>("Protocol");

                //default to http if not set on the configuration
                if (string.IsNullOrEmpty(_protocol))
                    _protocol = HTTP_PROTOCOL;
                return _protocol;
            }
            set
            {
                _protocol = value;
                updateSettingOnProtocolConfigurationXML<string>("Protocol", _protocol);
            }
        }

        public int Port
        {
            get
            {
                if (_port == -1)
                    _port = retrieveSettingFromProtocolConfigurationXML<int>("Port");
                return _port;
            }
            set
            {
                _port = value;
                updateSettingOnProtocolConfigurationXML<int>("Port", _port);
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
            // Loads the stored encrypted value from the XML on first use and returns it decrypted;
            // only code in the same assembly can read it, although the setter is public.
            internal get
            {
                if (string.IsNullOrEmpty(_password))
                    _password = retrieveSettingFromProtocolConfigurationXML<string>("Password");
                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_password);
            }
            set
            {
                // Encrypts before storing, so the field and the XML receive the encrypted form and
                // the getter reverses it.
                _password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("Password", _password);
            }
        }

        public bool PasswordIsSet
        {
            get
            {
                bool retVal = false;
                if (!string.IsNullOrEmpty(Password))
                    retVal = true;

                return retVal;
            }
        }

        public string PassPhrase
        {
            internal get
            {
                if (string.IsNullOrEmpty(_passPhrase))
                    _passPhrase = retrieveSettingFromProtocolConfigurationXML<string>("PassPhrase");

                return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_passPhrase);
            }
            set
            {
                // Compares against the decrypted current value, so assigning the same passphrase
                // again skips both encryption and the XML write. An empty or null value is stored
                // as given, without encryption.
                if (PassPhrase != value)
                {
                    if (!string.IsNullOrEmpty(value))
                        value = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);

                    _passPhrase = value;
                    updateSettingOnProtocolConfigurationXML<string>("PassPhrase", _passPhrase);
                }
            }
        }

        public bool PassPhraseIsSet
        {
            get
            {
                bool retVal = false;
                if (!string.IsNullOrEmpty(PassPhrase))
                    retVal = true;

                return retVal;
            }
        }

        public bool Kerberos
        {
            get
            {
                // A false value is never treated as cached, so every read while it is false goes
                // back to the XML; once true is read or set, it stays in the field.
                if (!_kerberos)
                    _kerberos = retrieveSettingFromProtocolConfigurationXML<bool>("Kerberos");
                return _kerberos;
            }
            set
            {
                _kerberos = value;
                updateSettingOnProtocolConfigurationXML<bool>("Kerberos", _kerberos);
            }
        }


        /// <summary>
        /// Not written to the XML; BITSTransport passes it to BITSHelpers when it creates an upload
        /// or download job.
        /// </summary>
        internal Guid BITSJobID
        {
            get { return _BITSJobID; }
            set { _BITSJobID = value; }
        }

        protected override bool isFieldVisible(string FieldName)
        {
            // The comparison is case-sensitive, so only the exact names "Password" and
            // "PassPhrase" are hidden.
            if (FieldName == "Password" ||
                FieldName == "PassPhrase")
                return false;

            return true;
        }

        public override void ValidateFields()
        {
            // The password is the only required setting; an empty address, domain or user name
            // still passes.
            if (!PasswordIsSet)
            {
                throw new ReplicatorException(Lorvevex.Replicator.Utilities.ResourceText.GetString("FIELD_MISSING_SETTING", "BitsProtocolConfiguration", "Password"));
            }
        }
        /// <summary>
        /// The public lower-case property wraps the private upper-case one. It is saved under the
        /// key "isPausedDisable", and its getter reads that key from the XML.
        /// </summary>
        public bool enablePaused
        {
            get
            {
                bool storedPaused;
                // If the stored value is missing or cannot be parsed, the in-memory flag keeps its
                // last value, which starts as false.
                if (bool.TryParse(retrieveSettingFromProtocolConfigurationXML<string>("isPausedDisable"), out storedPaused))
                    EnablePaused = storedPaused;
                return EnablePaused;
            }
            set
            {
                EnablePaused = value;
                updateSettingOnProtocolConfigurationXML<string>("isPausedDisable", EnablePaused.ToString());
            }
        }
        private bool EnablePaused { get; set; }
    }
}
