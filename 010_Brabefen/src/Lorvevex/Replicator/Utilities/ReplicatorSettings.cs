/*
 * Turns one configuration section's XML into typed settings objects and supplies defaults for
 * anything missing. The XmlNode constructor walks the section's child elements and matches each
 * element name to the private SettingSections enum. It then deserializes that element with
 * XmlSerializer into the matching settings type, and General and Service are passed through their
 * validation methods. A child that is unrecognised or fails to deserialize is skipped silently.
 * Each public property returns the parsed object; if none was stored, it creates a default
 * instance on first read and keeps it.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities
{
    public class ReplicatorSettings
    {
        /// <summary>
        /// Each field stays null until its section is parsed or its property is first read.
        /// </summary>
        private GeneralSettings _generalSettings = null;
        private ServiceSettings _serviceSettings = null;
        private DataBaseSettings _dataBaseSettings = null;
        private ErrorSettings _errorSettings = null;
        private BITSSettings _bitsSettings = null;
        private SFTPSettings _sftpSettings = null;
        private ReplicationEventsSettings _events = null;
        private RDCSettings _rdcSettings = null;

        /// <summary>
        /// Leaves every section null, so each property hands out defaults.
        /// </summary>
        public ReplicatorSettings()
        {
            
        }
        public ReplicatorSettings(XmlNode Section)
        {
            parseSection(Section);
        }

        private void parseSection(XmlNode Section)
        {
            // A null section yields the same all-default state as the parameterless constructor.
            if (Section != null)
            {
                // ChildNodes also yields comments and other non-element nodes; their names, such
                // as #comment, fail Enum.Parse and are skipped.
                foreach (XmlNode settingsNode in Section.ChildNodes)
                {
                    // An element literally named Invalid parses successfully but matches no case,
                    // so it is ignored too.
                    SettingSections section = SettingSections.Invalid;
                    try
                    {
                        // Element names must match the enum exactly, including case, because the
                        // serializer below requires the exact root element name.
                        section = (SettingSections)Enum.Parse(typeof(SettingSections), settingsNode.Name, false);
                    }
                    catch
                    {
                        continue;
                    }

                    // The reader covers only this element, so the serializer sees it as the
                    // document root.
                    XmlNodeReader settingsReader = new XmlNodeReader(settingsNode);
                    // Any exception from deserializing or validating is swallowed, and the field
                    // keeps its earlier value. Example: a General element with
                    // EnginePingTolerance="abc" makes Deserialize throw, so _generalSettings stays
                    // null and GeneralSettings later returns all defaults, even for attributes
                    // that were valid.
                    try
                    {
                        XmlSerializer serializer;
                        // A repeated section element replaces the earlier result, because each
                        // case assigns a fresh object.
                        switch (section)
                        {
                            case SettingSections.General:
                                serializer = new XmlSerializer(typeof(GeneralSettings));
                                _generalSettings = (GeneralSettings)serializer.Deserialize(settingsReader);
                                // XmlSerializer sets the fields directly, so the MinProcessTime
                                // clamp has to run after deserialization.
                                _generalSettings.ValidateSettings();
                                break;
                            case SettingSections.DataBase:
                                serializer = new XmlSerializer(typeof(DataBaseSettings));
                                _dataBaseSettings = (DataBaseSettings)serializer.Deserialize(settingsReader);
                                break;
                            case SettingSections.Error:
                                serializer = new XmlSerializer(typeof(ErrorSettings));
                                _errorSettings = (ErrorSettings)serializer.Deserialize(settingsReader);
                                break;
                            case SettingSections.BITS:
                                serializer = new XmlSerializer(typeof(BITSSettings));
                                _bitsSettings = (BITSSettings)serializer.Deserialize(settingsReader);
                                break;
                            case SettingSections.SFTP:
                                serializer = new XmlSerializer(typeof(SFTPSettings));
                                _sftpSettings = (SFTPSettings)serializer.Deserialize(settingsReader);
                                break;
                            case SettingSections.Service:
                                serializer = new XmlSerializer(typeof(ServiceSettings));
                                _serviceSettings = (ServiceSettings)serializer.Deserialize(settingsReader);
                                // This is the second validation pass: the constructor's pass saw
                                // only the default TempPath, before the serializer applied the
                                // attribute.
                                _serviceSettings.validateSettings();
                                break;
                            case SettingSections.ReplicationEvents:
                                serializer = new XmlSerializer(typeof(ReplicationEventsSettings));
                                _events = (ReplicationEventsSettings)serializer.Deserialize(settingsReader);
                                break;
                            case SettingSections.RDC:
                                serializer = new XmlSerializer(typeof(RDCSettings));
                                _rdcSettings = (RDCSettings)serializer.Deserialize(settingsReader);
                                break;
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (settingsReader != null)
                        {
                            // The reader is closed after every recognised element, whether or not
                            // deserialization succeeded.
                            settingsReader.Close();
                        }
                    }
                }
            }
        }

        #region Settings Members
        /// <summary>
        /// Lazy default: when nothing was parsed, an instance is created on first read and then
        /// kept, so changes made to the returned object persist for later readers. The other
        /// section properties work the same way.
        /// </summary>
        public GeneralSettings GeneralSettings
        {
            get
            {
                if (_generalSettings == null)
                {
                    _generalSettings = new GeneralSettings();
                }

                return _generalSettings;
            }
        }
        public ServiceSettings ServiceSettings
        {
            get
            {
                if (_serviceSettings == null)
                {
                    _serviceSettings = new ServiceSettings();
                }

                return _serviceSettings;
            }
        }
        public DataBaseSettings DataBaseSettings
        {
            get
            {
                if (_dataBaseSettings == null)
                {
                    _dataBaseSettings = new DataBaseSettings();
                }

                return _dataBaseSettings;
            }
        }
        public ErrorSettings ErrorSettings
        {
            get
            {
                if (_errorSettings == null)
                {
                    _errorSettings = new ErrorSettings();
                }

                return _errorSettings;
            }
        }
        public BITSSettings BITSSettings
        {
            get
            {
                if (_bitsSettings == null)
                {
                    _bitsSettings = new BITSSettings();
                }

                return _bitsSettings;
            }
        }
        public SFTPSettings SFTPSettings
        {
            get
            {
                if (_sftpSettings == null)
                {
                    _sftpSettings = new SFTPSettings();
                }

                return _sftpSettings;
            }
        }
        public ReplicationEventsSettings ReplicationEvents
        {
            get
            {
                if (_events == null)
                {
                    _events = new ReplicationEventsSettings();
                }

                return _events;
            }
        }
        public RDCSettings RDCSettings
        {
            get
            {
                if (_rdcSettings == null)
                {
                    _rdcSettings = new RDCSettings();
                }

                return _rdcSettings;
            }
        }

        #endregion

        /// <summary>
        /// Member names must equal the element names exactly. Invalid comes first so that
        /// default(SettingSections) means no match. A new section needs a member here, a case in
        /// parseSection and a property.
        /// </summary>
        private enum SettingSections
        {
            Invalid,
            General,
            DataBase,
            Error,
            BITS,
            SFTP,
            Service,
            ReplicationEvents,
            RDC
        }
    }
}
