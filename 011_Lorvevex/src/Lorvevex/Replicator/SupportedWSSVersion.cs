/*
 * Describes one WSS version and the SQL script names used to extend or revert its content, portal,
 * config and social databases. An instance is built in one of three ways: from a typed dataset
 * row, from a System.Version whose major number picks the WSS version number, or from an XML
 * element whose child nodes fill the public fields. Each property getter prefers the row when one
 * exists, copying the row value into the matching field before returning it, and otherwise returns
 * the field set by the constructor or its default. Supported also checks that the content extend
 * script is present as an embedded resource.
 */
using System;
using Brabefen.Replicator;
using System.Xml;

namespace Lorvevex.Replicator
{
    /// <summary>Contains the data for a supported WSS version.</summary>
    public class SupportedWSSVersion : DatabaseBaseObject
    {
        /// <summary>The supportted WSS version</summary>
        public bool _supported = false;
        /// <summary>
        /// Set at the end of Dispose so base disposal runs at most once, however many times Dispose
        /// is called.
        /// </summary>
        private bool _disposed;
        /// <summary>The WSSVersion</summary>
        public string _version = "";
        /// <summary>The FriendlyName</summary>
        public string _friendlyName = "";
        /// <summary>The Product</summary>
        public string _product = "";
        /// <summary>The WSSVersionNumber</summary>
        public int _WSSVersionNumber = 3;
        /// <summary>The MinReplicatorVersion</summary>
        public string _minReplicatorVersion = "3.1.0.0";

        /// <summary>The ContentDBExtendScript</summary>
        public string _contentDBExtendScript = "InstallToContentDB.sql";
        /// <summary>The ContentDBUnExtendScript</summary>
        public string _contentDBUnExtendScript = "UninstallFromContentDB.sql";
        /// <summary>The ContentDBExtendTouchUpScript</summary>
        public string _contentDBExtendTouchUpScript = "InstallToContentDB.sql";
        /// <summary>The ContentDBUnExtendTouchUpScript</summary>
        public string _contentDBUnExtendTouchUpScript = "UninstallFromContentDB.sql";

        /// <summary>The ContentDBPortalExtendScript</summary>
        public string _contentDBPortalExtendScript = "InstallToContentDBPortal.sql";
        /// <summary>The ContentDBPortalUnExtendScript</summary>
        public string _contentDBPortalUnExtendScript = "UninstallFromContentDBPortal.sql";

        /// <summary>The ConfigDBExtendScript</summary>
        public string _configDBExtendScript = "InstallToConfigDB.sql";
        /// <summary>The ConfigDBUnExtendScript</summary>
        public string _configDBUnExtendScript = "UninstallFromConfigDB.sql";

        /// <summary>The SocialDBExtendScript</summary>
        public string _socialDBExtendScript = "InstallFromSocialDB.sql";
        /// <summary>The SocialDBUnExtendScript</summary>
        public string _socialDBUnExtendScript = "UninstallFromSocialDB.sql";
 
        #region constructors and initialization

