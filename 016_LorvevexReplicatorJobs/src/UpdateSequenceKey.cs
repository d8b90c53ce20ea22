/*
 * Overwrites the stored inbound or outbound sequence number for one sequence key in the Url's web
 * application, the repadm UpdateSequenceKey operation. Exactly one of the two new numbers must be
 * given, and both are passed to PublishServer.UpdatePackageProcessedDetails. The number of
 * affected rows decides whether the updated message or the other message is written.
 */
using System;
using System.Xml.XPath;
using Lorvevex.Replicator.Utilities;
using System.Data;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;
using System.Net.NetworkInformation;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class UpdateSequenceKey : MapBase
    {
        /// <summary>
        /// Inbound input is stored in the "Last" fields and outbound input in the "Next" fields. A
        /// value left unset stays at -1 and is still passed to the update call.
        /// </summary>
        private string _sequenceKey;
        private bool _newLastSequenceNumberSet = false;
        private bool _newNextSequenceNumberSet = false;
        private long _newLastSequenceNumber = -1;
        private long _newNextSequenceNumber = -1;


        public UpdateSequenceKey() { }

        public override string Name
        {
            get
            {
                return "Update Sequence Key";
            }
        }

        public override string Description
        {
            get
            {
                string _desc = "Updates the sequence numbers for a given sequence key.";
                _desc += Environment.NewLine + Environment.NewLine;
                _desc += "Url                          - Enter a Url to a Web Application." + Environment.NewLine;
                _desc += "SequenceKey                  - Enter a sequence key to update." + Environment.NewLine;
                _desc += "NewInboundSequenceNumber     - Enter the new value for the inbound sequence" + Environment.NewLine;
                _desc += "                               number." + Environment.NewLine;
                _desc += "NewOutboundSequenceNumber    - Enter the new value for the outbound sequence" + Environment.NewLine;
                _desc += "                               number." + Environment.NewLine;

                return _desc;
            }
        }

        public override string Help
        {
            get
            {
                string _help = "Arguments:" + Environment.NewLine;
                _help += "\t-Url <Url>" + Environment.NewLine;
                _help += "\t-SequenceKey <Sequence Key>" + Environment.NewLine;
                _help += "\t[-NewInboundSequenceNumber <Sequence Number>]" + Environment.NewLine;
                _help += "\t[-NewOutboundSequenceNumber  <Sequence Number>]" + Environment.NewLine;
                
                return _help;
            }
        }

        public string SequenceKey
        {
            get
            {
                return _sequenceKey;
            }

            set
            {
                _sequenceKey = value;
            }
        }

        /// <summary>
        /// Convert.ToInt64 throws on non-numeric text and turns null into 0. Any successful set
        /// marks the inbound value as given, even when the value is -1.
        /// </summary>
        public string NewInboundSequenceNumber
        {
            get
            {
                return _newLastSequenceNumber.ToString();
            }
            set
            {
                _newLastSequenceNumber = Convert.ToInt64(value);
                _newLastSequenceNumberSet = true;
            }

        }

        /// <summary>
        /// Writes the outbound number into _newNextSequenceNumber and marks it as given. Execute
        /// uses this field to decide between outbound and inbound messages.
        /// </summary>
        public string NewOutboundSequenceNumber
        {
            get
            {
                return _newNextSequenceNumber.ToString();
            }
            set
            {
                _newNextSequenceNumber = Convert.ToInt64(value);
                _newNextSequenceNumberSet = true;
            }

        }

        public override string PreExecuteStatus()
        {
            return string.Empty;
        }

        /// <summary>
        /// The Url and the sequence key must be non-empty, and exactly one of the two numbers must
        /// have been set. Both combinations, none set and both set, are rejected before the
        /// database is touched.
        /// </summary>
        public override void Execute()
        {
            // make sure the appropriate arguments were passed in
            if (string.IsNullOrEmpty(Url))
            {
                throw new Exception(ResourceText.GetString("REPADM_ERR_URL_PARAM_MISSING"));
            }

            if (string.IsNullOrEmpty(SequenceKey))
            {
                throw new Exception(ResourceText.GetString("REPADM_UPDSEQKEY_SEQKEY_PARAM_MISSING"));
            }

            if (_newLastSequenceNumberSet && _newNextSequenceNumberSet)
            {
                throw new Exception(ResourceText.GetString("REPADM_UPDSEQKEY_LAST_AND_NEXT_SET"));
            }

            if (!_newNextSequenceNumberSet && !_newLastSequenceNumberSet)
            {
                throw new Exception(ResourceText.GetString("REPADM_UPDSEQKEY_LAST_NOR_NEXT_SET"));
            }

            // Both numbers are sent, and the unset one is -1. Example: -NewOutboundSequenceNumber
            // 42 sends last = -1 and next = 42.
            int rows = PublishServer.UpdatePackageProcessedDetails(PublishServer.SPWebApplication.Id, SequenceKey,
                                                                    _newLastSequenceNumber, _newNextSequenceNumber);
            // Outbound mode is inferred from the value rather than the set flag. In the 42 example
            // next is 42, so the outbound messages are used.
            bool obMode = _newNextSequenceNumber != -1;

            // A positive row count writes the updated message for the mode. Zero rows writes the
            // other message for the same mode instead of throwing.
            if (rows > 0)
            {
                if (obMode)
                {
                    Output.WriteVerbose(ResourceText.GetString("REPADM_UPDSEQKEY_OB_KEY_UPDATED", new object[] { SequenceKey }));
                }
                else
                {
                    Output.WriteVerbose(ResourceText.GetString("REPADM_UPDSEQKEY_IB_KEY_UPDATED", new object[] { SequenceKey }));
                }
            }
            else
            {
                if (obMode)
                {
                    Output.WriteVerbose(ResourceText.GetString("REPADM_UPDSEQKEY_OB_KEY_DNE", new object[] { SequenceKey }));
                }
                else
                {
                    Output.WriteVerbose(ResourceText.GetString("REPADM_UPDSEQKEY_IB_KEY_DNE", new object[] { SequenceKey }));
                }
            }
        }

        public override string PostExecuteStatus()
        {
            return string.Empty;
        }

    }
}
