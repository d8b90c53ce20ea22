/*
 * Supplies the replicator's license as one shared instance. That instance is re-read from the
 * configuration database whenever the database reports a refresh date later than the instance's
 * last update. Both database reads run under administrator impersonation, try up to ten times one
 * second apart, and throw only on the last attempt. The key properties hand fixed key strings to
 * the base license class. ValidateLicence adds farm-identity and setup-version checks on top of
 * the base validation.
 */
using System;
using System.Text;
using Lorvevex.Common;
using Brabefen.Licensing.LicenseServer;
using Brabefen.Replicator;
using System.Threading;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    [Serializable]
    public class ReplicatorLicense : LorvevexLicense
    {
        private const string LICENSE_KEY_FULL = "LICENSE_KEY_FULL_PLACEHOLDER";//Full key regardless of date
        private const string LICENSE_KEY_30 = "LICENSE_KEY_30_PLACEHOLDER";
        private const string LICENSE_KEY_60 = "LICENSE_KEY_60_PLACEHOLDER";
        private const string LICENSE_KEY_90 = "LICENSE_KEY_90_PLACEHOLDER";
        private const string LICENSE_KEY_120 = "LICENSE_KEY_120_PLACEHOLDER";
        private const string LICENSE_KEY_180 = "LICENSE_KEY_180_PLACEHOLDER";
        private const string LICENSE_KEY_210 = "LICENSE_KEY_210_PLACEHOLDER";
        private const string LICENSE_KEY_240 = "LICENSE_KEY_240_PLACEHOLDER";
        private const string LICENSE_KEY_300 = "LICENSE_KEY_300_PLACEHOLDER";
        private const string LICENSE_KEY_365 = "LICENSE_KEY_365_PLACEHOLDER"; //365-days license

        /// <summary>
        /// Each database read makes at most this many attempts. A missing database or a failed
        /// attempt costs one second before the next, so one call can wait about ten seconds.
        /// </summary>
        private const int MAX_RETRY_COUNT  = 10;

        private bool _packageFormatFeature;

        private ReplicatorLicense()
        {            
        }

        /// <summary>
        /// The private constructor makes this the only instance created here. GetLicense passes it
        /// by ref so the data layer can replace it, and later callers then receive the replacement.
        /// </summary>
        private static ReplicatorLicense _replicatorLicense = new ReplicatorLicense();

        public static ReplicatorLicense GetLicense()
        {
          DateTime licenseChangeDate;

          // A failure to read the refresh date counts as no date, so the cached license is
          // returned instead of an exception.
          try
          {
            licenseChangeDate = GetLicenseRefreshDate();
          }
          catch
          {
            licenseChangeDate = DateTime.MinValue;
          }

          // A refresh date newer than LicenseLastUpdatedTime triggers a reload. An equal or older
          // date, or MinValue, returns the cached license untouched.
          bool licenseNeedsUpdated = licenseChangeDate != DateTime.MinValue && _replicatorLicense.LicenseLastUpdatedTime < licenseChangeDate;

          if(licenseNeedsUpdated)
          {
            try
            {
              Impersonator.ImpersonateAdmin();
              Replicator rep = new Replicator();
              // Attempts 1 to 9 call the data layer with throwError false and swallow failures;
              // attempt 10 passes true and rethrows. A successful read breaks out before the
              // sleep. If the database never exists, no read happens and the previous license is
              // returned.
              for (int i = 1; i <= MAX_RETRY_COUNT; i++)
              {
                if (rep.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                {
                  using (ReplicatorConfigDAL replicatorDAL = new ReplicatorConfigDAL(rep, rep.ReplicatorConnection.ReplicatorConfigDatabase))
                  {
                    bool throwError = false;
                    if (i == MAX_RETRY_COUNT)
                    {
                      throwError = true;
                    }
                    try
                    {
                      replicatorDAL.GetLicense(ref _replicatorLicense, throwError);
                      break;
                    }
                    catch
                    {
                      if (throwError)
                      {
                        throw;
                      }
                    }
                  }
                }
                Thread.Sleep(1000);
              }
            }
            finally
            {
              if (Impersonator != null)
              {
                Impersonator.RevertToPreviousIdentity();
              }
            }
          }
          return _replicatorLicense;
        }

        /// <summary>
        /// Returns MinValue when the database never appears within the attempts. Unlike GetLicense,
        /// it lets a final failure propagate, and GetLicense turns that failure into no refresh.
        /// </summary>
        public static DateTime GetLicenseRefreshDate()
        {
          DateTime licenseChangedTime = DateTime.MinValue;
          try
          {
            Impersonator.ImpersonateAdmin();
            Replicator rep = new Replicator();
            for (int i = 1; i <= MAX_RETRY_COUNT; i++)
            {
              if (rep.ReplicatorConnection.ReplicatorConfigDatabaseExists)
              {
                ReplicatorConfigDAL replicatorDAL = new ReplicatorConfigDAL(rep, rep.ReplicatorConnection.ReplicatorConfigDatabase);
                using (replicatorDAL)
                {
                  bool throwError = false;
                  if (i == MAX_RETRY_COUNT)
                  {
                    throwError = true;
                  }
                  try
                  {
                    replicatorDAL.GetLicenseRefreshDate(out licenseChangedTime, throwError);
                    break;
                  }
                  catch
                  {
                    if (throwError)
                    {
                      throw;
                    }
                  }
                }
              }
              Thread.Sleep(1000);
            }
          }
          finally
          {
            // The identity is reverted even when the final attempt throws.
            Impersonator.RevertToPreviousIdentity();
          }
          return licenseChangedTime;
        }

        protected override string InstallDateFile
        {
            get { return "rep.install"; }
        }

        protected override string LicenseKeyFull
        {
            get { return LICENSE_KEY_FULL; }
        }

        protected override string LicenseKey30
        {
            get { return LICENSE_KEY_30; }
        }

        protected override string LicenseKey60
        {
            get { return LICENSE_KEY_60; }
        }

        protected override string LicenseKey90
        {
            get { return LICENSE_KEY_90; }
        }

        protected override string LicenseKey120
        {
            get { return LICENSE_KEY_120; }
        }

        protected override string LicenseKey180
        {
            get { return LICENSE_KEY_180; }
        }

        protected override string LicenseKey210
        {
            get { return LICENSE_KEY_210; }
        }

        protected override string LicenseKey240
        {
            get { return LICENSE_KEY_240; }
        }

        protected override string LicenseKey300
        {
            get { return LICENSE_KEY_300; }
        }
        protected override string LicenseKey365
        {
            get { return LICENSE_KEY_365; }
        }

        public bool PackageFormatFeature
        {
            get { return _packageFormatFeature; }
        }

        protected override void ValidateLicence(LorvevexLicense license, Guid farmID, bool disableReplicator)
        {
            try
            {
                // Base validation runs first, for the enterprise product with the license's admin
                // account and this farm's id. Any exception it raises skips the checks below.
                this.Validate(Brabefen.Licensing.LicenseServer.Product.SharePointReplicatorEnterprise, license, license.AdminAccount, farmID.ToString());

                // Verify that the machine id exists within the maxallowedmachines list
                if ((license.OfflineRevalidationDays != int.MaxValue) && license.ServerID.ToLower() != farmID.ToString().ToLower())
                {
                    throw new LorvevexLicenseException("Farm ID mismatch.", InvalidActivationReasons.FarmIdMismatch);
                }

                // Check if the current version is compatible with the license.
                Version maxAllowedVer = new Version(base.MaxAllowedSetupVersion);
                // A major version of 0 disables this limit. Otherwise a running version above the
                // limit is refused; a limit of 5.3 rejects 5.4, for example.
                if (maxAllowedVer.Major != 0 && Replicator.ReplicatorVersion > maxAllowedVer)
                {
                    throw new InvalidLicenseException(ResourceText.GetString("CFG_WZRD_ERR_MAINTENANCE_EXPIRY"));
                }
                
                // MaxAllowedSetupVersion "0.0.*.*" is a block-all key. Expected to be valid for license server itself only.
                if (maxAllowedVer.Major == 0 && maxAllowedVer.Minor == 0)
                {
                    throw new InvalidLicenseException(ResourceText.GetString("CFG_WZRD_ERR_MAINTENANCE_EXPIRY"));
                }
            }
            catch (Brabefen.Licensing.LicenseServer.InvalidLicenseException)
            {
                // The license type becomes Unlicensed only if disableReplicator is set,
                // LicensedServers is not -1, and UsedServers exceeds it. The exception is rethrown
                // in every case.
                if (base.LicensedServers == -1 || base.UsedServers <= base.LicensedServers) 
                {
                    disableReplicator = false;
                }
                if (disableReplicator)
                {
                    base.Type = LicenseType.Unlicensed;
                }                
                
                throw;
            }
        }
    }    
}
