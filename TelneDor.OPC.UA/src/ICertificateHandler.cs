/*
 * Declares a contract that gives a yes-or-no verdict on one X.509 certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace TelneDor.OPC.UA
{
    public interface ICertificateHandler
    {
        bool AcceptCertificate(X509Certificate2 cert);
    }
}
