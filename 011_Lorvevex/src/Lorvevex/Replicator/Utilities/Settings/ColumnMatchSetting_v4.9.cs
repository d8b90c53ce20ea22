/*
 * Holds per-list column match settings and an IncludeCreatedDate flag, and converts them to and
 * from XML with XmlSerializer. Each ColumnMatchSetting maps a list, by ID string and title, to a
 * column name, all written as XML attributes. ColumnMatchSettings keeps these in a list, finds
 * them by title without regard to case or by Guid, and ignores an Add whose title is already
 * present. SaveSettings and LoadSettings do the string round trip, and the XML property serializes
 * the current instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities.Settings
{
    [Serializable]
    public class ColumnMatchSetting
    {

        string _listID = string.Empty,
               _listTitle = string.Empty,
               _columnMatch = string.Empty;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances during
        /// deserialization.
        /// </summary>
        public ColumnMatchSetting()
        {
        }

        public ColumnMatchSetting(string listID, string listTitle, string columnMatch)
        {
            _listID = listID;
            _listTitle = listTitle;
            _columnMatch = columnMatch;
        }


        [XmlAttribute("ListId")]
        public string ListId
        {
            get
            {
                return _listID;
            }
            set
            {
                _listID = value;
            }

        }
        [XmlAttribute("ListTitle")]
        public string ListTitle
        {
            get
            {
                return _listTitle;
            }
            set
            {
                _listTitle = value;
            }

        }

        /// <summary>
        /// The property name differs from the field, but the XML attribute name is what saved
        /// settings depend on; changing it would stop existing XML from mapping onto this property.
        /// </summary>
        [XmlAttribute("ColumnName")]
        public string ColumnName
        {
            get
            {
                return _columnMatch;
            }
            set
            {
                _columnMatch = value;
            }

        }
    }


    [Serializable]
    public class ColumnMatchSettings
    {
        List<ColumnMatchSetting> _columnMatchSettings = new List<ColumnMatchSetting>();
        /// <summary>
        /// Defaults to true, so XML that has no IncludeCreatedDate attribute deserializes with the
        /// flag on.
        /// </summary>
        bool _includeCreatedDate = true;
        public ColumnMatchSettings()
        {
        }
        [XmlAttribute]
        public bool IncludeCreatedDate
        {
            get
            {
                return _includeCreatedDate;
            }
            set
            {
                _includeCreatedDate = value;
            }
        }

        /// <summary>
        /// With XmlElement on a list, each item is written as a repeated ColumnMatchSetting element
        /// directly under the root, with no wrapper element.
        /// </summary>
        [XmlElement]
        public List<ColumnMatchSetting> ColumnMatchSetting
        {
            get
            {
                return _columnMatchSettings;
            }
            set
            {
                _columnMatchSettings = value;
            }
        }

        public ColumnMatchSetting this[string ListTitle]
        {
            get
            {
                foreach (ColumnMatchSetting item in this.ColumnMatchSetting)
                {
                    // ToUpper is called on both sides, so every stored title and the argument must
                    // be non-null; "Tasks" and "TASKS" match.
                    if (item.ListTitle.ToUpper() == ListTitle.ToUpper())
                        return item;
                }
                return null;
            }
        }

        public ColumnMatchSetting this[Guid ListId]
        {
            get
            {
                foreach (ColumnMatchSetting item in this.ColumnMatchSetting)
                {
                    // Guid.ToString() gives lowercase hyphenated text such as
                    // "3f2504e0-4f89-11d3-9a0c-0305e82c3301", and the comparison is exact, so a
                    // stored ID with braces or uppercase letters never matches.
                    if (item.ListId == ListId.ToString())
                        return item;
                }
                return null;
            }
        }


        public void Add(ColumnMatchSetting columnMatchSetting)
        {
            // Duplicates are detected by title alone: an entry with an existing title is dropped
            // even if its ID differs, while two entries with the same ID and different titles are
            // both kept.
            if (this[columnMatchSetting.ListTitle] == null)
            {
                _columnMatchSettings.Add(columnMatchSetting);
            }
        }
        public static string SaveSettings(ColumnMatchSettings Settings)
        {
            string strXML = string.Empty;
            // A null argument yields an empty string rather than an exception.
            if (Settings != null)
            {   //Save the settings
                XmlSerializer serializer = new XmlSerializer(typeof(ColumnMatchSettings));
                using (TextWriter rdr = new StringWriter())
                {
                    serializer.Serialize(rdr, Settings);
                    strXML = rdr.ToString();
                }
            }
            return strXML;
        }
        public static ColumnMatchSettings LoadSettings(string XML)
        {
            ColumnMatchSettings columnMatchSettings = null;
            // Null or empty XML yields null, so callers must handle a null result.
            if (!String.IsNullOrEmpty(XML))
            {   //Deserialize the settings
                XmlSerializer serializer = new XmlSerializer(typeof(ColumnMatchSettings));
                using (TextReader rdr = new StringReader(XML))
                {
                    columnMatchSettings = ((ColumnMatchSettings)serializer.Deserialize(rdr));
                }
            }
            return columnMatchSettings;
        }
        public string XML
        {
            get
            {
                string strxml = string.Empty;
                using (System.IO.StringWriter writer = new System.IO.StringWriter())
                {
                    // The serializer is built from the runtime type, while SaveSettings always
                    // uses the declared ColumnMatchSettings type.
                    XmlSerializer se = new XmlSerializer(this.GetType());

                    se.Serialize(writer, this);
                    strxml = writer.ToString();
                }
                return strxml;
            }
        }
      
        

    }



}
