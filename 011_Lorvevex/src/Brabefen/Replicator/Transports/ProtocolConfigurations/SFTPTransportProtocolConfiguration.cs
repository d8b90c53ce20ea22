/*
 * Holds the settings an SFTP transport needs (host, port, credentials, key material and remote
 * paths) on top of the XML attribute store kept by TransportProtocolConfiguration. Each property
 * loads its attribute into a backing field on first read and writes every assignment straight back
 * into that XML, so ProtocolConfigurationString always reflects the setters. Password, private
 * key, passphrase, server password and server public key pass through Security.EncryptMessage
 * before they are stored and through DecryptMessage when read, so fields and XML hold only the
 * encrypted form. Export blanks those five through isFieldVisible, and ValidateFields demands a
 * server public key and a private key.
 */
using System;
using System.Text;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
    [Serializable]
    public class SFTPTransportProtocolConfiguration : TransportProtocolConfiguration
    {
        public const string DEFAULT_USERNAME = "ReplicatorSFTPAccount";
        public const string DEFAULT_LOG_PARSING_PATH = "/Reports";

        private string _host = string.Empty;
        /// <summary>
        /// int.MinValue marks a port not yet read; a missing or empty Port attribute yields 0,
        /// which is then cached and never re-read.
        /// </summary>
        private int _port = int.MinValue;
        private string _userName = string.Empty;
        /// <summary>
        /// The _password, _privateKey, _passPhrase, _serverPassword and _serverPublicKey fields
        /// hold encrypted text, exactly as it appears in the XML attribute.
        /// </summary>
        private string _password = string.Empty;
        private string _privateKey = string.Empty;
        private string _passPhrase = string.Empty;
        private string _PutPath = string.Empty;
        private string _ImportPath = string.Empty;
        private string _serverUserName = string.Empty;
        private string _serverPassword = string.Empty;
        private string _serverPublicKey = string.Empty;

        /// <summary>
        /// Not serialized and not kept in the XML, so it is Guid.Empty again after deserialization;
        /// its public getter still makes it part of the base class's reflective export.
        /// </summary>
        [NonSerialized]
        private Guid _SFTPJobID = Guid.Empty;

        #region Constructors

        public SFTPTransportProtocolConfiguration() : base ()
        {
        }

        public SFTPTransportProtocolConfiguration (string ProtocolConfigurationString) : base (ProtocolConfigurationString)
        {
        }

        #endregion

        #region Properties

        public string Host
        {
            get
            {
                // A null or empty field triggers a lookup, and a missing attribute returns null,
                // so reads keep repeating the lookup until a non-empty value appears. Once cached,
                // the value is returned without consulting the XML, even if
                // ProtocolConfigurationString is later replaced, because the base string setter
                // clears only its own caches.
                if (string.IsNullOrEmpty(_host))
                {
                    _host = retrieveSettingFromProtocolConfigurationXML<string>("Host");
                }

                return _host;
            }
            set
            {
                _host = value;
                // A null value leaves an existing attribute's text untouched, so the next read
                // finds the empty field, re-reads the attribute and returns the old host.
                updateSettingOnProtocolConfigurationXML<string>("Host", _host);
            }
        }

        public int Port
        {
            get
            {
                if (_port == int.MinValue)
                {
                    // Non-numeric text makes the reflective Parse call throw, wrapped in
                    // TargetInvocationException.
                    _port = retrieveSettingFromProtocolConfigurationXML<int>("Port");
                }

                return _port;
            }
            set
            {
                _port = value;
                updateSettingOnProtocolConfigurationXML<int>("Port", _port);
            }
        }

        public string UserName
        {
            get
            {
                if (string.IsNullOrEmpty(_userName))
                {
                    _userName = retrieveSettingFromProtocolConfigurationXML<string>("UserName");
                }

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
            get
            {
                if (string.IsNullOrEmpty(_password))
                {
                    _password = retrieveSettingFromProtocolConfigurationXML<string>("Password");
                }

                // The cache and attribute carry ciphertext; each read decrypts again, and only the
                // getter ever hands out plain text.
                return Security.DecryptMessage(_password);
            }
            set
            {
                // Encryption happens before the cache and XML are updated, so anything reading
                // ProtocolConfigurationString sees only the encrypted form.
                _password = Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("Password", _password);
            }
        }

        public bool PasswordIsSet
        {
            get
            {
                bool passwordIsSet = false;

                // Goes through the decrypting getter, so set means the decrypted text is
                // non-empty, not merely that an attribute exists.
                if (!string.IsNullOrEmpty(Password))
                {
                    passwordIsSet = true;
                }

                return passwordIsSet;
            }
        }

        public string PrivateKey
        {
            get
            {
                if (string.IsNullOrEmpty(_privateKey))
                {
                    _privateKey = retrieveSettingFromProtocolConfigurationXML<string>("PrivateKey");
                }

                return Security.DecryptMessage(_privateKey);
            }
            set
            {
                // Unlike PassPhrase, the value goes to EncryptMessage with no empty check and no
                // comparison against the stored key.
                _privateKey = Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("PrivateKey", _privateKey);
            }
        }

        public bool PrivateKeyIsSet
        {
            get
            {
                bool privateKeyIsSet = false;

                if (!string.IsNullOrEmpty(PrivateKey))
                {
                    privateKeyIsSet = true;
                }

                return privateKeyIsSet;
            }
        }

        public string PassPhrase
        {
            get
            {
                if (string.IsNullOrEmpty(_passPhrase))
                {
                    _passPhrase = retrieveSettingFromProtocolConfigurationXML<string>("PassPhrase");
                }

                return Security.DecryptMessage(_passPhrase);
            }
            set
            {
                // Comparing with the decrypted current value also loads it from the XML first;
                // assigning the same passphrase writes nothing.
                if (PassPhrase != value)
                {
                    // An empty string is stored unencrypted; null is passed on unchanged, and the
                    // base class then leaves any existing attribute text in place.
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = Security.EncryptMessage(value);
                    }

                    _passPhrase = value;
                    updateSettingOnProtocolConfigurationXML<string>("PassPhrase", _passPhrase);
                }
            }
        }

        public bool PassPhraseIsSet
        {
            get
            {
                bool passPhraseIsSet = false;

                if (!string.IsNullOrEmpty(PassPhrase))
                {
                    passPhraseIsSet = true;
                }

                return passPhraseIsSet;
            }
        }

        public string PutPath
        {
            get
            {
                if (string.IsNullOrEmpty(_PutPath))
                {
                    _PutPath = retrieveSettingFromProtocolConfigurationXML<string>("PutPath");
                }

                return _PutPath;
            }
            set
            {
                _PutPath = value;
                updateSettingOnProtocolConfigurationXML<string>("PutPath", _PutPath);
            }
        }

        public string ImportPath
        {
            get
            {
                if (string.IsNullOrEmpty(_ImportPath))
                {
                    _ImportPath = retrieveSettingFromProtocolConfigurationXML<string>("ImportPath");
                }

                return _ImportPath;
            }
            set
            {
                _ImportPath = value;
                updateSettingOnProtocolConfigurationXML<string>("ImportPath", _ImportPath);
            }
        }

        public string ServerUserName
        {
            get
            {
                if (string.IsNullOrEmpty(_serverUserName))
                {
                    _serverUserName = retrieveSettingFromProtocolConfigurationXML<string>("ServerUserName");
                }

                return _serverUserName;
            }
            set
            {
                _serverUserName = value;
                updateSettingOnProtocolConfigurationXML<string>("ServerUserName", _serverUserName);
            }
        }

        public string ServerPassword
        {
            get
            {
                if (string.IsNullOrEmpty(_serverPassword))
                {
                    _serverPassword = retrieveSettingFromProtocolConfigurationXML<string>("ServerPassword");
                }

                return Security.DecryptMessage(_serverPassword);
            }
            set
            {
                _serverPassword = Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("ServerPassword", _serverPassword);
            }
        }

        public bool ServerPasswordIsSet
        {
            get
            {
                bool serverPasswordIsSet = false;

                if (!string.IsNullOrEmpty(ServerPassword))
                {
                    serverPasswordIsSet = true;
                }

                return serverPasswordIsSet;
            }
        }

        public string ServerPublicKey
        {
            get
            {
                if (string.IsNullOrEmpty(_serverPublicKey))
                {
                    _serverPublicKey = retrieveSettingFromProtocolConfigurationXML<string>("ServerPublicKey");
                }

                return Security.DecryptMessage(_serverPublicKey);
            }
            set
            {
                _serverPublicKey = Security.EncryptMessage(value);
                updateSettingOnProtocolConfigurationXML<string>("ServerPublicKey", _serverPublicKey);
            }
        }

        public bool ServerPublicKeyIsSet
        {
            get
            {
                bool serverPublicKeyIsSet = false;

                if (!string.IsNullOrEmpty(ServerPublicKey))
                {
                    serverPublicKeyIsSet = true;
                }

                return serverPublicKeyIsSet;
            }
        }

        public Guid SFTPJobID
        {
            get
            {
                return _SFTPJobID;
            }
            // Only code in the same assembly assigns the job id, and it never reaches the XML
            // attribute store.
            internal set
            {
                _SFTPJobID = value;
            }
        }

        #endregion

        #region Methods

        protected override bool isFieldVisible(string FieldName)
        {
            // Returning false makes the base export write an empty value for these five secret
            // properties, so neither ciphertext nor plain text leaves in the exported element.
            // Importing such an element later hands an empty string to each of their setters.
            if (FieldName == "Password" || FieldName == "PassPhrase" || FieldName == "ServerPassword" || FieldName == "ServerPublicKey" || FieldName == "PrivateKey")
            {
                return false;
            }
            return true;
        }

        public override void ValidateFields ()
        {
            // A missing server public key is reported before a missing private key; password and
            // passphrase are not required by this check.
            if (!ServerPublicKeyIsSet)
            {
                throw new ReplicatorException(ResourceText.GetString("FIELD_MISSING_SETTING", "TransportProtocolConfiguration", "ServerPublicKey"));
            }

            if (!PrivateKeyIsSet)
            {
                throw new ReplicatorException(ResourceText.GetString("FIELD_MISSING_SETTING", "TransportProtocolConfiguration", "PrivateKey"));
            }
        }

        #endregion
    }
}
