/*
 * Implements the legacy certificate policy for web requests: it accepts a server certificate only
 * when the reported problem code is zero.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Lorvevex.Replicator
{
    class AcceptAllCertificatePolicy : ICertificatePolicy
    {
        public AcceptAllCertificatePolicy()
        {
        }

        public bool CheckValidationResult(ServicePoint sPoint,
           X509Certificate cert, WebRequest wRequest, int certProb)
        {

            return certProb == 0;
        }


    }
}
