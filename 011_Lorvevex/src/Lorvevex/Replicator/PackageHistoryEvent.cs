/*
 * Wraps one typed row of a replication package's history and turns its stored integer columns into
 * enums and display text. HistoryEventInformationString builds a summary from the event type text,
 * the package data state and, for errored events, the event details. HistoryEventDetailsString
 * instead shows either a resource-formatted status, raw notification details or a scaled byte
 * count taken from HistoryEventData. HistoryEventDetails fills in state names when the row's
 * details column is empty. Server lookups and notification wording depend on the owning
 * ReplicationPackage passed to the constructor.
 */
using System;
using System.Data;
using System.Text;

using Microsoft.SharePoint;

using Brabefen;

using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.BusinessEntities;

namespace Lorvevex.Replicator
{
    public class PackageHistoryEvent : DatabaseBaseObject
    {
        #region "Enums"

        public enum EventOutcome
        {
            Error = -1,
            OK = 0,
            Warning = 1,
        }

        /// <summary>
        /// The numeric values are what the row's HistoryEvent column stores and what
        /// HistoryEventType casts back, so renumbering would change the meaning of existing rows:
        /// Error is -1, StateChange 0, then SendNotification 1 through EventStatus 5. The
        /// StringValue texts are the display names returned through StringEnum.GetStringValue.
        /// </summary>
        public enum EventType
        {
            [StringValue("Error")]
            Error = -1,
            [StringValue("State Change")]
            StateChange = 0, // Package State + details abount the changed State
            [StringValue("Send Notification")]
            SendNotification,
            [StringValue("Receive Notification")]
            ReceiveNotification,

            [StringValue("Waiting for Transfer")]
            WaitingForTransfer,
            [StringValue("Complete Transfer")]
            CompleteTransfer,
            [StringValue("Event Status")]
            EventStatus, // Detail = operation, Data = processed object count, 
        }

        #endregion

        #region "Constructors"

        public PackageHistoryEvent(ReplicationPackage Package, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            // The package is kept because notification wording checks its Adaptive flag and Server
            // resolves through its PublishServer.
            _replicationPackage = Package;
        }

        #endregion

        #region "Members"

        ReplicationPackage _replicationPackage;

        public ReplicationPackage ReplicationPackage
        {
            get
            {
                return _replicationPackage;
            }
        }

        internal PackageHistoryDS.PackageHistoryRow Row
        {
            get
            {
                // The base row is cast to the typed history row, so a row of any other type makes
                // this cast throw InvalidCastException.
                return (PackageHistoryDS.PackageHistoryRow)row;
            }
        }

        public EventType HistoryEventType
        {
            get
            {
                return (EventType)Row.HistoryEvent;
            }
        }

        public string HistoryEventTypeAsString
        {
            get
            {
                // An errored status gives only the transfer and notification types an "Error ..."
                // wording; every other type, StateChange included, falls through to its
                // StringValue text.
                if (PackageStatus == PackageStatus.Error)
                {
                    switch (HistoryEventType)
                    {
                        case EventType.WaitingForTransfer:
                            return "Error Waiting for Transfer";
                        case EventType.CompleteTransfer:
                            return "Error Completing Transfer";
                        case EventType.SendNotification:
                            return "Error Sending Notification";
                        case EventType.ReceiveNotification:
                            return "Error Receiving Notification";
                    }
                }

                return StringEnum.GetStringValue(HistoryEventType);
            }
        }

        public string HistoryEventInformationString
        {
            get
            {
                string sDetails = string.Empty;
                // The data state suffix is added only when its string value is non-empty, for
                // example CompleteTransfer with data state text "X" gives "Complete Transfer of
                // X".
                switch (HistoryEventType)
                {
                    case EventType.StateChange:
                        sDetails = HistoryEventDetails;
                        break;
                    case EventType.WaitingForTransfer:
                    case EventType.CompleteTransfer:
                        sDetails = HistoryEventTypeAsString;
                        sDetails += (!string.IsNullOrEmpty(StringEnum.GetStringValue(DataState))) ? (" of " + StringEnum.GetStringValue(DataState)) : string.Empty;
                        break;
                    case EventType.SendNotification:
                    case EventType.ReceiveNotification:
                        // Adaptive packages name the data state with " for "; non-adaptive ones
                        // show only the type text, and HistoryEventDetailsString shows their raw
                        // details instead.
                        if (ReplicationPackage.Adaptive)
                        {
                            sDetails = HistoryEventTypeAsString;
                            sDetails += (!string.IsNullOrEmpty(StringEnum.GetStringValue(DataState))) ? (" for " + StringEnum.GetStringValue(DataState)) : string.Empty;
                        }
                        else
                        {
                            sDetails = HistoryEventTypeAsString;
                        }
                        break;
                    case EventType.Error:
                        sDetails = HistoryEventTypeAsString;
                        sDetails += (!string.IsNullOrEmpty(StringEnum.GetStringValue(DataState))) ? (": " + StringEnum.GetStringValue(DataState)) : string.Empty;
                        break;
                    default:
                        sDetails = HistoryEventTypeAsString;
                        break;
                }

                // Details are appended only for a known package state with Error status, and
                // HistoryEventDetails may supply fallback state text when the details column is
                // empty.
                if ((PackageState != PackageState.Unknown) &&
                    PackageStatus == PackageStatus.Error &&
                    !string.IsNullOrEmpty(HistoryEventDetails))
                {
                    sDetails = sDetails + ". Details:" + HistoryEventDetails;
                }

                return sDetails;
            }
        }

