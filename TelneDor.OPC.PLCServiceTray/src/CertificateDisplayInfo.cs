using System;
using System.Security.Cryptography.X509Certificates;

namespace TelneDor.OPC.PLCServiceTray
{
    /// <summary>
    /// One row of a certificate grid, made from a certificate's DER bytes.
    /// </summary>
    public class CertificateDisplayInfo
    {
        public CertificateDisplayInfo(byte[] rawData)
        {
            Certificate = new X509Certificate2(rawData);
        }

        public string Name => Certificate.GetNameInfo(X509NameType.SimpleName, false);
        public string Thumbprint => Certificate.Thumbprint;
        public DateTime Expiration => Certificate.NotAfter;
        public X509Certificate2 Certificate { get; }
    }
}
