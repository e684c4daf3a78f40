using System.Security.Cryptography.X509Certificates;
using TelneDor.OPC.UA;

namespace TelneDor.OPC.PLCService
{
    /// <summary>
    /// The service has no user at hand, so it refuses: the certificate goes to the rejected store,
    /// and the operator trusts it from the tray.
    /// </summary>
    public class CertificateHandler : ICertificateHandler
    {
        public bool AcceptCertificate(X509Certificate2 cert)
        {
            return false;
        }
    }
}
