/*
 * Serializable name, value and enabled triple for one event setting, written as an element whose
 * Name and Enabled are attributes and whose Value is the element's text.
 */
using System;
using System.Xml.Serialization;

namespace Lorvevex.Replicator.Utilities.Settings
{
	[Serializable]
	public class EventSetting
	{
		private string _Name = string.Empty;
		/// <summary>
		/// Defaults to false, so an element without an Enabled attribute deserializes as disabled.
		/// </summary>
		private bool _Enabled = false;
        private string _Value = string.Empty;

		/// <summary>
		/// XmlSerializer needs this parameterless constructor; fields keep their empty or false
		/// defaults unless the XML supplies them.
		/// </summary>
		public EventSetting() { }
		public EventSetting(string Name, string Value, bool Enabled)
		{
			_Name = Name;
			_Value = Value;
			_Enabled = Enabled;
		}

        [XmlAttribute()]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }

        [XmlText()]
        public string Value
        {
            get
            {
                return this._Value;
            }
            set
            {
                this._Value = value;
            }
        }

        [XmlAttribute()]
        public bool Enabled
        {
            get
            {
                return this._Enabled;
            }
            set
            {
                this._Enabled = value;
            }
        }
    }
}
