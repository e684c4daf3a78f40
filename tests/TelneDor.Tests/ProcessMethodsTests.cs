/*
 * These tests run the tray's ProcessMethodsClient over TCP against the service's
 * ProcessMethodsServer. One test moves a certificate between the server's trusted and rejected
 * stores. Another checks what the client returns when nothing is listening. A raw TcpListener
 * stands in for the service to check that the client joins a reply sent in several pieces. A
 * server subclass and a client subclass show that a method is reached by its name through
 * GetFromService, with its arguments and result passed through. The servers start asynchronously,
 * so the asserts spin until the first answer comes.
 */
using Opc.Ua;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelneDor.IPC;
using TelneDor.OPC.PLCService;
using TelneDor.OPC.PLCServiceTray;
using Xunit;

namespace TelneDor.Tests
{
    /// <summary>
    /// The tray's client against the service's IPC server.
    /// </summary>
    public class ProcessMethodsTests
    {
        private readonly ProcessMethodsClient _client = new ProcessMethodsClient();

        [Fact]
        public void TrustAndRejectMoveACertificateBetweenTheServicesStores()
        {
            // A new folder for each run, so both stores start empty apart from the certificate
            // added next.
            var configuration = UAClientTests.Configuration(Path.Combine(TestPlant.Folder, Guid.NewGuid().ToString()));
            var thumbprint = new X509Certificate2(UAClientTests.Certificate).Thumbprint;
            // Starts with the certificate in the rejected store only.
            X509Utils.AddToStore(new X509Certificate2(UAClientTests.Certificate), "Directory", configuration.SecurityConfiguration.RejectedCertificateStore.StorePath);
            using (var cancellation = new CancellationTokenSource())
            {
                new ProcessMethodsServer(configuration).StartWebServerForRemoteControl(cancellation.Token);
                Assert.True(SpinWait.SpinUntil(() => _client.GetServerCertificates().RejectedCertificates.Any(), 5000), "the server did not answer");
                // Nothing is trusted and one certificate is rejected.
                Assert.Equal(" | " + thumbprint, Lists());

                Assert.True(_client.TrustCertificate(thumbprint));
                Assert.Equal(thumbprint + " | ", Lists());
                // The second trust fails, because the certificate is no longer in the rejected
                // store.
                Assert.False(_client.TrustCertificate(thumbprint));

                Assert.True(_client.RejectCertificate(thumbprint));
                Assert.Equal(" | " + thumbprint, Lists());
                Assert.False(_client.RejectCertificate(thumbprint));
                // Stops the server so that a later test can take the port.
                cancellation.Cancel();
            }
        }

        [Fact]
        public void WithoutTheServiceTheListsAreEmptyAndMovesFail()
        {
            // With nothing listening, the client gives empty lists instead of throwing, and every
            // move returns false.
            var certificates = _client.GetServerCertificates();

            Assert.Empty(certificates.TrustedCertificates.Concat(certificates.RejectedCertificates));
            Assert.False(_client.TrustCertificate("00"));
            Assert.False(_client.RejectCertificate("00"));
        }

        [Fact]
        public void AReplyArrivingInPiecesIsReadWhole()
        {
            // The test listens on the service's port itself, so the client talks to it as if it
            // were the service.
            var listener = new TcpListener(IPAddress.Loopback, IPCPorts.PLCService);
            listener.Start();
            var service = Task.Run(() =>
            {
                using (var connection = listener.AcceptTcpClient())
                {
                    // After the one connection is accepted, the port is freed for later tests.
                    listener.Stop();
                    var stream = connection.GetStream();
                    // Reads and discards the request.
                    stream.Read(new byte[8192], 0, 8192);
                    // The JSON is split inside a property name. The client must join both pieces
                    // before parsing, and the rejected list then holds the bytes 1, 2, 3.
                    foreach (var piece in new[] { "{\"TrustedCertificates\":[],\"Rejected", "Certificates\":[\"AQID\"]}" })
                    {
                        // The pieces are ASCII, so the character count equals the byte count. The
                        // 500 ms pause makes the pieces arrive as separate reads.
                        stream.Write(Encoding.UTF8.GetBytes(piece), 0, piece.Length);
                        Thread.Sleep(500);
                    }
                }
            });

            Assert.Equal(new byte[] { 1, 2, 3 }, _client.GetServerCertificates().RejectedCertificates.Single());
            service.Wait();
        }

        [Fact]
        public void AServiceMethodTakesANumber()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                new NumberServer().StartWebServerForRemoteControl(cancellation.Token);
                // The call is sent with the name "Twice" and the number 21, and the server's
                // method of that name must return 42.
                Assert.True(SpinWait.SpinUntil(() => new NumberClient().Twice(21) == 42, 5000));
                cancellation.Cancel();
            }
        }

        private class NumberServer : ProcessMethodsServer
        {
            public NumberServer() : base(UAClientTests.Configuration(TestPlant.Folder))
            {
            }

            public int Twice(int number)
            {
                return 2 * number;
            }
        }

        private class NumberClient : ProcessMethodsClient
        {
            public int Twice(int number)
            {
                return GetFromService<int>("Twice", new object[] { number });
            }
        }

        /// <summary>
        /// "trusted thumbprints | rejected thumbprints", as the tray's grids show them.
        /// </summary>
        private string Lists()
        {
            var certificates = _client.GetServerCertificates();
            return Thumbprints(certificates.TrustedCertificates) + " | " + Thumbprints(certificates.RejectedCertificates);
        }

        private static string Thumbprints(IEnumerable<byte[]> certificates)
        {
            // Joins each certificate's thumbprint with spaces, and gives an empty string for no
            // certificates.
            return string.Join(" ", certificates.Select(c => new CertificateDisplayInfo(c).Thumbprint));
        }
    }
}
