/*
 * Takes the UA client's security configuration once, at construction, and keeps only its trusted
 * and rejected certificate lists. Reading the certificates returns their DER bytes. Trusting and
 * rejecting are the same Move by thumbprint, with source and target swapped. Every public call
 * opens the stores it needs and closes them before returning.
 */
using Opc.Ua;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TelneDor.IPC;
using TelneDor.OPC.Core.Models;
using TelneDor.OPC.UA;

namespace TelneDor.OPC.PLCService
{
    /// <summary>
    /// Answers the tray's ProcessMethodsClient: the certificates of the UA client's trusted and
    /// rejected stores, and moves between them.
    /// </summary>
    public class ProcessMethodsServer : AbstractIPCServer
    {
        private readonly SecurityConfiguration _security;

        /// <summary>
        /// Uses the configuration that UAClient builds, so the stores served here are the ones that
        /// configuration names for the UA client.
        /// </summary>
        public ProcessMethodsServer() : this(UAClient.BuildApplicationConfiguration(false))
        {
        }

        public ProcessMethodsServer(ApplicationConfiguration configuration)
        {
            // Only the security section is kept; the rest of the configuration is not referenced
            // again.
            _security = configuration.SecurityConfiguration;
        }

        protected override int Port => IPCPorts.PLCService;

        public ServerCertificates GetServerCertificates()
        {
            return new ServerCertificates
            {
                TrustedCertificates = RawData(_security.TrustedPeerCertificates),
                RejectedCertificates = RawData(_security.RejectedCertificateStore)
            };
        }

        public bool TrustCertificate(string thumbprint)
        {
            return Move(thumbprint, _security.RejectedCertificateStore, _security.TrustedPeerCertificates);
        }

        public bool RejectCertificate(string thumbprint)
        {
            return Move(thumbprint, _security.TrustedPeerCertificates, _security.RejectedCertificateStore);
        }

        private static List<byte[]> RawData(CertificateTrustList trustList)
        {
            using (var store = trustList.OpenStore())
            {
                // Waits on the enumeration synchronously and returns each certificate's DER bytes.
                // An empty store gives an empty list.
                return store.Enumerate().Result.Cast<X509Certificate2>().Select(c => c.RawData).ToList();
            }
        }

        /// <summary>
        /// False when the thumbprint is not in the source store.
        /// </summary>
        private static bool Move(string thumbprint, CertificateTrustList from, CertificateTrustList to)
        {
            // Both stores stay open for the whole move and are disposed in reverse order, even
            // when a step throws.
            using (var source = from.OpenStore())
            using (var target = to.OpenStore())
            {
                var found = source.FindByThumbprint(thumbprint).Result;
                if (found.Count == 0) return false;
                // The certificate is added to the target before it is deleted from the source. A
                // failure between the two steps leaves it in both stores rather than in neither.
                // Only the first match is copied.
                target.Add(found[0]).Wait();
                // The result is what Delete reports, not what Add did.
                return source.Delete(thumbprint).Result;
            }
        }
    }
}