        /// <summary>
        /// Row-backed instance: the public fields keep their defaults until a property getter
        /// copies the row value into them.
        /// </summary>
        internal SupportedWSSVersion(BaseCollection ParentCollection, BusinessEntities.SupportedWSSVersionsDS.SupportedWSSVersionsRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        /// <summary>
        /// Passes no collection and no row to the base, so every getter falls back to the fields
        /// set here or to their defaults.
        /// </summary>
        internal SupportedWSSVersion(System.Version Version)
            : base(null, null, false)
        {
            // ToString keeps every defined component, so 14.0.4762.1000 becomes "14.0.4762.1000";
            // a null Version throws here.
            this._version = Version.ToString();
            // Only majors 6, 12, 14 and 15 change the number; any other major, such as 16, keeps
            // the default of 3.
            if ((Version.Major == 6))
            {
                this._WSSVersionNumber = 2;
            }
            else if ((Version.Major == 12))
            {
                this._WSSVersionNumber = 3;
            }
            else if ((Version.Major == 14))
            {
                this._WSSVersionNumber = 4;
            }
            else if ((Version.Major == 15))
            {
                // Major 15 stores 15 itself, so the values set here are 2, 3, 4 and 15.
                this._WSSVersionNumber = 15;
            }
            
        }
        /// <summary>
        /// Each element is read in its own try block, so a missing or malformed child node keeps
        /// that field's default instead of aborting the rest. A missing node makes SelectSingleNode
        /// return null, and the InnerText call then throws into the empty catch.
        /// </summary>
        internal SupportedWSSVersion(XmlElement WSSVersionElement)
            : base(null, null, false)
        {
            // The fields are filled in an order that does not matter, since no step reads a value
            // set by another.
            try
            {
                // The descendant axis matches the first element of that name at any depth below
                // WSSVersionElement, not only among direct children.
                this._version = WSSVersionElement.SelectSingleNode("descendant::Version").InnerText;
            }
            catch { }

            try
            {
                this._friendlyName = WSSVersionElement.SelectSingleNode("descendant::FriendlyName").InnerText;
            }
            catch { }

            try
            {
                this._product = WSSVersionElement.SelectSingleNode("descendant::Product").InnerText;
            }
            catch { }

            try
            {
                // Text that is not an integer makes Convert.ToInt32 throw, so "abc" leaves the
                // number at its default of 3.
                this._WSSVersionNumber = Convert.ToInt32(WSSVersionElement.SelectSingleNode("descendant::WSSVersionNumber").InnerText);
            }
            catch { }
            
            try
            {
                this._minReplicatorVersion = WSSVersionElement.SelectSingleNode("descendant::MinReplicatorVersion").InnerText;
            }
            catch { }

            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case; text such as
                // "yes" or "1" throws and leaves _supported false.
                this._supported = Convert.ToBoolean(WSSVersionElement.SelectSingleNode("descendant::Supported").InnerText);
            }
            catch { }

            try
            {
                // A present but empty node yields an empty InnerText, which replaces the default
                // script name; only a missing node keeps the default.
                this._contentDBExtendScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._contentDBUnExtendScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBUnExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._contentDBPortalExtendScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBPortalExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._contentDBPortalUnExtendScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBPortalUnExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._configDBExtendScript = WSSVersionElement.SelectSingleNode("descendant::ConfigDBExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._configDBUnExtendScript = WSSVersionElement.SelectSingleNode("descendant::ConfigDBUnExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._socialDBExtendScript = WSSVersionElement.SelectSingleNode("descendant::SocialDBExtendScript").InnerText;
            }
            catch { }

            try
            {
                this._socialDBUnExtendScript = WSSVersionElement.SelectSingleNode("descendant::SocialDBUnExtendScript").InnerText;
            }
            catch { }

            // The touch-up script names default to the same files as the main content scripts, so
            // an XML element without these nodes reuses those files.
            try
            {
                this._contentDBUnExtendTouchUpScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBUnExtendTouchUpScript").InnerText;
            }
            catch { }

            try
            {
                this._contentDBExtendTouchUpScript = WSSVersionElement.SelectSingleNode("descendant::ContentDBExtendTouchUpScript").InnerText;
            }
            catch { }


        }
        #endregion



        /// <summary>
        /// Hides the base Row and casts the base's row field to the typed SupportedWSSVersions row,
        /// so the getters can read its typed columns.
        /// </summary>
        internal new Lorvevex.Replicator.BusinessEntities.SupportedWSSVersionsDS.SupportedWSSVersionsRow Row
        {
            get { return (Lorvevex.Replicator.BusinessEntities.SupportedWSSVersionsDS.SupportedWSSVersionsRow)row; }
        }

        /// <summary>Current supported WSS version.</summary>
        public SupportedWSSVersion CurrentSupportedWSSVersion
        {
            get
            {
                // Returns the instance itself rather than a copy or a lookup.
                return this;
            }
        }

        /// <summary>
        /// overrides BaseObject.Dispose()
        /// </summary>
        /// <param name="Disposing"></param>
        protected override void Dispose(bool Disposing)
        {
            // The guard lets repeated Dispose calls reach base.Dispose once; the flag is set after
            // the block in either case.
            if (!this._disposed)
            {
                try
                {
                }
                finally
                {
                    // Placed in finally so base disposal still runs if anything is added to the
                    // try block and throws.
                    base.Dispose(Disposing);
                }
            }
            this._disposed = true;
        }

        /// <summary>Version of WSS</summary>
        public string Version
        {
            get
            {
                // Every getter below follows this pattern: with a row, the row value overwrites
                // the field and is returned, so the field then mirrors the row; without one, the
                // constructor's value or the default is returned.
                if (this.Row != null)
                    _version = this.Row.Version;
                return _version;
            }
        }

        /// <summary>FriendlyName of WSS</summary>
        public string FriendlyName
        {
            get
            {
                if (this.Row != null)
                    _friendlyName = this.Row.FriendlyName;
                return _friendlyName;
            }
        }

        /// <summary>Product of WSS</summary>
        public string Product
        {
            get
            {
                if (this.Row != null)
                    _product = this.Row.Product;
                return _product;
            }
        }

        /// <summary>MinReplicatorVersion of WSS</summary>
        public string MinReplicatorVersion
        {
            get
            {
                if (this.Row != null)
                    _minReplicatorVersion = this.Row.MinReplicatorVersion;
                return _minReplicatorVersion;
            }
        }

        /// <summary>WSSVersionNumber of WSS</summary>
        public int WSSVersionNumber
        {
            get
            {
                if (this.Row != null)
                    _WSSVersionNumber = this.Row.WSSVersionNumber;
                return _WSSVersionNumber;
            }
        }

        /// <summary>Supported for the current implementation.</summary>
        public bool Supported
        {
            get
            {
                if (this.Row != null)
                {
                    // Starts from the row's flag; the resource check below can only turn true into
                    // false, never false into true.
                    this._supported = this.Row.Supported;
                    try
                    {
                        // An empty or null script name skips the check, so the row's Supported
                        // value is returned unchanged.
                        if (this.Row.ContentDBExtendScript != null && this.Row.ContentDBExtendScript.Length > 0)
                        {
                            System.Reflection.Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                            // The resource name is the fixed prefix followed by the script name,
                            // so "InstallToContentDB.sql" is looked up as
                            // "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint.InstallToContentDB.sql".
                            string executable = "Brabefen.Replicator.Utilities.Databases.DBScripts.SharePoint." +
                                this.Row.ContentDBExtendScript;
                            // The lookup is in the executing assembly, so the script must be
                            // embedded in the assembly that contains this code.
                            System.IO.Stream scriptStream = thisExe.GetManifestResourceStream(executable);

                            // GetManifestResourceStream returns null when no resource has that
                            // exact name, which marks the version unsupported.
                            if (scriptStream == null) this._supported = false;
                        }
                    }
                    catch { _supported = false; }
                }
                // Without a row no resource check runs, so the result is the value read from XML,
                // or false when it was built from a System.Version.
                return this._supported;
            }
        }

        /// <summary>The scipt to transform content databae(s).</summary>
        public string ContentDBExtendScript
        {
            get
            {
                // Supported takes the resource name from this row column, so a row value with no
                // matching embedded resource makes the version unsupported.
                if (this.Row != null)
                    _contentDBExtendScript = this.Row.ContentDBExtendScript;
                return _contentDBExtendScript;
            }
        }

        /// <summary>returns the script to revert content database(s).</summary>
        public string ContentDBUnExtendScript
        {
            get
            {
                if (this.Row != null)
                    _contentDBUnExtendScript = this.Row.ContentDBUnExtendScript;
                return _contentDBUnExtendScript;
            }
        }

        /// <summary>Gets the ContentDBExtendTouchUpScript property.</summary>
        public string ContentDBExtendTouchUpScript
        {
            get
            {
                // Without a row this returns the XML value or its default, the same file as the
                // main content extend script.
                if (this.Row != null)
                    _contentDBExtendTouchUpScript = this.Row.ContentDBExtendTouchUpScript;
                return _contentDBExtendTouchUpScript;
            }
        }

        /// <summary>Gets the ContentDBUnExtendTouchUpScript property.</summary>
        public string ContentDBUnExtendTouchUpScript
        {
            get
            {
                // Without a row this falls back to the XML value or, like the extend touch-up
                // script, the main content script's default file.
                if (this.Row != null)
                    _contentDBUnExtendTouchUpScript = this.Row.ContentDBUnExtendTouchUpScript;
                return _contentDBUnExtendTouchUpScript;
            }
        }

        /// <summary>The scipt to transform content databae(s)Portal.</summary>
        public string ContentDBPortalExtendScript
        {
            get
            {
                if (this.Row != null)
                    _contentDBPortalExtendScript = this.Row.ContentDBPortalExtendScript;
                return _contentDBPortalExtendScript;
            }
        }

        /// <summary>returns the script to revert content database(s)Portal.</summary>
        public string ContentDBPortalUnExtendScript
        {
            get
            {
                if (this.Row != null)
                    _contentDBPortalUnExtendScript = this.Row.ContentDBPortalUnExtendScript;
                return _contentDBPortalUnExtendScript;
            }
        }

        /// <summary>The scipt to transform config database.</summary>
        public string ConfigDBExtendScript
        {
            get
            {
                if (this.Row != null)
                    _configDBExtendScript = this.Row.ConfigDBExtendScript;
                return _configDBExtendScript;
            }
        }

        /// <summary>The scipt to revert config database.</summary>
        public string ConfigDBUnExtendScript
        {
            get
            {
                if (this.Row != null)
                    _configDBUnExtendScript = this.Row.ConfigDBUnExtendScript;
                return _configDBUnExtendScript;
            }
        }

        /// <summary>The scipt to transform social database.</summary>
        public string SocialDBExtendScript
        {
            get
            {
                // Without a row this returns the XML value or the field's default name.
                if (this.Row != null)
                    _socialDBExtendScript = this.Row.SocialDBExtendScript;
                return _socialDBExtendScript;
            }
        }

        /// <summary>The scipt to revert social database.</summary>
        public string SocialDBUnExtendScript
        {
            get
            {
                // Like the other script getters, reading this property with a row present
                // overwrites the field that the XML constructor may have set.
                if (this.Row != null)
                    _socialDBUnExtendScript = this.Row.SocialDBUnExtendScript;
                return _socialDBUnExtendScript;
            }
        }
    }
}
