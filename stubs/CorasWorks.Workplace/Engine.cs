// Stand-in for the CorasWorks Workplace data engine (CorasWorks.Workplace.Data.Engine): view configurations, the lists they show, and their serialized form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CorasWorks.Workplace.Data.Engine
{
    /// <summary>
    /// An object that a part keeps as a string: binary-serialized, in base 64.
    /// </summary>
    [Serializable]
    public abstract class CWSerializableBase
    {
        public string Serialize()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, this);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static CWSerializableBase Deserialize(string Value)
        {
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(Value)))
            {
                return (CWSerializableBase)new BinaryFormatter().Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// A part's view configurations by configuration ID.
    /// </summary>
    [Serializable]
    public class CWWebPartConfigurationCollection : CWSerializableBase
    {
        private readonly Dictionary<string, CWWebPartConfiguration> _configCollection = new Dictionary<string, CWWebPartConfiguration>();

        public Dictionary<string, CWWebPartConfiguration> ConfigCollection
        {
            get { return this._configCollection; }
        }
    }

    /// <summary>
    /// One view: the lists it shows.
    /// </summary>
    [Serializable]
    public class CWWebPartConfiguration : CWSerializableBase
    {
        private readonly List<CWList> _lists = new List<CWList>();

        public List<CWList> Lists
        {
            get { return this._lists; }
        }
    }

    /// <summary>
    /// A list a view shows, with the web it stands in.
    /// </summary>
    [Serializable]
    public class CWList : CWSerializableBase
    {
        public CWList(string ParentWebUrl, string ParentWebTitle, string Title, string ListUrl)
        {
            this.ParentWebUrl = ParentWebUrl;
            this.ParentWebTitle = ParentWebTitle;
            this.Title = Title;
            this.ListUrl = ListUrl;
        }

        public string ParentWebUrl { get; set; }

        public string ParentWebTitle { get; set; }

        public string Title { get; set; }

        public string ListUrl { get; set; }
    }
}
