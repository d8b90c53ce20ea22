/*
 * Keeps the farm's licence state for the replicator: the key, tier, usage, quotas for servers,
 * admins and data, expiry dates, the evaluation window and a table of per-feature switches. Every
 * activation path (a direct call to the licence service, a one-time SharePoint timer job that
 * leaves a serialized reply in a farm property, or an offline reply file) passes the reply to
 * SaveLicenseAndValidate. That method refuses to replace one trial key with another, copies the
 * reply into the fields, then runs the subclass's ValidateLicence. Tier flags are worked out from
 * Type and Usage and cached in non-serialized fields until the key changes or ClearLicenseChecks
 * runs. Subclasses supply the evaluation keys, the install-date file name and the final
 * validation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Brabefen.Replicator;
using Brabefen.Licensing;
using Brabefen.Replicator.Utilities;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Licensing.Storage;
using Brabefen.Licensing.LicenseServer.Service;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using System.Reflection;
using System.ServiceProcess;
using System.Net.Sockets;
using Lorvevex.Replicator.Features;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;

namespace Lorvevex.Common
{
    using Lorvevex.Replicator;
    using Replicator = Lorvevex.Replicator.Replicator;
    using Server = Brabefen.Licensing.LicenseServer.Server;

    /// <summary>
    /// Binary-serializable. The cached tier flags carry NonSerialized, so a deserialized copy has
    /// all of them false and works each tier out again on first read.
    /// </summary>
    [Serializable]
    public abstract class LorvevexLicense : IDisposable
    {
        /// <summary>
        /// Display name for the AllowGenerationLegacyPackages feature in LoadLicenseFeatures; every
        /// other feature takes its name from ResourceText.
        /// </summary>
        const string ALLOW_BINARY_PACKAGE_GENERATION = "Allow Binary Package Generation";
		/// <summary>
		/// Validate reads -1 in the licensed admin, server and data counts as "no limit"; the
		/// fields below also start at -1.
		/// </summary>
		protected const int _UNLIMITED_VALUE = -1;

		/// <summary>
		/// Product tier, read from the "licensetype" custom field by name through Enum.Parse. The
		/// values run from Enterprise = 0 up by one in declared order. SaveLicense stores
		/// StandardPlus as Standard.
		/// </summary>
		public enum LicenseType
		{
			Enterprise = 0,
			StandardPlus,
			Standard,
			BasicPlus,
			Basic,
			Runtime,
			Unlicensed,
            Express,
            CrossDomain
		};
		/// <summary>
		/// Either satisfies both the production and the non-production checks, provided some tier
		/// flag is true.
		/// </summary>
		public enum LicenseUsage
		{
			NonProduction = 0,
			Production = 1,
			Either = 2
		}

		/// <summary>
		/// Static, so every instance shares one impersonator. The Impersonator property creates it
		/// lazily, and Dispose on any instance disposes it and clears it for all of them.
		/// </summary>
		[NonSerialized]
		private static Impersonator _impersonator;
		/// <summary>
		/// Engine thread limit. It stays 10 until LoadLicenseFeatures reads
		/// "maxnumberofenginethreads" from the reply's custom fields.
		/// </summary>
		private int _numberOfAvailableThreads = 10; 
		/// <summary>
		/// Starts true, so a new instance counts as changed. The key and evaluation window setters
		/// and the activation methods set it again; only setClean clears it.
		/// </summary>
		private bool _dirty = true;
		/// <summary>
		/// MinValue means the install date has not been loaded yet; InstallDate then reads or
		/// creates the date file.
		/// </summary>
		private DateTime _installDate = DateTime.MinValue;
		/// <summary>
		/// The activation methods take int.MinValue as "no version" and convert the key through the
		/// server. The constructor sets it to 2.
		/// </summary>
		private int _licenseVersionNumber = int.MinValue;
		private DateTime _licenseExpiration = DateTime.MinValue;
		private DateTime _maintenanceExpiration = DateTime.MinValue;
		/// <summary>
		/// IsOfflineKey reports true for any positive value, so a fresh instance with 30 counts as
		/// offline. Validate checks only for int.MaxValue.
		/// </summary>
		private int _offlineRevalidationDays = 30;
		private LicenseType _licenseType = LicenseType.Unlicensed;
		private LicenseUsage _licenseUsage = LicenseUsage.Either;
		/// <summary>
		/// When empty, the ServerID getter fills it from the local farm's id.
		/// </summary>
		private string _serverID = String.Empty;
		/// <summary>
		/// With these -1 defaults, Validate's quota checks pass until a server reply supplies real
		/// counts.
		/// </summary>
		private int _licensedServers = -1;
		private int _usedServers = -1;
		private int _activatedServersInFarm = -1;
		private int _licensedAdmins = -1;
		private int _usedAdmins = -1;
		private long _licensedData = -1;
		private long _usedData = -1;
		private string _adminAccount = String.Empty;
		private string _licenselastUpdateTimeError = String.Empty;
		private string _maxAllowedSetupVersion = String.Empty;       
		private string _customerName = string.Empty;
		private string _contactName = string.Empty;
		private string _contactEmail = string.Empty;
		private string _licenseKey = "";
		/// <summary>
		/// Length of the evaluation in days. The LicenseKey setter resets it to 15, then lengthens
		/// it when the key matches one of the subclass's evaluation keys.
		/// </summary>
		private int _evalWindow = 15;

		/// <summary>
		/// Each "Checked" flag tells whether its partner holds a computed tier result. The tier
		/// getters fill them; ClearLicenseChecks and the LicenseKey setter reset them.
		/// </summary>
		[NonSerialized]
		private bool _nonProductionLicenseChecked = false;
		[NonSerialized]
		private bool _nonProductionLicense = false;
		[NonSerialized]
		private bool _ProductionLicenseChecked = false;
		[NonSerialized]
		private bool _ProductionLicense = false;
		[NonSerialized]
		private bool _basicLicenseChecked = false;
		[NonSerialized]
		private bool _basicLicense = false;
		[NonSerialized]
		private bool _standardLicenseChecked = false;
		[NonSerialized]
		private bool _standardLicense = false;
		[NonSerialized]
		private bool _expressedLicenseChecked = false;
		[NonSerialized]
		private bool _expressLicense = false;
		[NonSerialized]
		private bool _runtimeLicenseChecked = false;
		[NonSerialized]
		private bool _runttimeLicense = false;
		[NonSerialized]
		private bool _enterpriseLicenseChecked = false;
		[NonSerialized]
		private bool _enterpriseLicense = false;
		[NonSerialized]
		private bool _basicPlusLicenseChecked = false;
		[NonSerialized]
		private bool _basicPlusLicense = false;
        [NonSerialized]
        private bool _crossDomainLicenseChecked = false;
        [NonSerialized]
        private bool _crossDomainLicense = false;

		/// <summary>
		/// Filled by LoadLicenseFeatures from the reply's custom fields and serialized with the
		/// license. IsEnabledFeature reads it.
		/// </summary>
		private Dictionary<LicenseFeatureType, LicenseFeature> _licenseFeatures = new Dictionary<LicenseFeatureType, LicenseFeature>();
		/// <summary>
		/// Status, term and expiry come from the server reply in SaveLicense. isLicensedInternal
		/// and IsEvaluationLicensed combine them.
		/// </summary>
		private LicenseStatus _status;
		private Brabefen.Licensing.LicenseServer.Service.LicenseType _licenseTerm;
		private DateTime _licenseLastUpdatedTimeDT;

		/// <summary>
		/// The LicenseKey setter compares the numbered keys with the entered key, uppercased and
		/// with its first character removed, to choose the evaluation window.
		/// </summary>
		protected abstract string LicenseKeyFull { get; }
		protected abstract string LicenseKey30 { get; }
		protected abstract string LicenseKey60 { get; }
		protected abstract string LicenseKey90 { get; }
		protected abstract string LicenseKey120 { get; }
		protected abstract string LicenseKey180 { get; }
		protected abstract string LicenseKey210 { get; }
		protected abstract string LicenseKey240 { get; }
		protected abstract string LicenseKey300 { get; }
		protected abstract string LicenseKey365 { get; }
		/// <summary>
		/// File name of the stored install date, looked up under the system directory first and
		/// then under a fixed Program Files folder.
		/// </summary>
		protected abstract string InstallDateFile { get; }
		/// <summary>
		/// Last step of SaveLicenseAndValidate. It gets this instance after the reply fields have
		/// been copied in, along with the farm id and the caller's disableReplicator flag.
		/// </summary>
		protected abstract void ValidateLicence(LorvevexLicense license, Guid farmID, bool disableReplicator);
				
		/// <summary>
		/// Reading InstallDate here reads or creates the date file when the object is built, so the
		/// first construction on a machine records the date. The subclass's InstallDateFile
		/// override runs before the subclass constructor body, so it must not depend on anything
		/// that body sets.
		/// </summary>
		internal LorvevexLicense()
		{
			DateTime tmp = InstallDate;
			LicenseVersionNumber = 2;
		}

        /// <summary>
        /// Resets all nine Checked flags so the next read of each tier works it out again from Type
        /// and Usage. Call it after setting Type or Usage directly, because those setters leave the
        /// caches alone.
        /// </summary>
        public void ClearLicenseChecks()
        {
            this._basicLicenseChecked = false;
            this._basicPlusLicenseChecked = false;
            this._standardLicenseChecked = false;
            this._expressedLicenseChecked = false;
            this._enterpriseLicenseChecked = false;
            this._runtimeLicenseChecked = false;
            this._nonProductionLicenseChecked = false;
            this._ProductionLicenseChecked = false;
            this._crossDomainLicenseChecked = false;
        }

		/// <summary>
		/// Created on first use around the anonymous Windows identity. createDateFile and
		/// openDateFile use it to impersonate the admin account during file access.
		/// </summary>
		internal static Impersonator Impersonator
		{
			get
			{
				if (_impersonator == null)
				{
					_impersonator = new Impersonator(WindowsIdentity.GetAnonymous());
				}
				return _impersonator;
			}
		}
        
		internal int NumberOfAvailableThreads
		{
			get { return this._numberOfAvailableThreads; }
		}

		public bool IsDirty
		{
			get { return this._dirty; }
		}

		/// <summary>
		/// IsDirty stays true until this runs; no other member clears it.
		/// </summary>
		internal void setClean()
		{
			this._dirty = false;
		}

		/// <summary>
		/// Loaded once per instance. getInstallDate falls back to the current time when neither
		/// date file can be read or written.
		/// </summary>
		public DateTime InstallDate
		{
			get
			{
				if (this._installDate == DateTime.MinValue)
				{
					this._installDate = getInstallDate();
				}
				return this._installDate;
			}
		}

		/// <summary>
		/// Install date plus the evaluation window. For example, with a 30-day evaluation key and
		/// an install on day D, the result is D + 30; with any other key it is D + 15.
		/// </summary>
		public DateTime ExpiryDate
		{
			get
			{
				return InstallDate.AddDays(this._evalWindow);
			}
		}

		/// <summary>
		/// True when any tier flag is true and Usage is NonProduction or Either. For example, Type
		/// Basic with Usage Production gives false, while Usage Either gives true. The result is
		/// cached until the checks are cleared.
		/// </summary>
		public virtual bool NonProductionLicense
		{
			get
			{
				if (!this._nonProductionLicenseChecked)
				{
					this._nonProductionLicense = (this.BasicLicense || this.StandardLicense || this.ExpressLicense || this.EnterpriseLicense || this.BasicPlusLicense || this.CrossDomainLicense || this.RuntimeLicense)
                        && (this.Usage == LicenseUsage.NonProduction || this.Usage == LicenseUsage.Either);
					this._nonProductionLicenseChecked = true;
				}
				return this._nonProductionLicense;
			}
		}

		/// <summary>
		/// Mirror of NonProductionLicense for Production or Either. An Unlicensed type makes every
		/// tier flag false, so both properties return false.
		/// </summary>
		public virtual bool ProductionLicense
		{
			get
			{
				if (!this._ProductionLicenseChecked)
				{
					this._ProductionLicense = (this.BasicLicense || this.StandardLicense || this.ExpressLicense || this.EnterpriseLicense || this.BasicPlusLicense || this.CrossDomainLicense || this.RuntimeLicense)
						&& (this.Usage == LicenseUsage.Production || this.Usage == LicenseUsage.Either);
					this._ProductionLicenseChecked = true;
				}
				return this._ProductionLicense;
			}
		}

		/// <summary>
		/// True only when Type is exactly Basic.
		/// </summary>
		public virtual bool BasicLicense
		{
			get
			{
				if (!this._basicLicenseChecked)
				{
					this._basicLicense = false;
					if (!this._basicLicense)
					{
						this._basicLicense = (this.Type == LicenseType.Basic);
					}
					this._basicLicenseChecked = true;
				}
				return this._basicLicense;
			}
		}

		/// <summary>
		/// True for both Standard and StandardPlus. SaveLicense already stores StandardPlus as
		/// Standard.
		/// </summary>
		public virtual bool StandardLicense
		{
			get
			{
				if (!this._standardLicenseChecked)
				{
					this._standardLicense = false;
					if (!this._standardLicense)
					{
						this._standardLicense = (this.Type == LicenseType.Standard || this.Type == LicenseType.StandardPlus);
					}
					this._standardLicenseChecked = true;
				}
				return this._standardLicense;
			}
		}

		/// <summary>
		/// Kept for older callers and simply returns StandardLicense.
		/// </summary>
		[Obsolete]
		public virtual bool StandardPlusLicense
		{
			get
			{
				return StandardLicense;
			}
		}

		/// <summary>
		/// On the first read after the checks are cleared, it sets the cached flag from Type ==
		/// Express unless the flag is already true.
		/// </summary>
		public virtual bool ExpressLicense
		{
			get
			{
				if (!this._expressedLicenseChecked)
				{
					if (!this._expressLicense)
					{
						this._expressLicense = (this.Type == LicenseType.Express);
					}
					this._expressedLicenseChecked = true;
				}
				return this._expressLicense;
			}
		}

		/// <summary>
		/// True only when Type is Runtime. Runtime also makes EnterpriseLicense and
		/// CrossDomainLicense true.
		/// </summary>
		public virtual bool RuntimeLicense
		{
			get
			{
				if (!this._runtimeLicenseChecked)
				{
					this._runttimeLicense = false;
					if (!this._runttimeLicense)
					{
						this._runttimeLicense = (this.Type == LicenseType.Runtime);
					}
					this._runtimeLicenseChecked = true;
				}
				return this._runttimeLicense;
			}
		}

		/// <summary>
		/// True for Enterprise and for Runtime, so a Runtime license passes every Enterprise test.
		/// </summary>
		public virtual bool EnterpriseLicense
		{
			get
			{
				if (!this._enterpriseLicenseChecked)
				{
					this._enterpriseLicense = false;
					if (!this._enterpriseLicense)
					{
						this._enterpriseLicense = (this.Type == LicenseType.Enterprise || this.Type == LicenseType.Runtime);
					}
					this._enterpriseLicenseChecked = true;
				}
				return this._enterpriseLicense;
			}
		}

		/// <summary>
		/// Drops the key's first character, then reads the characters at positions 3 and 5 of what
		/// remains as single hex digits. It returns true when they sum to 10. A short key or a
		/// non-hex character gives false through the empty catches.
		/// </summary>
		private bool enterpriseLicenseInternal
		{
			get
			{
				bool b = false;
				string keyNoDash;
				try
				{
					keyNoDash = _licenseKey.ToUpper().Substring(1, _licenseKey.Length - 1);
                    
				}
				catch
				{
					keyNoDash = "";
				}
				try
				{
					int iva = -1, ivb = -1;
					iva = Int32.Parse(keyNoDash.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);
					ivb = Int32.Parse(keyNoDash.Substring(5, 1), System.Globalization.NumberStyles.HexNumber);
                    b = ((iva + ivb) == 10 ? true : false);
				}
				catch { }
				return b;
			}
		}

		public virtual bool BasicPlusLicense
		{
			get
			{
				if (!this._basicPlusLicenseChecked)
				{
					this._basicPlusLicense = false;
					if (!this._basicPlusLicense)
					{
						this._basicPlusLicense = (this.Type == LicenseType.BasicPlus);
					}
					this._basicPlusLicenseChecked = true;
				}
				return this._basicPlusLicense;
			}
		}
		/// <summary>
		/// True for CrossDomain and for Runtime.
		/// </summary>
		public virtual bool CrossDomainLicense
		{
			get
			{
				if (!this._crossDomainLicenseChecked)
				{
					this._crossDomainLicense = false;
					if (!this._crossDomainLicense)
					{
						this._crossDomainLicense = (this.Type == LicenseType.CrossDomain || this.Type == LicenseType.Runtime);
					}
					this._crossDomainLicenseChecked = true;
				}
				return this._crossDomainLicense;
			}
		}

		public int LicenseVersionNumber
		{
			get { return this._licenseVersionNumber; }
			internal set { this._licenseVersionNumber = value; }
		}

		/// <summary>
		/// Checks in order: Disabled status gives the disabled text; an expiry earlier than the
		/// current UTC time gives the expiry text; otherwise the status enum name. For example,
		/// status OK with a past expiry returns the expiry text even for a paid term.
		/// </summary>
		public string LicenseStatusAsString
		{
			get
			{
				if (LicenseStatus == Brabefen.Licensing.LicenseServer.Service.LicenseStatus.Disabled)
				{
					return ResourceText.GetString("LICENSE_INVALID_DISABLED");
				}
				else if (LicenseExpiration < DateTime.Now.ToUniversalTime())
				{
                    return ResourceText.GetString("LICENSE_INVALID_TRIAL_EXPIRY");
				}
				else
				{
                    return LicenseStatus.ToString();
				}
			}
		}

		public Brabefen.Licensing.LicenseServer.Service.LicenseStatus LicenseStatus
		{
			get { return this._status; }
			internal set { this._status = value; }
		}

		/// <summary>
		/// Enum name of the term. NotApplicable is the value IsEvaluationLicensed treats as a
		/// trial.
		/// </summary>
		public string LicenseTermAsString
		{
			get { return LicenseTerm.ToString(); }
		}

		public Brabefen.Licensing.LicenseServer.Service.LicenseType LicenseTerm
		{
			get { return this._licenseTerm; }
			internal set { this._licenseTerm = value; }
		}

		public DateTime LicenseExpiration
		{
			get { return this._licenseExpiration; }
			internal set { this._licenseExpiration = value; }
		}

		public DateTime MaintenanceExpiration
		{
			get { return this._maintenanceExpiration; }
			internal set { this._maintenanceExpiration = value; }
		}

		public int OfflineRevalidationDays
		{
			get { return this._offlineRevalidationDays; }
			internal set { this._offlineRevalidationDays = value; }
		}

		public LicenseType Type
		{
			get { return this._licenseType; }
			internal set { this._licenseType = value; }
		}

		/// <summary>
		/// True for any positive value, including the default of 30. A server value of 0 or a
		/// negative value gives false.
		/// </summary>
		public bool IsOfflineKey()
		{
			if (OfflineRevalidationDays > 0)
				return true;
			return false;
		}

		public LicenseUsage Usage
		{
			get { return this._licenseUsage; }
			internal set { this._licenseUsage = value; }
		}

		/// <summary>
		/// Filled lazily from the local farm id the first time it is empty. SaveLicense overwrites
		/// it with the reply's Server value, and Validate compares it by ordinal comparison.
		/// </summary>
		public string ServerID
		{
			get
			{
				if (String.IsNullOrEmpty(this._serverID))
				{
					_serverID = SPFarm.Local.Id.ToString();
				}
				return this._serverID;
			}
			internal set
			{
				this._serverID = value;
			}
		}

		/// <summary>
		/// Kept for older callers and returns LicensedServers.
		/// </summary>
		[Obsolete]
		public int NumberOfFrontEndLicenses
		{  
			get { return LicensedServers; }
		}

		public int LicensedServers
		{
			get { return this._licensedServers; }
			internal set { this._licensedServers = value; }
		}

		public int UsedServers
		{
			get { return this._usedServers; }
			internal set { this._usedServers = value; }
		}

		public int ActivatedServersInFarm
		{
			get { return this._activatedServersInFarm; }
			internal set { this._activatedServersInFarm = value; }
		}
		
		public int LicensedAdmins
		{
			get { return this._licensedAdmins; }
			internal set { this._licensedAdmins = value; }
		}

		public int UsedAdmins
		{
			get { return this._usedAdmins; }
			internal set { this._usedAdmins = value; }
		}

		public long LicensedData
		{
			get { return this._licensedData; }
			internal set { this._licensedData = value; }
		}

		public long UsedData
		{
			get { return this._usedData; }
			internal set { this._usedData = value; }
		}

		public string AdminAccount
		{
			get { return this._adminAccount; }
			internal set { this._adminAccount = value; }
		}

		/// <summary>
		/// An unset value is replaced, and kept, by SqlDateTime.MinValue, the smallest value SQL
		/// Server's datetime type accepts. The activation methods set the real time.
		/// </summary>
		public DateTime LicenseLastUpdatedTime
		{
			get
			{
				if (this._licenseLastUpdatedTimeDT == DateTime.MinValue)
				{
					LorvevexLicense c = this;
					DateTime v = SqlDateTime.MinValue.Value;
					c._licenseLastUpdatedTimeDT = v;
				}
				return this._licenseLastUpdatedTimeDT;
			}
			internal set { this._licenseLastUpdatedTimeDT = value; }
		}

		/// <summary>
		/// An empty value is replaced by DateTime.MinValue formatted with the current culture, so
		/// the getter never returns an empty string.
		/// </summary>
		public string LicenselastUpdateTimeError
		{
			get
			{
				if (String.IsNullOrEmpty(this._licenselastUpdateTimeError))
				{
					LorvevexLicense c = this;
					DateTime v = DateTime.MinValue;
					c._licenselastUpdateTimeError = v.ToString();
				}
				return this._licenselastUpdateTimeError;
			}
			internal set { this._licenselastUpdateTimeError = value; }
		}	

		public string MaxAllowedSetupVersion
		{
			get { return this._maxAllowedSetupVersion; }
			internal set { this._maxAllowedSetupVersion = value; }
		}


		/// <summary>
		/// These contact setters are public and do not set the dirty flag, unlike the key and
		/// evaluation window setters.
		/// </summary>
		public string CustomerName
		{
			get { return this._customerName; }
			set { this._customerName = value; }
		}

		public string ContactName
		{
			get { return this._contactName; }
			set { this._contactName = value; }
		}

		public string ContactEmail
		{
			get { return this._contactEmail; }
			set { this._contactEmail = value; }
		}

		/// <summary>
		/// Builds a display string: tier text from resources, then an evaluation or plain suffix,
		/// then the usage. Unlicensed returns "Unlicensed" and any tier not listed, StandardPlus
		/// included, returns "Licensed", both with no suffixes. For example, Standard on a trial
		/// term with Either gives the standard text + " Evaluation License. (Production/Non
		/// Production)".
		/// </summary>
		public override string ToString()
		{
			string n = string.Empty;
			switch (this.Type)
			{
				case LicenseType.Basic:
					n = ResourceText.GetString("BASIC_LISENSE_ENUM");
					break;

				case LicenseType.BasicPlus:
					n = ResourceText.GetString("BASICPLUS_LCNSE_ENUM");
					break;

				case LicenseType.Runtime:
					n = ResourceText.GetString("RUNTIME_LICENSE_ENUM");
					break;

				case LicenseType.Enterprise:
					n = ResourceText.GetString("ENTERPRISE_LCNSE_ENUM");
					break;

				case LicenseType.Standard:
					n = ResourceText.GetString("STANDARD_LICENSE_ENUM");
					break;

                case LicenseType.Express:
                    n = ResourceText.GetString("EXPRESS_LICENSE_ENUM");
                    break;
                case LicenseType.CrossDomain:
                    n = ResourceText.GetString("CROSSDOMAIN_LCNSE_ENUM");
                    break;

				case LicenseType.Unlicensed:
					return "Unlicensed";
				default:
					return "Licensed";
			}

            // IsEvaluationLicensed requires OK status, a NotApplicable term and no expiry, so an
            // expired trial gets the plain "." suffix.
            if (this.IsEvaluationLicensed)
                n = n + " Evaluation License.";
            else
				n = n + ".";
            
			switch (this.Usage)
			{
				case LicenseUsage.NonProduction:
					n = n + " (Non Production)";
					break;
				case LicenseUsage.Production:
					n = n + " (Production)";
					break;
				case LicenseUsage.Either:
					n = n + " (Production/Non Production)";
					break;
			}
			return n;
		}

		/// <summary>
		/// Setting a key clears every tier cache, marks the instance dirty and resets the
		/// evaluation window to 15 before storing the new value. A null value is stored, then
		/// throws NullReferenceException when its Length is read.
		/// </summary>
		public string LicenseKey
		{

			get { return this._licenseKey; }
			set
			{

				this._runtimeLicenseChecked = false;
				this._basicLicenseChecked = false;
				this._basicPlusLicenseChecked = false;
				this._standardLicenseChecked = false;
				this._expressedLicenseChecked = false;
				this._enterpriseLicenseChecked = false;
				this._nonProductionLicenseChecked = false;
				this._ProductionLicenseChecked = false;
                this._crossDomainLicenseChecked = false;
				this._dirty = true;

				this._evalWindow = 15;

				this._licenseKey = value;
				if (value.Length > 0)
				{
					// The value is uppercased and its first character dropped before comparing;
					// for example "a-bc" becomes "-BC". The first matching evaluation key decides
					// the window, and no match leaves 15.
					string withoutDashes = value.ToUpper().Substring(1, value.Length - 1);

					if (withoutDashes == LicenseKey30)
					{
						this._evalWindow = 30;
					}
					else if (withoutDashes == LicenseKey60)
					{
						this._evalWindow = 60;
					}
					else if (withoutDashes == LicenseKey90)
					{
						this._evalWindow = 90;
					}
					else if (withoutDashes == LicenseKey120)
					{
						this._evalWindow = 120;
					}
					else if (withoutDashes == LicenseKey180)
					{
						this._evalWindow = 180;
					}
					else if (withoutDashes == LicenseKey210)
					{
						this._evalWindow = 210;
					}
					else if (withoutDashes == LicenseKey240)
					{
						this._evalWindow = 240;
					}
					else if (withoutDashes == LicenseKey300)
					{
						this._evalWindow = 300;
					}
					else if (withoutDashes == LicenseKey365)
					{
						this._evalWindow = 365;
					}
				}
			}
		}


		/// <summary>
		/// Splits the stored key on "-" and keeps empty entries, so "A--B" gives three parts. A
		/// null key gives an empty array.
		/// </summary>
		public string[] LicenseKeyParts
		{
			get 
            {
                return this._licenseKey != null ? this._licenseKey.Split(new string[] { "-" }, StringSplitOptions.None) : new string[0];
			}
			set
			{
				// Exactly five parts are required; any other count throws with the invalid-key
				// text.
				if (value.Length != 5)
					throw new Exception(ResourceText.GetString("INVALID_LCNSE_KEY"));

				// Appends "-" after each part and then removes the last character. For example
				// {"A","B","C","D","E"} becomes "A-B-C-D-E", which goes through the LicenseKey
				// setter so the caches and evaluation window are updated.
				StringBuilder sb = new StringBuilder();
				foreach (string ss in value)
				{
					sb = sb.Append((ss + "-"));
				}
				sb = sb.Remove((sb.Length - 1), 1);
				LicenseKey = sb.ToString();
			}
		}

		/// <summary>
		/// Setting the window marks the instance dirty. A later LicenseKey assignment resets it, so
		/// set the window after the key.
		/// </summary>
		public int EvaluationWindow
		{
			get { return this._evalWindow; }
			set
			{
				this._dirty = true;
				this._evalWindow = value;
			}
		}


		/// <summary>
		/// Overwrites or creates the file with the current local time, serialized by
		/// BinaryFormatter, and returns that time. Impersonation is reverted in finally even when
		/// the write fails; exceptions reach getInstallDate.
		/// </summary>
		protected DateTime createDateFile(string Path)
		{
			DateTime result = DateTime.Now;

			IFormatter formatter = new BinaryFormatter();
			FileStream stream = null;
			try
			{
				Impersonator.ImpersonateAdmin();
				stream = new FileStream(Path, FileMode.Create);
				formatter.Serialize(stream, result);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
				Impersonator.RevertToPreviousIdentity();
			}

			return result;
		}

		/// <summary>
		/// Reads the stored DateTime through a binder that accepts only DateTime. A missing file,
		/// an unreadable stream or any other type name throws after impersonation is reverted.
		/// </summary>
		protected DateTime openDateFile(string Path)
		{
			DateTime result = DateTime.Now;

			IFormatter formatter = new BinaryFormatter();
			formatter.Binder = new DateTimeOnlyBinder();
			FileStream stream = null;
			try
			{
				Impersonator.ImpersonateAdmin();
				stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
				result = (DateTime)formatter.Deserialize(stream);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
				Impersonator.RevertToPreviousIdentity();
			}

			return result;
		}

		/// <summary>
		/// Makes deserialization of the date file fail with a SerializationException for any type
		/// other than DateTime.
		/// </summary>
		private sealed class DateTimeOnlyBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(DateTime).FullName)
				{
					return typeof(DateTime);
				}
				throw new SerializationException("Unexpected type in install date file.");
			}
		}

		/// <summary>
		/// Tries the system directory first, creating the file when it is absent and reading it
		/// otherwise. Any failure switches to the fixed Program Files path, where errors are
		/// swallowed. If both fail, the result is the current time and nothing is stored, so each
		/// new instance then sees a fresh install date.
		/// </summary>
		protected DateTime getInstallDate()
		{
			string path = Environment.SystemDirectory + @"\" + this.InstallDateFile;
			DateTime date = DateTime.Now;

			bool failed = false;
			if (!File.Exists(path))
			{
				try
				{
					date = createDateFile(path);
				}
				catch
				{
					failed = true;
				}
			}
			else
			{
				try
				{
					date = openDateFile(path);
				}
				catch
				{
					failed = true;
				}
			}

			if (failed)
			{
				// Fallback location, used only after the system directory attempt has thrown.
				path = @"c:\program Files\Lorvevex\" + this.InstallDateFile;
				if (!File.Exists(path))
				{
					try
					{
						date = createDateFile(path);
					}
					catch
					{
					}
				}
				else
				{
					try
					{
						date = openDateFile(path);
					}
					catch
					{
					}
				}

			}

			return date;
		}

		/// <summary>
		/// Paid-license check: OK status, a term other than NotApplicable, and the current UTC time
		/// not past the expiration. IsEvaluationLicensed is the same test with the term condition
		/// reversed, so the two are never true together.
		/// </summary>
		protected bool isLicensedInternal
		{
			get 
            {
                return this.LicenseStatus == LicenseStatus.OK
                    && this.LicenseTerm != Brabefen.Licensing.LicenseServer.Service.LicenseType.NotApplicable
					&& DateTime.UtcNow <= this.LicenseExpiration;
			}
		}

		/// <summary>
		/// Looks only at the term, so an expired or disabled paid license still reports true here.
		/// </summary>
		public bool IsNonEvalLicense
		{
			get { 
                if(this.LicenseTerm != Brabefen.Licensing.LicenseServer.Service.LicenseType.NotApplicable)
                    return true;
                else
                {
                    return false;
                } 
            }
		}

		/// <summary>
		/// Equivalent to OK status and not expired, whatever the term. For example, OK with a
		/// NotApplicable term and a future expiry is licensed through the evaluation branch.
		/// </summary>
		public bool IsLicensed
		{
			get { return this.isLicensedInternal || this.IsEvaluationLicensed; }
		}

		public bool IsEvaluationLicensed
		{
			get 
            {
                return this.LicenseStatus == LicenseStatus.OK
                    && this.LicenseTerm == Brabefen.Licensing.LicenseServer.Service.LicenseType.NotApplicable
					&& DateTime.UtcNow <= this.LicenseExpiration;
			}
		}

		/// <summary>
		/// Online activation: builds a client for the licence service, converts old keys, sends a
		/// request built with online set to true and hands the reply to SaveLicenseAndValidate.
		/// LicenseLastUpdatedTime is stamped only after UpdateLicense returns. Every exception, not
		/// only InvalidLicenseException, reaches the caller, and a null reply saves nothing.
		/// </summary>
		public void ActivateOnline(string licenseKey, Guid farmID, string adminAccount, bool disableReplicator)
		{


			this._dirty = true;


			ServerProxySettings serverProxySettings = new ServerProxySettings(new StringDataStorage(true));

			string url = string.Empty;


			url = "https://license.vendor.example/license/licenseservice.asmx";

			Server server = new Server(url, "LICENSE_SERVICE_USER", "LICENSE_SERVICE_PASSWORD", serverProxySettings);

			if (!String.IsNullOrEmpty(licenseKey))
			{
				// A key is sent to ConvertOldKey when no version is set or when it does not start
				// with the decimal text of the SharePointReplicator product code.
				if (this.LicenseVersionNumber == int.MinValue || !licenseKey.StartsWith(((int)ProductCode.SharePointReplicator).ToString()))
				{
					licenseKey = server.ConvertOldKey(licenseKey);
				}
			}

			LicenseInfoResponse licenseResponse = null;
			// GetLicenseInfoRequest throws ReplicatorException when the used-data total cannot be
			// computed, before any server call is made.
			LicenseInfoRequest req = GetLicenseInfoRequest(licenseKey, farmID, adminAccount, true);

			try
			{
				licenseResponse = server.UpdateLicense(req);
				this.LicenseLastUpdatedTime = DateTime.Now;
			}
			catch (InvalidLicenseException)
			{
				throw;
			}

			if (licenseResponse != null)
			{
				try
				{
					this.SaveLicenseAndValidate(licenseResponse, farmID, disableReplicator);
				}
				catch (InvalidLicenseException)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Activation through a timer job: schedules a one-time job in the Central Administration
		/// web application, waits for it, then reads a serialized reply from the farm property
		/// "RepLicenseResponse" and saves it. A server client is built here only to convert old
		/// keys.
		/// </summary>
		public void ActivateOnlineUsingTimerJob(string licenseKey, string adminAccount, bool disableReplicator)
		{
			this.LicenseLastUpdatedTime = DateTime.Now;
			this._dirty = true;

			// The front-end count is passed to the job as the server count, the same value
			// GetLicenseInfoRequest puts in ServerCount.
			int frontEnds = new Replicator().NumberOfFrontEndServers;

			ServerProxySettings serverProxySettings = new ServerProxySettings(new StringDataStorage(true));

			string url = string.Empty;
			url = "https://license.vendor.example/license/licenseservice.asmx";

			Server server = new Server(url, "LICENSE_SERVICE_USER", "LICENSE_SERVICE_PASSWORD", serverProxySettings);

			if (!String.IsNullOrEmpty(licenseKey))
			{
				if (this.LicenseVersionNumber == int.MinValue || !licenseKey.StartsWith(((int)ProductCode.SharePointReplicator).ToString()))
				{
					licenseKey = server.ConvertOldKey(licenseKey);
				}
			}

			LicenseInfoResponse licenseResponse = null;
			LicenseDataResponse licenseResponse2 = null;
			#region delete jobs
			string jobName = "Brabefen Replicator Activate License Timer Job";
			// Removes every earlier job with this name so that the lookup by name in the wait loop
			// finds the new job.
			foreach (SPJobDefinition job in SPAdministrationWebApplication.Local.JobDefinitions)
			{
				if (job.Name == jobName)
				{
					job.Delete();
				}
			}
			#endregion

			Replicator rep = new Replicator();

			// The job receives the key, usage in gigabytes from GetGBytesUsedData, farm id,
			// front-end count, admin, product code, version and system information built with
			// online set to true.
			ActivateOnlineLicenseTimerJob timerJob = new ActivateOnlineLicenseTimerJob(SPAdministrationWebApplication.Local, jobName, licenseKey, GetGBytesUsedData(), rep.FarmID.ToString(), frontEnds, adminAccount, (int)ProductCode.SharePointReplicator, Replicator.ReplicatorVersion.ToString(), GetServerData(true));

			// Starts five seconds from now. The wait below therefore begins before the job's
			// scheduled run time.
			SPOneTimeSchedule customizedSchedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(5));
			timerJob.Title = jobName;
			timerJob.Schedule = customizedSchedule;
			timerJob.Update();

			//wait until job finished
			for (int i = 0; i < 6; i++)
			{
				// Waits at most six rounds of five seconds, about 30 seconds. The loop stops early
				// when the job's status reads Offline; lookup errors are ignored and the loop
				// tries again.
				Thread.Sleep(5000);

				SPJobDefinition job = null;

				try
				{
					job = SPAdministrationWebApplication.Local.JobDefinitions[jobName];

					if (job.Status == SPObjectStatus.Offline)
					{
						break;
					}
				}
				catch { }
			}

			//get response from job
			if (SPFarm.Local.Properties["RepLicenseResponse"] != null)
			{
				// The property holds the serialized reply. It is read as LicenseInfoResponse
				// first; if that fails, the stream is rewound and read as LicenseDataResponse. If
				// the second read also throws, the exception propagates and the property stays
				// set.
				byte[] b = (byte[])SPFarm.Local.Properties["RepLicenseResponse"];
				MemoryStream memStream = new MemoryStream();
				BinaryFormatter binaryFormatter = new BinaryFormatter();
				memStream.Write(b, 0, b.Length);
				memStream.Seek(0, SeekOrigin.Begin);

				try
				{
					licenseResponse = ((LicenseInfoResponse)binaryFormatter.Deserialize(memStream));
				}
				catch
				{
					memStream.Seek(0, SeekOrigin.Begin);
					licenseResponse2 = ((LicenseDataResponse)binaryFormatter.Deserialize(memStream));
				}
				

				//remove prop from farm
				SPFarm.Local.Properties["RepLicenseResponse"] = null;
				// Clears the property and saves the farm so a later activation cannot pick up this
				// reply again.
				SPFarm.Local.Update();
			}
			//save or error
			if (licenseResponse != null || licenseResponse2 != null)
			{
				try
				{
					// An info reply is preferred over a data reply. Only one of them can be set
					// here, because the second is tried only after the first fails.
					if (licenseResponse != null)
						this.SaveLicenseAndValidate(licenseResponse, rep.FarmID, disableReplicator);
					else if (licenseResponse2 != null)
                        this.SaveLicenseAndValidate(licenseResponse2, rep.FarmID, disableReplicator);
					this._dirty = true;
				}
				catch (InvalidLicenseException)
				{
					throw;
				}
			}
			else
			{
				//error
				throw new ReplicatorException();
			}
		}


        /// <summary>
        /// Builds the system information sent with an activation request.
        /// </summary>
        private static string GetServerData(bool online)
        {
            // Builds an XML document with a Data root holding one child per fact: machine name,
            // online flag, processor count, CLR version, memory, OS, UI culture, used data, SQL
            // version, SharePoint version and editions, and web application counts. OuterXml
            // becomes the request's SystemInfo.
            Replicator rep = new Replicator();

            // create an empty XMLDocument
            XmlDocument doc = new XmlDocument();

            // create Data element
            XmlElement data = doc.CreateElement("Data");
            doc.AppendChild(data);

            // create Description element
            XmlElement description = doc.CreateElement("Description");
            data.AppendChild(description);
            // Every free-text value passes through CleanInvalidXmlChars. For example, a machine
            // name "SRV-01" is sent as "SRV01".
            string cleaned = CleanInvalidXmlChars(System.Environment.MachineName);
            description.InnerText = cleaned;

            XmlElement whenActivated = doc.CreateElement("ActivatedOnline");
            data.AppendChild(whenActivated);
            whenActivated.InnerText = online.ToString();

            //Processors
            XmlElement processors = doc.CreateElement("ProcessorCount");
            data.AppendChild(processors);
            cleaned = CleanInvalidXmlChars(System.Environment.ProcessorCount.ToString());
            processors.InnerText = cleaned;

            //CLRVersion
            XmlElement clrVersion = doc.CreateElement("CLRVersion");
            data.AppendChild(clrVersion);
            cleaned = CleanInvalidXmlChars(System.Environment.Version.ToString());
            clrVersion.InnerText = cleaned;

            //Memory
            Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            XmlElement memory = doc.CreateElement("TotalPhysicalMemory");
            data.AppendChild(memory);
            cleaned = CleanInvalidXmlChars(ci.TotalPhysicalMemory.ToString());
            memory.InnerText = cleaned;

            //OS
            XmlElement os = doc.CreateElement("OSVersion");
            data.AppendChild(os);
            cleaned = CleanInvalidXmlChars(System.Environment.OSVersion.VersionString);
            os.InnerText = cleaned;

            //Language
            XmlElement lang = doc.CreateElement("InstalledUICulture");
            data.AppendChild(lang);
            cleaned = CleanInvalidXmlChars(ci.InstalledUICulture.ToString());
            lang.InnerText = cleaned;

            //Used Data
            float dataGB = GetUsedData() / (1024.0f * 1024.0f);
            XmlElement dataUsed = doc.CreateElement("MBUsedData");
            data.AppendChild(dataUsed);
            dataUsed.InnerText = dataGB.ToString("F2");

            //sql version
            XmlElement sql = doc.CreateElement("SqlServerInfo");
            data.AppendChild(sql);
            cleaned = CleanInvalidXmlChars(GetSQLServerInfo());
            sql.InnerText = cleaned;

            //sharepoint vers
            XmlElement shareVersion = doc.CreateElement("SharePointVersion");
            data.AppendChild(shareVersion);
            cleaned = CleanInvalidXmlChars(WSSVersionHelper.SharePointVersionNumber.ToString());
            shareVersion.InnerText = cleaned;

            //sharepoint edition
            XmlElement sharepoints = doc.CreateElement("SharePointEditions");
            data.AppendChild(sharepoints);
            // Adds one SharePointEdition child per edition string under SharePointEditions; no
            // editions leaves an empty element.
            foreach (string s in rep.SharePointEdition)
            {
                XmlElement sharepointTypes = doc.CreateElement("SharePointEdition");
                sharepoints.AppendChild(sharepointTypes);
                cleaned = CleanInvalidXmlChars(s);
                sharepointTypes.InnerText = cleaned;
            }

            //webapplications
            XmlElement webApps = doc.CreateElement("NumberOfWebApplications");
            data.AppendChild(webApps);
            // The counts are integers, so they are written without cleaning.
            webApps.InnerText = GetWebAppCount().ToString();

            //enabled webapplications
            XmlElement enabledWebApps = doc.CreateElement("NumberOfRepEnabledWebApplications");
            data.AppendChild(enabledWebApps);
            enabledWebApps.InnerText = GetEnabledWebAppCount().ToString();
            return doc.OuterXml;
        }

        /// <summary>
        /// Keeps only word characters (letters, digits, underscore, including Unicode letters),
        /// dots and spaces. Everything else is removed, even characters XML allows. For example
        /// "a&lt;b&gt;&amp;c\n" becomes "abc". A null text makes Regex.Replace throw
        /// ArgumentNullException.
        /// </summary>
        public static string CleanInvalidXmlChars(string text)
        {
            // From xml spec valid chars:
            // #x9 | #xA | #xD | [#x20-#xD7FF] | [#xE000-#xFFFD] | [#x10000-#x10FFFF]      
            // any Unicode character, excluding the surrogate blocks, FFFE, and FFFF.
            string re = "[^\\w\\.\\ ]";
            return System.Text.RegularExpressions.Regex.Replace(text, re, "");
        }

        /// <summary>
        /// Counts publish servers whose Enabled flag is set. ConstraintException and SqlException
        /// return the count reached so far; any other exception propagates.
        /// </summary>
        private static int GetEnabledWebAppCount()
        {
            int count = 0;
            Replicator rep = new Replicator();

            try
            {
                foreach (PublishServer ps in rep.PublishServers)
                {
                    if (ps.Enabled)
                    {
                        count = count + 1;
                    }
                }
            }
            catch (System.Data.ConstraintException)
            {
                //should happen on fresh installs
            }
            catch (System.Data.SqlClient.SqlException)
            {
                //should happen on fresh installs
            }

            return count;
        }


        /// <summary>
        /// Counts web applications other than the administration one across every SPWebService in
        /// the farm. The local variable named version holds that count.
        /// </summary>
        private static int GetWebAppCount()
        {
            SPServiceCollection services = SPFarm.Local.Services;
            int version = 0;
            foreach (SPService service in services)
            {
                if (service is SPWebService)
                {
                    SPWebService webservice = (SPWebService)service;
                    foreach (SPWebApplication wa in webservice.WebApplications)
                    {
                        if (!wa.IsAdministrationWebApplication)
                        {
                            version += 1;
                        }
                    }

                }
            }
            return version;
        }




        private static string GetSQLServerInfo()
        {
            string SQLInfo = string.Empty;
            string connectionString = string.Empty;
            SqlConnection connection = null;
            try
            {
                SPAdministrationWebApplication deploymentServer = SPAdministrationWebApplication.Local;
                if (deploymentServer.ContentDatabases.Count > 0)
                {
                    connectionString = deploymentServer.ContentDatabases[0].DatabaseConnectionString;
                    connection = new System.Data.SqlClient.SqlConnection(connectionString);
                    connection.Open();
                    string commandString = "SELECT @@VERSION";
                    System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(commandString);
                    myCommand.Connection = connection;
                    SQLInfo = Convert.ToString(myCommand.ExecuteScalar());
                }
            }
            catch
            {
                //if sql fails
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            // Strips angle brackets, newlines and tabs so the result is one line without markup.
            // GetServerData cleans it again afterwards.
            if (SQLInfo.Contains("<"))
            {
                SQLInfo = SQLInfo.Replace("<", "");
            }
            if (SQLInfo.Contains(">"))
            {
                SQLInfo = SQLInfo.Replace(">", "");
            }
            if (SQLInfo.Contains("\n"))
            {
                SQLInfo = SQLInfo.Replace("\n", "");
            }
            if (SQLInfo.Contains("\t"))
            {
                SQLInfo = SQLInfo.Replace("\t", "");
            }
            return SQLInfo;
        }



        /// <summary>
        /// Opens the reply file and passes its length, cast to int, to the stream overload. A
        /// missing path throws FileNotFoundException with the path in the resource text.
        /// </summary>
        public LorvevexLicense ActivateOffline(SPFarm farm, Guid farmID, string fileLocation)
        {

            if (File.Exists(fileLocation))
            {
                FileStream fs = new FileStream(fileLocation, FileMode.Open);
                return this.ActivateOffline(farm, farmID, fs, (int)fs.Length);
            }

            else
            {
                throw new FileNotFoundException(ResourceText.GetString("OFFLINE_ACTIVATION_RESPONSE_NOT_FOUND", fileLocation) );
            }
        }

        public LorvevexLicense ActivateOffline(SPFarm farm, Guid farmID, Stream fileStream, int fileLength)
        {
            byte[] b = new byte[fileLength];
            // Reads the reply in a single Read call and decodes it as ASCII.
            fileStream.Read(b, 0, fileLength);
            string activationResponseString = Encoding.ASCII.GetString(b);

            this.LicenseLastUpdatedTime = DateTime.Now;

            // OfflineActivatorFile gets the reply text and an RSA public key in XML RSAKeyValue
            // form. Its ResponseContent is then saved with disableReplicator set to false.
            OfflineActivatorFile offlineLicenseFile = new OfflineActivatorFile(activationResponseString,
                                                                   "<RSAKeyValue><Modulus>zBQqYBd1a2ck3QAtTRBls4xAaDuhU+QLrJ6wLYlg3KN+tQhLKrTtG6cItOWxQwcRmnFoV7bCuZ5ICMgc+ProYPUW9xEe5SFKsWX7wOai9aAQwpjM3Un1dSCfmLjAADmB32DHnOxZhXB4c6U8XJPK+SANWQtTn3De4aZQ702uxQ8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

            this.SaveLicenseAndValidate(offlineLicenseFile.ResponseContent, farmID, false);
            this._dirty = true;

            // Returns this instance so callers can chain from the activation.
            return this;
        }


		/// <summary>
		/// Produces the request text for offline activation. Key and admin account are required;
		/// each empty one throws ReplicatorException with the matching wizard text. Old keys cannot
		/// be converted without the server, so they get an "OLD:" prefix instead.
		/// </summary>
		public static string GetOfflineActivationRequestData(string licenseKey, Guid farmID, string adminAccount)
		{
			if (String.IsNullOrEmpty(licenseKey))
				throw new ReplicatorException(string.Format(ResourceText.GetString("ERR_GENERATING_ACTIVATION_DATA"), ResourceText.GetString("ERR_LICENSE_KEY_REQUIRED_WIZARD")));

			if (String.IsNullOrEmpty(adminAccount))
				throw new ReplicatorException(string.Format(ResourceText.GetString("ERR_GENERATING_ACTIVATION_DATA"), ResourceText.GetString("ERR_ADMIN_ACCT_REQUIRED_WIZARD")));

			Replicator rep = new Replicator();
			// The version is taken from the License of a new Replicator, not from this instance.
			if (rep.License.LicenseVersionNumber == int.MinValue || !licenseKey.StartsWith(((int)ProductCode.SharePointReplicator).ToString()))
			{
				licenseKey = "OLD:" + licenseKey;
			}

			// Built with online set to false, so the ActivatedOnline element in the system
			// information reads False.
			LicenseInfoRequest req = GetLicenseInfoRequest(licenseKey, farmID, adminAccount, false);
			OfflineActivatorFile offlineLicenseFile = new OfflineActivatorFile(req);

			return offlineLicenseFile.RequestString;
		}

		/// <summary>
		/// Gathers the request fields: key, used data in whole gigabytes, farm id as Server,
		/// front-end count, admin, product code, replicator version and the XML system information.
		/// A failure while computing used data becomes ReplicatorException.
		/// </summary>
		private static LicenseInfoRequest GetLicenseInfoRequest(string licenseKey, Guid farmID, string adminAccount, bool online)
		{
			Replicator rep = new Replicator();

			long dataGB = -1;
			try
			{
				dataGB = GetGBytesUsedData();
			}
			catch
			{
				throw new ReplicatorException(string.Format(ResourceText.GetString("ERR_GENERATING_ACTIVATION_DATA"), ResourceText.GetString("ERR_UNABLE_TO_GET_USED_DATA")));
			}

			int frontEnds = rep.NumberOfFrontEndServers;
			LicenseInfoRequest req = new LicenseInfoRequest { Key = licenseKey, UsedData = dataGB, Server = farmID.ToString(), ServerCount = frontEnds, Admin = adminAccount, ProductCode = (int)ProductCode.SharePointReplicator, ProductVersion = Replicator.ReplicatorVersion.ToString(), SystemInfo = GetServerData(online) };
			return req;
		}

		/// <summary>
		/// Copies an info reply into the fields. Custom field names are trimmed and lowercased, and
		/// the first field of a given name wins. A missing or unparsable "licensetype" gives Basic
		/// and a missing "licenseuse" gives Production. Feature loading errors are swallowed, which
		/// can leave the feature table only partly filled.
		/// </summary>
		private void SaveLicense(LicenseInfoResponse licenseResponse)
		{
			string newKey = licenseResponse.License.Key;
			Dictionary<string, string> licenceCustomFieldDict = new Dictionary<string, string>();
			foreach (CustomField cf in licenseResponse.CustomFields.Fields)
			{
				if (!licenceCustomFieldDict.ContainsKey(cf.Name.Trim().ToLower()))
					licenceCustomFieldDict.Add(cf.Name.Trim().ToLower(), cf.Value);
			}

			LicenseType newLicenseType = LicenseType.Basic;
			try
			{
				newLicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenceCustomFieldDict["licensetype"]);
			}
			catch { }
			// StandardPlus is stored as Standard, so StandardLicense and ToString treat both the
			// same way.
			if (newLicenseType == LicenseType.StandardPlus)
			{
				newLicenseType = LicenseType.Standard;
			}

			LicenseUsage newLicenseUsage = LicenseUsage.Production;
			try
			{
				newLicenseUsage = (LicenseUsage)Enum.Parse(typeof(LicenseUsage), licenceCustomFieldDict["licenseuse"]);
			}
			catch { }

			try
			{
				LoadLicenseFeatures(licenceCustomFieldDict);
			}
			catch { }
			


			Brabefen.Licensing.LicenseServer.Service.LicenseStatus newLicenseStatus = licenseResponse.License.Status;
			Brabefen.Licensing.LicenseServer.Service.LicenseType newLicenseTerm = licenseResponse.License.Type;
			DateTime newLicenseExpiration = licenseResponse.License.LicenseExpiration;
			DateTime newMaintenanceExpiration = licenseResponse.License.MaintenanceExpiration;
			int newOfflineRevalidationDays = licenseResponse.License.OfflineRevalidationDays;
			int newLicensedAdmins = licenseResponse.License.LicensedAdmins;
			int newUsedAdmins = licenseResponse.License.UsedAdmins;
			long newLicensedData = licenseResponse.License.LicensedData;
			long newUsedData = licenseResponse.License.UsedData;
			int newLicensedServers = licenseResponse.License.LicensedServers;
			int newUsedServers = licenseResponse.License.UsedServers;
			//Number of active frontends that are activated in the farm
			int frontEnds = 0;
			// ActivatedServersInFarm records the local front-end count, not a value from the
			// reply.
			frontEnds = new Replicator().NumberOfFrontEndServers;
			string newAdminAccount = licenseResponse.Admin;
			string newCustomerName = licenseResponse.CustomerName;
			string newContactName = licenseResponse.ContactName;
			string newContactEmail = licenseResponse.ContactEmail;
			string newMaxAllowedSetupVersion = licenseResponse.License.MaxAllowedSetupVersion;
			// ServerID comes from the reply, and Validate later compares it with the caller's
			// server id.
			ServerID = licenseResponse.Server;
			// The key is set before Type and Usage. Its setter clears the tier caches and Type's
			// setter does not, so this order makes the next tier read use the new Type. It also
			// resets the evaluation window.
			LicenseKey = newKey;

			if (this.Type != newLicenseType)
				this.Type = newLicenseType;
			if (this.Usage != newLicenseUsage)
				this.Usage = newLicenseUsage;

			if (this.LicenseStatus != newLicenseStatus)
				this.LicenseStatus = newLicenseStatus;
			if (this.LicenseTerm != newLicenseTerm)
				this.LicenseTerm = newLicenseTerm;
			if (this.LicenseExpiration != newLicenseExpiration)
				this.LicenseExpiration = newLicenseExpiration;
			if (this.MaintenanceExpiration != newMaintenanceExpiration)
				this.MaintenanceExpiration = newMaintenanceExpiration;
			if (OfflineRevalidationDays != newOfflineRevalidationDays)
				OfflineRevalidationDays = newOfflineRevalidationDays;
			if (LicensedAdmins != newLicensedAdmins)
				LicensedAdmins = newLicensedAdmins;
			if (UsedAdmins != newUsedAdmins)
				UsedAdmins = newUsedAdmins;
			if (LicensedData != newLicensedData)
				LicensedData = newLicensedData;
			if (UsedData != newUsedData)
				UsedData = newUsedData;
			if (LicensedServers != newLicensedServers)
				LicensedServers = newLicensedServers;
			if (UsedServers != newUsedServers)
				UsedServers = newUsedServers;
			if (ActivatedServersInFarm != frontEnds)
				ActivatedServersInFarm = frontEnds;
			if (AdminAccount != newAdminAccount)
				AdminAccount = newAdminAccount;

			if (CustomerName != newCustomerName)
				CustomerName = newCustomerName;
			if (ContactName != newContactName)
				ContactName = newContactName; 
			if (ContactEmail != newContactEmail)
				ContactEmail = newContactEmail;
			if (MaxAllowedSetupVersion != newMaxAllowedSetupVersion)
				MaxAllowedSetupVersion = newMaxAllowedSetupVersion;
			
		}

		/// <summary>
		/// Rejects swapping one trial key for another: it throws when a key is already stored, the
		/// new key differs (case-sensitive), and both the stored and the new term are
		/// NotApplicable. For example, trial A to trial B throws, trial A to a paid key passes, and
		/// trial A again passes.
		/// </summary>
		private void preSaveLicenseValidation(LicenseInfoResponse licenseResponse)
		{
			string newKey = licenseResponse.License.Key;
			Brabefen.Licensing.LicenseServer.Service.LicenseType newLicenseTerm = licenseResponse.License.Type;

			if (!String.IsNullOrEmpty(LicenseKey) && !newKey.Equals(LicenseKey) && LicenseTerm == Brabefen.Licensing.LicenseServer.Service.LicenseType.NotApplicable && LicenseTerm == newLicenseTerm)
			{
				throw new InvalidLicenseException(ResourceText.GetString("CFG_WZRD_ERR_ACTIVATING_NEW_TRIAL_KEY_EXISTING_TRIAL_KEY"));
			}
		}

		/// <summary>
		/// Same trial-swap rule for data replies.
		/// </summary>
		private void preSaveLicenseValidation(LicenseDataResponse licenseResponse)
		{
			string newKey = licenseResponse.License.Key;
			Brabefen.Licensing.LicenseServer.Service.LicenseType newLicenseTerm = licenseResponse.License.Type;

			if (!String.IsNullOrEmpty(LicenseKey) && !newKey.Equals(LicenseKey) && LicenseTerm == Brabefen.Licensing.LicenseServer.Service.LicenseType.NotApplicable && LicenseTerm == newLicenseTerm)
			{
				throw new InvalidLicenseException(ResourceText.GetString("CFG_WZRD_ERR_ACTIVATING_NEW_TRIAL_KEY_EXISTING_TRIAL_KEY"));
			}
		}

		/// <summary>
		/// The trial check runs before any field changes, so a rejected key leaves the stored state
		/// as it was. If ValidateLicence throws, the new reply values are already stored.
		/// </summary>
		internal void SaveLicenseAndValidate(LicenseInfoResponse licenseResponse, Guid farmID, bool disableReplicator)
		{
			preSaveLicenseValidation(licenseResponse);
			SaveLicense(licenseResponse);
			ValidateLicence(this, farmID, disableReplicator);
		}

		internal void SaveLicenseAndValidate(LicenseDataResponse licenseResponse, Guid farmID, bool disableReplicator)
		{
			preSaveLicenseValidation(licenseResponse);
			SaveLicense(licenseResponse);
			ValidateLicence(this, farmID, disableReplicator);
		}

		/// <summary>
		/// Checks in order: key format, product (skipped for SharePointRollUp keys), Disabled,
		/// Expired, any status other than OK, then the admin, server and data quotas. Each failure
		/// throws InvalidLicenseException. A quota of -1 means no limit, and only going over it
		/// fails: licensed 5 with used 5 passes, used 6 throws.
		/// </summary>
		protected void Validate(Product product, LorvevexLicense license, string adminAccount, string serverID)
		{
			Brabefen.Licensing.LicenseServer.LicenseKey key = new Brabefen.Licensing.LicenseServer.LicenseKey(license.LicenseKey);

			if (!key.IsValid)
			{
				throw new InvalidLicenseException("License key is invalid.");
			}

			if (key.Product != ProductCode.SharePointRollUp && !key.Validate(product))
			{
				throw new InvalidLicenseException("License key is not valid for the given product.");
			}

			if (license.LicenseStatus == Brabefen.Licensing.LicenseServer.Service.LicenseStatus.Disabled)
			{
				throw new InvalidLicenseException("License key was disabled on the license server, please contact the support for details.");
			}

			if (license.LicenseStatus == Brabefen.Licensing.LicenseServer.Service.LicenseStatus.Expired)
			{
				throw new InvalidLicenseException("License key has expired.");
			}

			if (license.LicenseStatus != Brabefen.Licensing.LicenseServer.Service.LicenseStatus.OK)
			{
				throw new InvalidLicenseException("License key has invalid status.");
			}

			if(license.LicensedAdmins != -1 && license.UsedAdmins > license.LicensedAdmins)
			{
			  throw new InvalidLicenseException("You have reached the allowed administrator seats count.");
			}
			 
			if(license.LicensedServers != -1 && license.UsedServers > license.LicensedServers)
			{
				throw new InvalidLicenseException("You have reached the allowed server installation count.");
			}

            if (license.LicensedData != -1 && license.UsedData > license.LicensedData)
            {
                throw new InvalidLicenseException("You have reached the allowed data count.");
            }

			bool offlineKey = false;
			// Only int.MaxValue marks an offline key here; IsOfflineKey accepts any positive
			// value.
			offlineKey = license.OfflineRevalidationDays == int.MaxValue;

			// if license not activated on that server
			if (license.LicensedServers != - 1 && String.CompareOrdinal(license.ServerID, serverID) != 0 && !offlineKey)
			{
				throw new InvalidLicenseException("License key is not valid on the given server.");
			}
		}

		/// <summary>
		/// Converts the GetUsedData total to gigabytes by dividing by 1024³ as a float.
		/// Convert.ToInt64 rounds to the nearest whole number, halves to even, so 1.5 gives 2 and
		/// 2.5 gives 2. Overflow gives long.MaxValue.
		/// </summary>
		public static long GetGBytesUsedData()
		{
			long gBytesUsed = 0;
			float usedData = GetUsedData()  / (1024 * 1024 * 1024.0f);
			try
			{
				gBytesUsed = Convert.ToInt64(usedData);
			}
			catch (OverflowException)
			{
				gBytesUsed = long.MaxValue;
			}
			return gBytesUsed;
		}

		/// <summary>
		/// Adds up LifetimeTransferedDataTotal over all publish servers in a float, which holds
		/// about seven significant digits. Any exception returns the sum reached so far, 0 when the
		/// data source is unavailable.
		/// </summary>
		private static float GetUsedData()
		{
			Replicator rep = new Replicator();

			float dataUsed = 0;
			try
			{
				if (rep.PublishServers != null)
				{
					foreach (PublishServer ps in rep.PublishServers)
					{
						dataUsed = dataUsed + ps.LifetimeTransferedDataTotal();
					}
				}
			}
			catch
			{
				//the underlying datasource may be null.
			}

			return dataUsed;
		}

		/// <summary>
		/// Refreshes license data from the server without activating. The raw key is stored first,
		/// clearing caches and marking dirty even if the call fails. The key sent may differ after
		/// conversion. The reply is requested with customer and custom-field details and saved with
		/// disableReplicator set to false.
		/// </summary>
		public void GetLicenseInfo(string licenseKey, Guid farmID, string adminAccount)
		{
			this.LicenseLastUpdatedTime = DateTime.Now;
			this.LicenseKey = licenseKey;


			ServerProxySettings serverProxySettings = new ServerProxySettings(new StringDataStorage(true));

			string url = string.Empty;


			url = "https://license.vendor.example/license/licenseservice.asmx";

			Server server = new Server(url, "LICENSE_SERVICE_USER", "LICENSE_SERVICE_PASSWORD", serverProxySettings);

			if (!String.IsNullOrEmpty(licenseKey))
			{
				if (this.LicenseVersionNumber == int.MinValue || !licenseKey.StartsWith(((int)ProductCode.SharePointReplicator).ToString()))
				{
					licenseKey = server.ConvertOldKey(licenseKey);
				}
			}

			LicenseDataResponse licenseResponse = null;
			Replicator rep = new Replicator();
			try
			{
				licenseResponse = server.GetLicenseData(licenseKey, LicenseDataDetails.Customer | LicenseDataDetails.CustomFields);
			}
			catch (InvalidLicenseException)
			{
				throw;
			}

			if (licenseResponse != null)
			{
				try
				{
					this.SaveLicenseAndValidate(licenseResponse, farmID, false);
					this._dirty = true;
				}
				catch (InvalidLicenseException)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Data-reply version of SaveLicense. Type and Usage change only when custom fields are
		/// present, and the feature table is not reloaded here. Duplicate field names make
		/// Dictionary.Add throw ArgumentException. Admin account, contact details and ServerID are
		/// left as they are.
		/// </summary>
		private void SaveLicense(LicenseDataResponse licenseResponse)
		{
			string newKey = licenseResponse.License.Key;

			Dictionary<string, string> licenceCustomFieldDict = new Dictionary<string, string>();
			if (licenseResponse.CustomFields != null)
			{
				foreach (CustomField cf in licenseResponse.CustomFields.Fields)
				{
					licenceCustomFieldDict.Add(cf.Name.Trim().ToLower(), cf.Value);
				}

				LicenseType newLicenseType = LicenseType.Basic;
				try
				{
					newLicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), licenceCustomFieldDict["licensetype"]);
				}
				catch { }
				if (newLicenseType == LicenseType.StandardPlus)
				{
					newLicenseType = LicenseType.Standard;
				}

				LicenseUsage newLicenseUsage = LicenseUsage.Production;
				try
				{
					newLicenseUsage = (LicenseUsage)Enum.Parse(typeof(LicenseUsage), licenceCustomFieldDict["licenseuse"]);
				}
				catch { }

				if (this.Type != newLicenseType)
					this.Type = newLicenseType;
				if (this.Usage != newLicenseUsage)
					this.Usage = newLicenseUsage;
			}

			Brabefen.Licensing.LicenseServer.Service.LicenseStatus newLicenseStatus = licenseResponse.License.Status;
			Brabefen.Licensing.LicenseServer.Service.LicenseType newLicenseTerm = licenseResponse.License.Type;
			DateTime newLicenseExpiration = licenseResponse.License.LicenseExpiration;
			DateTime newMaintenanceExpiration = licenseResponse.License.MaintenanceExpiration;
			int newOfflineRevalidationDays = licenseResponse.License.OfflineRevalidationDays;
			int newLicensedAdmins = licenseResponse.License.LicensedAdmins;
			int newUsedAdmins = licenseResponse.License.UsedAdmins;
			long newLicensedData = licenseResponse.License.LicensedData;
			long newUsedData = licenseResponse.License.UsedData;
			int newLicensedServers = licenseResponse.License.LicensedServers;
			int newUsedServers = licenseResponse.License.UsedServers;
			//Number of active frontends that are activated in the farm
			int frontEnds = new Replicator().NumberOfFrontEndServers;
			string newCustomerName = string.Empty;
			if (licenseResponse.Customer != null)
			{
				newCustomerName = licenseResponse.Customer.Name;
			}
			 
			string newMaxAllowedSetupVersion = licenseResponse.License.MaxAllowedSetupVersion;
			LicenseKey = newKey;

			if (this.LicenseStatus != newLicenseStatus)
				this.LicenseStatus = newLicenseStatus;
			if (this.LicenseTerm != newLicenseTerm)
				this.LicenseTerm = newLicenseTerm;
			if (this.LicenseExpiration != newLicenseExpiration)
				this.LicenseExpiration = newLicenseExpiration;
			if (this.MaintenanceExpiration != newMaintenanceExpiration)
				this.MaintenanceExpiration = newMaintenanceExpiration;
			if (OfflineRevalidationDays != newOfflineRevalidationDays)
				OfflineRevalidationDays = newOfflineRevalidationDays;
			if (LicensedAdmins != newLicensedAdmins)
				LicensedAdmins = newLicensedAdmins;
			if (UsedAdmins != newUsedAdmins)
				UsedAdmins = newUsedAdmins;
			if (LicensedData != newLicensedData)
				LicensedData = newLicensedData;
			if (UsedData != newUsedData)
				UsedData = newUsedData;
			if (LicensedServers != newLicensedServers)
				LicensedServers = newLicensedServers;
			if (UsedServers != newUsedServers)
				UsedServers = newUsedServers;
			if (ActivatedServersInFarm != frontEnds)
				ActivatedServersInFarm = frontEnds;

			// An empty or missing customer name keeps the stored one.
			if (newCustomerName != string.Empty && CustomerName != newCustomerName)
				CustomerName = newCustomerName;
			if (MaxAllowedSetupVersion != newMaxAllowedSetupVersion)
				MaxAllowedSetupVersion = newMaxAllowedSetupVersion;
		}

		/// <summary>
		/// Returns the live dictionary, so changes made by callers affect IsEnabledFeature.
		/// </summary>
		public Dictionary<LicenseFeatureType, LicenseFeature> LicenseFeatures
		{
			get { return this._licenseFeatures; }
		}

		/// <summary>
		/// An integer that is not a defined LicenseFeatureType returns false instead of throwing.
		/// </summary>
		public bool IsEnabledFeature(int FeatureKey)
		{
			if (!Enum.IsDefined(typeof(LicenseFeatureType), FeatureKey))
				return false;
			LicenseFeatureType licenseFeatureType = (LicenseFeatureType)FeatureKey;
			return IsEnabledFeature(licenseFeatureType);
		}

		/// <summary>
		/// A feature missing from the table reports false.
		/// </summary>
		public bool IsEnabledFeature(LicenseFeatureType FeatureKey)
		{
			bool result = false;
			try
			{
				if (_licenseFeatures.ContainsKey(FeatureKey))
				{
					LicenseFeature f = _licenseFeatures[FeatureKey];
					result = f.IsEnabled;
				}
			}
			catch
			{
				// use default value of false
			}
			
			return result;
		}

		/// <summary>
		/// Rebuilds the feature table from lowercased custom-field names matching each enum name. A
		/// missing name throws KeyNotFoundException and bool.Parse throws on text other than true
		/// or false in any case. Either stops the rebuild, leaving the features added before it in
		/// the new table. UnrestrictedReplicationInterval, AllowFasterScheduling and
		/// EnableBetaFeatures are added with IsVisible false.
		/// </summary>
		private void LoadLicenseFeatures(Dictionary<string, string> items)
		{
			if (this._licenseFeatures != null && this._licenseFeatures.Count > 0)
			{
				this._licenseFeatures.Clear();
			}
			this._licenseFeatures = new Dictionary<LicenseFeatureType, LicenseFeature>();

			this._licenseFeatures.Add(LicenseFeatureType.AdvancedPowershellSupport, 
				new LicenseFeature() 
				{ 
					Key = LicenseFeatureType.AdvancedPowershellSupport, 
					Name = ResourceText.GetString("ADVANCED_POWERSHELL_SUPPORT"), 
					IsEnabled = bool.Parse(items[LicenseFeatureType.AdvancedPowershellSupport.ToString().ToLower()]), 
					IsVisible = true});
			this._licenseFeatures.Add(LicenseFeatureType.AdvancedPowershellSupportManagementCommands, 
				new LicenseFeature() 
				{
					Key = LicenseFeatureType.AdvancedPowershellSupportManagementCommands, 
					Name = ResourceText.GetString("ADVANCED_POWERSHELL_SUPPORT_MANAGEMENT_COMMANDS"), 
					IsEnabled = bool.Parse(items[LicenseFeatureType.AdvancedPowershellSupportManagementCommands.ToString().ToLower()]), 
					IsVisible = true});
			this._licenseFeatures.Add(LicenseFeatureType.AllowImmediateReplication, 
				new LicenseFeature() { Key = LicenseFeatureType.AllowImmediateReplication, 
					Name = ResourceText.GetString("ALLOW_IMMEDIATE_REPLICATION"), 
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowImmediateReplication.ToString().ToLower()]), 
					IsVisible = true});
			this._licenseFeatures.Add(LicenseFeatureType.UnrestrictedConnectionsPerWebApplication,
				new LicenseFeature() { Key = LicenseFeatureType.UnrestrictedConnectionsPerWebApplication, 
					Name = ResourceText.GetString("UNRESTRICTED_CONNECTIONS_PER_WEB_APPLICATION"), 
					IsEnabled = bool.Parse(items[LicenseFeatureType.UnrestrictedConnectionsPerWebApplication.ToString().ToLower()]), IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.SharepointWorkflowSupport,
				new LicenseFeature() 
				{ 
					Key = LicenseFeatureType.SharepointWorkflowSupport, 
					Name = ResourceText.GetString("SHAREPOINT_WORKFLOW_SUPPORT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.SharepointWorkflowSupport.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.ModifySharepointWorkflowSupport,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.ModifySharepointWorkflowSupport,
					Name = ResourceText.GetString("MODIFY_SHAREPOINT_WORKFLOW_SUPPORT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.ModifySharepointWorkflowSupport.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.AllowEventAuditTracking,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowEventAuditTracking,
					Name = ResourceText.GetString("ALLOW_EVENT_AUDIT_TRACKING"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowEventAuditTracking.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.AllowReplicationOfCapturedEvents,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowReplicationOfCapturedEvents,
					Name = ResourceText.GetString("ALLOW_REPLICATION_OF_CAPTURED_EVENTS"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowReplicationOfCapturedEvents.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.AllowUserRemapping,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowUserRemapping,
					Name = ResourceText.GetString("ALLOW_USER_REMAPPING"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowUserRemapping.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.UnrestrictedReplicationInterval,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.UnrestrictedReplicationInterval,
					Name = ResourceText.GetString("UNRESTRICTED_REPLICATION_INTERVAL"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.UnrestrictedReplicationInterval.ToString().ToLower()]), 
					IsVisible = false });
			this._licenseFeatures.Add(LicenseFeatureType.AllowFasterScheduling,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowFasterScheduling,
					Name = ResourceText.GetString("ALLOW_FASTER_SCHEDULING"),
					IsEnabled = int.Parse(items[LicenseFeatureType.AllowFasterScheduling.ToString().ToLower()]) == 2,
					IsVisible = false });
			this._licenseFeatures.Add(LicenseFeatureType.AllowMultiEngineSupport,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowMultiEngineSupport,
					Name = ResourceText.GetString("ALLOW_MULTI-ENGINE_SUPPORT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowMultiEngineSupport.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.UnrestrictedMapFamilyReplicationInternal,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.UnrestrictedMapFamilyReplicationInternal,
					Name = ResourceText.GetString("UNRESTRICTED_MAP_FAMILY_REPLICATION_INTERNAL"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.UnrestrictedMapFamilyReplicationInternal.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.AllowCustomSiteBinding,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowCustomSiteBinding,
					Name = ResourceText.GetString("ALLOW_CUSTOM_SITE_BINDING"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowCustomSiteBinding.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.SharepointLookAndFeelSupport,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.SharepointLookAndFeelSupport,
					Name = ResourceText.GetString("SHAREPOINT_LOOK_AND_FEEL_SUPPORT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.SharepointLookAndFeelSupport.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.UnrestrictedProcessingThreads,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.UnrestrictedProcessingThreads,
					Name = ResourceText.GetString("UNRESTRICTED_PROCESSING_THREADS"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.UnrestrictedProcessingThreads.ToString().ToLower()]), 
					IsVisible = true });
			
			// Sets the engine thread limit read by NumberOfAvailableThreads. Its position means a
			// failure in any earlier entry leaves the old limit in place.
			this._numberOfAvailableThreads = int.Parse(items["maxnumberofenginethreads"]);
			
			this._licenseFeatures.Add(LicenseFeatureType.ArchiveSettings,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.ArchiveSettings,
					Name = ResourceText.GetString("ARCHIVE_SETTINGS"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.ArchiveSettings.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.EnableBetaFeatures,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.EnableBetaFeatures,
					Name = ResourceText.GetString("ENABLE_BETA_FEATURES"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.EnableBetaFeatures.ToString().ToLower()]),
					IsVisible = false});
			this._licenseFeatures.Add(LicenseFeatureType.SftpTransportTypeSupport,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.SftpTransportTypeSupport,
					Name = ResourceText.GetString("SFTP_TRANSPORT_TYPE_SUPPORT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.SftpTransportTypeSupport.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.AllowSelectionOfPackageFormat,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowSelectionOfPackageFormat,
					Name = ResourceText.GetString("ALLOW_SELECTION_OF_PACKAGE_FORMAT"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowSelectionOfPackageFormat.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.EnterpriseMonitoring, 
				new LicenseFeature() 
				{
					Key = LicenseFeatureType.EnterpriseMonitoring, 
					Name = ResourceText.GetString("ENTERPRISE_MONITORING"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.EnterpriseMonitoring.ToString().ToLower()]), 
					IsVisible = true });
			this._licenseFeatures.Add(LicenseFeatureType.Legacy,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.Legacy,
					Name = ResourceText.GetString("LEGACY"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.Legacy.ToString().ToLower()]), 
					IsVisible = true });

			// The generation switch is optional and defaults to true. For example, with the switch
			// absent and legacy "True" the feature is on; with the switch "False" it is off
			// whatever legacy says.
			var enableBinaryFileGeneration = true; 
			if (items.ContainsKey(LicenseFeatureType.AllowGenerationLegacyPackages.ToString().ToLower()))
				enableBinaryFileGeneration = bool.Parse(items[LicenseFeatureType.AllowGenerationLegacyPackages.ToString().ToLower()]);
			this._licenseFeatures.Add(LicenseFeatureType.AllowGenerationLegacyPackages,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowGenerationLegacyPackages,
					Name = LorvevexLicense.ALLOW_BINARY_PACKAGE_GENERATION,
					IsEnabled = enableBinaryFileGeneration && bool.Parse(items[LicenseFeatureType.Legacy.ToString().ToLower()]),//You could disable binary files on pregeneration, or only allow them on legacy mode
					IsVisible = true });

			this._licenseFeatures.Add(LicenseFeatureType.AllowDatabaseHooksMode,
				new LicenseFeature()
				{
					Key = LicenseFeatureType.AllowDatabaseHooksMode,
					Name = ResourceText.GetString("ALLOW_DATABASE_HOOKS_MODE"),
					IsEnabled = bool.Parse(items[LicenseFeatureType.AllowDatabaseHooksMode.ToString().ToLower()]), 
					IsVisible = true });
            this._licenseFeatures.Add(LicenseFeatureType.AllowO365Connection,
                new LicenseFeature()
                {
                    Key = LicenseFeatureType.AllowO365Connection,
                    Name = ResourceText.GetString("ALLOW_O365_CONNECTION"),
                    IsEnabled = bool.Parse(items[LicenseFeatureType.AllowO365Connection.ToString().ToLower()]),
                    IsVisible = true
                });
            }

        /// <summary>
        /// Disposes the shared static impersonator and clears it for every instance; the next
        /// Impersonator access creates a new one.
        /// </summary>
        public void Dispose()
        {
            if (_impersonator != null)
            {
                _impersonator.Dispose();
                _impersonator = null;
            }

        }
	}
}
