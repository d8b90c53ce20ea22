/*
 * Holds the SFTP upload settings for archiving event logs: host, port, credentials, key material
 * and remote path, each kept in the base class's configuration XML. Each getter reads its value
 * from the XML while the cached field is still at its sentinel (empty string, or int.MinValue for
 * the port) and then keeps it. Each setter updates the field and writes it back. Password, private
 * key and pass phrase stay encrypted in both the field and the XML and are decrypted on every
 * read. The IsSet properties test the decrypted values.
 */
namespace Brabefen.Replicator.ArchiveEventLogging.Configurations
{
	public class SFTPUploadEventLoggingConfiguration : ArchiveEventLoggingConfiguration
	{
		#region Fields

			private string _host = string.Empty;
			/// <summary>
			/// int.MinValue marks the port as not yet loaded, so a stored value equal to
			/// int.MinValue would be re-read on every access.
			/// </summary>
			private int _port = int.MinValue;
			private string _userName = string.Empty;
			private string _password = string.Empty;
			private string _privateKey = string.Empty;
			private string _passPhrase = string.Empty;
			private string _PutPath = string.Empty;

		#endregion
		#region Constructors

			public SFTPUploadEventLoggingConfiguration()
				: base()
			{

			}

			public SFTPUploadEventLoggingConfiguration(string ArchiveEventLoggingConfigurationString)
				: base(ArchiveEventLoggingConfigurationString)
			{

			}

		#endregion
		#region Properties

			public string Host
			{
				get 
				{
					if (string.IsNullOrEmpty(_host))
					{
						_host = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("Host");
					}
					return _host;
				}
				set 
				{ 
					_host = value;
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("Host", _host);
				}
			}

			public int Port
			{
				get 
				{
					if (_port == int.MinValue)
					{
						_port = retrieveSettingFromArchiveEventLoggingConfigurationXML<int>("Port");
					}
					return _port;
				}
				set 
				{ 
					_port = value;
					updateSettingOnArchiveEventLoggingConfigurationXML<int>("Port", _port);
				}
			}

			public string UserName
			{
				get 
				{
					if (string.IsNullOrEmpty(_userName))
					{
						_userName = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("UserName");
					}
					return _userName;
				}
				set 
				{ 
					_userName = value;
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("UserName", _userName);
				}
			}

			public string Password
			{
				get 
				{
					if (string.IsNullOrEmpty(_password))
					{
						_password = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("Password");
					}
					// The cached field holds the encrypted form, and decryption runs on each read,
					// so callers get the decrypted value.
					return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_password);
				}
				set 
				{ 
					// Unlike PassPhrase, the value goes to EncryptMessage with no emptiness check
					// and is written even when unchanged.
					_password = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("Password", _password);
				}
			}

			public bool PasswordIsSet
			{
				get
				{
					bool isSet = false;
					// Goes through the Password getter, so this may trigger an XML read and a
					// decryption.
					if (!(string.IsNullOrEmpty(this.Password)))
					{
						isSet = true;
					}
					return isSet;
				}
			}

			public string PrivateKey
			{
				get 
				{
					if (string.IsNullOrEmpty(_privateKey))
					{
						_privateKey = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("PrivateKey");
					}
					return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_privateKey);
				}
				set 
				{ 
					_privateKey = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("PrivateKey", _privateKey);
				}
			}

			public bool PrivateKeyIsSet
			{
				get
				{
					bool isSet = false;
					if (!(string.IsNullOrEmpty(this.PrivateKey)))
					{
						isSet = true;
					}
					return isSet;
				}
			}

			public string PassPhrase
			{
				get 
				{
					if (string.IsNullOrEmpty(_passPhrase))
					{
						_passPhrase = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("PassPhrase");
					}
					return Lorvevex.Replicator.Utilities.Security.DecryptMessage(_passPhrase);
				}
				set 
				{
					// Compares against the decrypted current value, so assigning the same pass
					// phrase writes nothing to the XML.
					if (this.PassPhrase != value)
					{
						// A null or empty pass phrase is stored as is rather than encrypted, so
						// clearing it leaves an empty setting in the XML.
						if (!string.IsNullOrEmpty(value))
						{
							value = Lorvevex.Replicator.Utilities.Security.EncryptMessage(value);
						}
						_passPhrase = value;
						updateSettingOnArchiveEventLoggingConfigurationXML<string>("PassPhrase", _passPhrase);
					}
				}
			}

			public bool PassPhraseIsSet
			{
				get
				{
					bool isSet = false;
					if (!(string.IsNullOrEmpty(this.PassPhrase)))
					{
						isSet = true;
					}
					return isSet;
				}
			}

			public string PutPath
			{
				get 
				{
					if (string.IsNullOrEmpty(_PutPath))
					{
						_PutPath = retrieveSettingFromArchiveEventLoggingConfigurationXML<string>("PutPath");
					}
					return _PutPath;
				}
				set 
				{ 
					_PutPath = value;
					updateSettingOnArchiveEventLoggingConfigurationXML<string>("PutPath", _PutPath);
				}
			}

		#endregion
	}
}
