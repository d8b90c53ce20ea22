using System;
using System.Runtime.Serialization;

namespace Brabefen.Licensing.LicenseServer
{
    /// <summary>
    /// A licence key, licence or activation was refused, by the licence service or by the checks
    /// made on this side.
    /// </summary>
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message)
            : base(message)
        {
        }

        public InvalidLicenseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidLicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
