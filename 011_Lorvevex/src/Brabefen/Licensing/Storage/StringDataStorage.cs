using System;
using System.Configuration;

namespace Brabefen.Licensing.Storage
{
    /// <summary>
    /// Licensing settings kept as strings. When built to read the configuration, each value is the
    /// application setting (appSettings) named "Brabefen.Licensing." followed by the setting name;
    /// otherwise no setting has a value.
    /// </summary>
    public class StringDataStorage
    {
        private const string SETTING_PREFIX = "Brabefen.Licensing.";

        private readonly bool _readConfiguration;

        public StringDataStorage(bool readConfiguration)
        {
            this._readConfiguration = readConfiguration;
        }

        /// <summary>
        /// Returns the value stored under the name, or null when there is none.
        /// </summary>
        public string GetValue(string name)
        {
            if (!this._readConfiguration)
            {
                return null;
            }
            string value = ConfigurationManager.AppSettings[SETTING_PREFIX + name];
            return String.IsNullOrEmpty(value) ? null : value;
        }
    }
}