        public string HistoryEventDetailsString
        {
            get
            {
                string sDetails = string.Empty;
                switch (HistoryEventType)
                {
                    case EventType.EventStatus:
                        // For EventStatus the data column carries the processed object count and
                        // the details carry the operation, both passed into the resource format.
                        sDetails = ResourceText.GetString("PACKAGE_HISTORY_EVENT_EVT_STATUS", HistoryEventData, HistoryEventDetails);
                        break;
                    case EventType.SendNotification:
                    case EventType.ReceiveNotification:
                        if (!this.ReplicationPackage.Adaptive)
                        {
                            sDetails = HistoryEventDetails;
                        }
                        break;
                    default:
                        // The byte count is divided by 1024 until the quotient would reach zero,
                        // keeping the fractional value of the last step: 1536 gives 1.5 and index
                        // 1, "KB"; 3,000,000 gives 2929.6875 then about 2.86 with index 2, "MB".
                        // Exactly 1024 is not above 1024 and stays "B", and zero or negative data
                        // leaves the text empty.
                        long lngBytes = HistoryEventData;
                        if (HistoryEventData > 0)
                        {
                            string[] strSuffix = { "B", "KB", "MB", "GB", "TB" };
                            int i = 0;
                            double dblBytes = HistoryEventData;
                            if (HistoryEventData > 1024)
                            {
                                // dblBytes is computed before lngBytes is divided, so it always
                                // holds the current whole quotient divided once more, matching the
                                // suffix index after the increment.
                                for (i = 0; (lngBytes / 1024) > 0; lngBytes /= 1024, i++)
                                {
                                    dblBytes = lngBytes / 1024.0;
                                }
                            }

                            sDetails = ResourceText.GetString("PACKAGE_HISTORY_XFERED_BYTES", dblBytes, strSuffix[i]);
                        }
                        break;
                }

                return sDetails;
            }
        }

        public PackageState PackageState
        {
            get
            {
                return (PackageState)Row.PackageState;
            }
        }

        public PackageStatus PackageStatus
        {
            get
            {
                return (PackageStatus)Row.PackageStatus;
            }
        }
        public string PackageStatusAsString
        {
            get
            {
                // Only Error and Warning have a label; OK and any other status show an empty
                // string.
                switch (PackageStatus)
                {
                    case PackageStatus.Error:
                        return "Error";
                    case PackageStatus.Warning:
                        return "Warning";
                    default:
                        return String.Empty;
                }
            }
        }
        public DateTime HistoryEventDate
        {
            get
            {
                return Row.HistoryTime;
            }
        }

        public DateTime LocalHistoryEventDate
        {
            // DateTime.ToLocalTime treats a value whose Kind is Unspecified as UTC, so the stored
            // time is assumed to be UTC unless marked Local.
            get { return Row.HistoryTime.ToLocalTime(); }
        }

        public PackageDataState DataState
        {
            get
            {
                return (PackageDataState)Row.PackageDataState;
            }
        }

        public string HistoryEventDetails
        {
            get
            {
                string sDetails = Row.HistoryEventDetails;

                // An empty or null details column is replaced by the package state text for
                // StateChange events and by the data state text for every other type.
                if (string.IsNullOrEmpty(sDetails))
                {
                    // Default these meanings so that old package histories will show this
                    switch (HistoryEventType)
                    {
                        case EventType.StateChange:
                            try
                            {
                                sDetails = StringEnum.GetStringValue(PackageState);
                            }
                            catch
                            {
                                sDetails = PackageState.ToString();
                            }
                            break;
                        default:
                            try
                            {
                                sDetails = StringEnum.GetStringValue(DataState);
                            }
                            catch
                            {
                                sDetails = DataState.ToString();
                            }
                            break;
                    }
                }

                return sDetails;
            }
        }

        /// <summary>
        /// Kept as an alias of HistoryEventData, so callers still compile but get an obsolete
        /// warning.
        /// </summary>
        [Obsolete]
        public long DataTransferredSize
        {
            get
            {
                return HistoryEventData;
            }
        }

        public long HistoryEventData
        {
            get
            {
                return Row.HistoryEventData;
            }
        }

        public long SequenceNumber
        {
            get
            {
                return Row.SequenceNumber;
            }
        }

        internal int ServerID
        {
            get
            {
                return Row.ServerId;
            }
        }

        public Server Server
        {
            get
            {
                // The server is looked up by the row's ServerId in the publish server's collection
                // on every access, with no caching.
                return ReplicationPackage.PublishServer.Servers[Row.ServerId];
            }
        }

        string _connectionName = string.Empty;
        public string ConnectionName
        {
            get
            {
                // The name is cached only once it is non-empty; a failed lookup is swallowed and
                // leaves the empty string, so the next access tries again.
                if (string.IsNullOrEmpty(_connectionName))
                {
                    try
                    {
                        _connectionName = Server.Name;
                    }
                    catch { }
                }

                return _connectionName;
            }
        }

        /// <summary>
        /// The count is read straight from the row's HistoryEventCount column each time.
        /// </summary>
        public long HistoryEventCount
        {
            get { return Row.HistoryEventCount; }
        }

        #endregion
    }
}
