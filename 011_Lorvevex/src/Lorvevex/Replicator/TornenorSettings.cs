/*
 * Holds the Tornenor account and KPI push settings kept in the replicator configuration database.
 * Each getter loads its value the first time it is read, through a short-lived
 * ReplicatorConfigDAL, provided the configuration database exists, and caches it. Each setter only
 * changes the cached value and marks it dirty. Update then opens one DAL and writes just the dirty
 * values. The password is encrypted on write and decrypted on read, and the Replicator behind all
 * of this is created on first use.
 */
using Lorvevex.Replicator.Utilities;

using System;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Persists the Tornenor settings
    /// </summary>
    public class TornenorSettings
    {
        /// <summary>
        /// Created lazily by the Replicator property; every DAL here is built from it and its
        /// configuration database.
        /// </summary>
        private Lorvevex.Replicator.Replicator _replicator;
        /// <summary>
        /// Dirty flags are set only by the setters and decide which values Update writes.
        /// </summary>
        private bool _tornenorUserNameIsDirty;
        private bool _tornenorPasswordIsDirty;
        private bool _enableKPIPushToMonitorIsDirty;
        /// <summary>
        /// Nullable so that "not read yet" can be told apart from a stored false.
        /// </summary>
        private bool? _enableKPIPushToMonitor;
        private bool _lastAttemptKPIPushToMonitorIsDirty;
        private bool _lastSuccessKPIPushToMonitorIsDirty;
        /// <summary>
        /// An empty string or DateTime.MinValue marks the other caches as not read yet, so a stored
        /// empty or minimum value is fetched again on every get.
        /// </summary>
        private string _tornenorUserName = string.Empty;
        private string _tornenorPassword = string.Empty;
        private DateTime _lastAttemptKPIPushToMonitor = DateTime.MinValue;
        private DateTime _lastSuccessKPIPushToMonitor = DateTime.MinValue;

        /// <summary>
        /// Constructor
        /// </summary>
        public TornenorSettings()
        {
        }

        #region Properties
        public Lorvevex.Replicator.Replicator Replicator
        {
            get
            {
                if (_replicator == null)
                {
                    _replicator = new Replicator();
                }

                return _replicator;
            }
        }

        #region TornenorUserName
        public string TornenorUserName
        {
            get
            {
                // If the configuration database is missing, the empty string is returned and the
                // next read tries again.
                if (string.IsNullOrEmpty(_tornenorUserName))
                {
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                        using (dal)
                        {
                            _tornenorUserName = dal.GetTornenorUserName();
                        }
                    }
                }
                return _tornenorUserName;
            }
            set
            {
                _tornenorUserName = value;
                _tornenorUserNameIsDirty = true;
            }
        }
        #endregion

        #region TornenorPassword
        public string TornenorPassword
        {
            get
            {
                if (string.IsNullOrEmpty(_tornenorPassword))
                {
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                        using (dal)
                        {
                            // The stored password is encrypted; it is decrypted here and encrypted
                            // again in Update.
                            _tornenorPassword = Security.DecryptMessage(dal.GetTornenorPassword());
                        }
                    }
                }
                return _tornenorPassword;
            }
            set
            {
                _tornenorPassword = value;
                _tornenorPasswordIsDirty = true;
            }
        }
        #endregion

        #region EnableKPIPushToMonitor
        // NOTE: These are exposed as a public property so that the UI can know whether the
        // Check Box should be checked.
        public bool EnableKPIPushToMonitor
        {
            get
            {
                // If the configuration database does not exist the value stays null, and false
                // is returned until a later read finds it.
                if(_enableKPIPushToMonitor == null)
                { 
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                        using (dal)
                        {
                            _enableKPIPushToMonitor = dal.GetEnableKPIPushToMonitor();
                        }
                    }
                }
                return _enableKPIPushToMonitor.GetValueOrDefault();
            }
            set
            {
                _enableKPIPushToMonitor = value;
                _enableKPIPushToMonitorIsDirty = true;
            }
        }
        #endregion

        #region LastAttemptKPIPushToMonitor
        public DateTime LastAttemptKPIPushToMonitor
        {
            get
            {
                if (_lastAttemptKPIPushToMonitor == DateTime.MinValue)
                {
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                        using (dal)
                        {
                            _lastAttemptKPIPushToMonitor = dal.GetLastAttemptKPIPushToMonitor();
                        }
                    }
                }
                return _lastAttemptKPIPushToMonitor;
            }
            set
            {
                _lastAttemptKPIPushToMonitor = value;
                _lastAttemptKPIPushToMonitorIsDirty = true;
            }
        }
        #endregion

        #region LastSuccessKPIPushToMonitor
        public DateTime LastSuccessKPIPushToMonitor
        {
            get
            {
                if (_lastSuccessKPIPushToMonitor == DateTime.MinValue)
                {
                    if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabaseExists)
                    {
                        var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
                        using (dal)
                        {
                            _lastSuccessKPIPushToMonitor = dal.GetLastSuccessKPIPushToMonitor();
                        }
                    }
                }
                return _lastSuccessKPIPushToMonitor;
            }
            set
            {
                _lastSuccessKPIPushToMonitor = value;
                _lastSuccessKPIPushToMonitorIsDirty = true;
            }
        }
        #endregion

        #endregion

        #region Methods
        /// <summary>
        /// Updates the TornenorSettings to the database.
        /// </summary>
        public void Update()
        {
            // One DAL serves all writes; values never set through a property keep whatever the
            // database already holds.
            var dal = new Data.ReplicatorConfigDAL(this.Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (dal)
            {
                if (_tornenorUserNameIsDirty == true)
                {
                    dal.SetTornenorUserName(_tornenorUserName);
                }

                if (_tornenorPasswordIsDirty == true)
                {
                    dal.SetTornenorPassword(Security.EncryptMessage(_tornenorPassword));
                }

                if (_enableKPIPushToMonitorIsDirty == true)
                {
                    // The dirty flag is set only by the setter, which always assigns a value, so
                    // the nullable holds one whenever this runs.
                    dal.SetEnableKPIPushToMonitor((bool)_enableKPIPushToMonitor);
                }

                if (_lastAttemptKPIPushToMonitorIsDirty == true)
                {
                    dal.SetLastAttemptKPIPushToMonitor(_lastAttemptKPIPushToMonitor);
                }

                if (_lastSuccessKPIPushToMonitorIsDirty == true)
                {
                    dal.SetLastSuccessKPIPushToMonitor(_lastSuccessKPIPushToMonitor);
                }
            }
        }
        #endregion
    }
}
