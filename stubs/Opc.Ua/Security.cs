// Stand-in for the OPC UA stack: configuration and Directory certificate stores; see Types.cs.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Opc.Ua
{
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public TraceConfiguration TraceConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; } = new CertificateValidator();
    }

    public class SecurityConfiguration
    {
        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedIssuerCertificates { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
        public CertificateTrustList RejectedCertificateStore { get; set; }
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool AddAppCertToTrustedStore { get; set; }
        public ushort MinimumCertificateKeySize { get; set; }
    }

    public class TransportQuotas
    {
        public int OperationTimeout { get; set; }
        public int MaxStringLength { get; set; }
        public int MaxByteStringLength { get; set; }
        public int MaxArrayLength { get; set; }
        public int MaxMessageSize { get; set; }
        public int MaxBufferSize { get; set; }
        public int ChannelLifetime { get; set; }
        public int SecurityTokenLifetime { get; set; }
    }

    public class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
        public StringCollection WellKnownDiscoveryUrls { get; set; }
        public int MinSubscriptionLifetime { get; set; }
    }

    public class TraceConfiguration
    {
        public string OutputFilePath { get; set; }
        public bool DeleteOnLoad { get; set; }
    }

    public class CertificateIdentifier
    {
        public CertificateIdentifier()
        {
        }

        public CertificateIdentifier(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// The certificate itself, else the one in the store whose common name SubjectName names.
        /// </summary>
        public async Task<X509Certificate2> Find(bool needPrivateKey)
        {
            if (Certificate != null) return Certificate;
            using (var store = new DirectoryCertificateStore(StorePath))
            {
                return (await store.Enumerate()).Cast<X509Certificate2>()
                    .FirstOrDefault(c => SubjectName.StartsWith("CN=" + c.GetNameInfo(X509NameType.SimpleName, false) + ","));
            }
        }
    }

    public class CertificateTrustList
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }

        public ICertificateStore OpenStore()
        {
            return new DirectoryCertificateStore(StorePath);
        }
    }

    public interface ICertificateStore : IDisposable
    {
        Task<X509Certificate2Collection> Enumerate();
        Task<X509Certificate2Collection> FindByThumbprint(string thumbprint);
        Task Add(X509Certificate2 certificate);
        Task<bool> Delete(string thumbprint);
    }

    /// <summary>
    /// A folder of DER files, one per certificate, named by thumbprint. %CommonApplicationData% and
    /// backslashes in the path become this machine's.
    /// </summary>
    public class DirectoryCertificateStore : ICertificateStore
    {
        private readonly string _folder;

        public DirectoryCertificateStore(string storePath)
        {
            _folder = storePath
                .Replace("%CommonApplicationData%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Reads .der files straight from the folder. The stack's directory store keeps its
        /// certificates in a certs subfolder.
        /// </summary>
        public Task<X509Certificate2Collection> Enumerate()
        {
            var certificates = new X509Certificate2Collection();
            if (Directory.Exists(_folder))
            {
                foreach (var file in Directory.GetFiles(_folder, "*.der")) certificates.Add(new X509Certificate2(file));
            }
            return Task.FromResult(certificates);
        }

        public async Task<X509Certificate2Collection> FindByThumbprint(string thumbprint)
        {
            return (await Enumerate()).Find(X509FindType.FindByThumbprint, thumbprint, false);
        }

        public Task Add(X509Certificate2 certificate)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllBytes(Path.Combine(_folder, certificate.Thumbprint + ".der"), certificate.RawData);
            return Task.CompletedTask;
        }

        public Task<bool> Delete(string thumbprint)
        {
            var file = Path.Combine(_folder, thumbprint + ".der");
            var found = File.Exists(file);
            if (found) File.Delete(file);
            return Task.FromResult(found);
        }

        public void Dispose()
        {
        }
    }

    public static class X509Utils
    {
        /// <summary>
        /// storeType is ignored in this stub and every path is opened as a directory store. The
        /// stack opens the store of the given type.
        /// </summary>
        public static void AddToStore(X509Certificate2 certificate, string storeType, string storePath)
        {
            new DirectoryCertificateStore(storePath).Add(certificate).Wait();
        }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    public class CertificateValidationEventArgs : EventArgs
    {
        internal CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate)
        {
            Error = error;
            Certificate = certificate;
        }

        public ServiceResult Error { get; }
        public X509Certificate2 Certificate { get; }
        public bool Accept { get; set; }
    }

    /// <summary>
    /// Reads the trust lists at each validation, so Update has nothing to load.
    /// </summary>
    public class CertificateValidator
    {
        public event CertificateValidationEventHandler CertificateValidation;

        public Task Update(ApplicationConfiguration configuration)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A certificate that has expired, is not yet valid or has a key shorter than the minimum is
        /// invalid; one that is not in the trusted store is untrusted. Either is refused unless a
        /// CertificateValidation handler accepts it, and a refused one is written to the rejected store.
        /// </summary>
        internal void Validate(SecurityConfiguration security, X509Certificate2 certificate)
        {
            // This stub never reads AutoAcceptUntrustedCertificates and builds no issuer chain.
            // The stack accepts untrusted certificates when that flag is set, and checks the chain
            // against the trusted issuer store.
            uint error = 0;
            if (certificate.NotAfter < DateTime.Now || certificate.NotBefore > DateTime.Now ||
                certificate.PublicKey.Key.KeySize < security.MinimumCertificateKeySize)
            {
                error = StatusCodes.BadCertificateInvalid;
            }
            else
            {
                using (var store = security.TrustedPeerCertificates.OpenStore())
                {
                    if (store.FindByThumbprint(certificate.Thumbprint).Result.Count == 0) error = StatusCodes.BadCertificateUntrusted;
                }
            }
            if (error == 0) return;
            var e = new CertificateValidationEventArgs(new ServiceResult(error, "Certificate of " + certificate.Subject), certificate);
            CertificateValidation?.Invoke(this, e);
            if (e.Accept) return;
            X509Utils.AddToStore(certificate, security.RejectedCertificateStore.StoreType, security.RejectedCertificateStore.StorePath);
            throw new ServiceResultException(error, "Certificate refused: " + certificate.Subject);
        }
    }
}
