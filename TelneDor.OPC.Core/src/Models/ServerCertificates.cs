using System.Collections.Generic;

namespace TelneDor.OPC.Core.Models
{
    /// <summary>
    /// The certificates of the service's trusted and rejected stores, each as its raw DER bytes,
    /// which cross the IPC's JSON (an X509Certificate2 does not under Mono).
    /// </summary>
    public class ServerCertificates
    {
        public List<byte[]> TrustedCertificates { get; set; } = new List<byte[]>();
        public List<byte[]> RejectedCertificates { get; set; } = new List<byte[]>();
    }
}
