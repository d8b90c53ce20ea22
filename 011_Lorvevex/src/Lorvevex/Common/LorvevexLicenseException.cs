/*
 * Carries an InvalidActivationReasons value with the licence exception's message, and keeps it
 * across serialization: GetObjectData stores it as an int under "Reason", and the serialization
 * constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using Brabefen.Licensing.LicenseServer;

namespace Lorvevex.Common
{
    /// <summary>
    /// A licence that is not valid on this farm, with the reason why.
    /// </summary>
    [Serializable]
    public class LorvevexLicenseException : InvalidLicenseException
    {
        private readonly InvalidActivationReasons _reason;

        public LorvevexLicenseException(string message, InvalidActivationReasons reason)
            : base(message)
        {
            this._reason = reason;
        }

        protected LorvevexLicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key and the int cast must match GetObjectData's; if the data has no "Reason"
            // entry, GetInt32 throws and the exception cannot be rebuilt.
            this._reason = (InvalidActivationReasons)info.GetInt32("Reason");
        }

        public InvalidActivationReasons Reason
        {
            get { return this._reason; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Reason", (int)this._reason);
        }
    }
}
