/*
 * Tests UAClient against a test plant that each test first describes with WriteMeters: one server
 * at Url with a Meters folder of numbered meters. Client builds a fresh configuration whose
 * certificate stores live in a per-test folder, and it routes every Reading event into _readings.
 * Tests then wait for readings with Take, or check for silence with None. The tests cover adding,
 * updating and removing subscriptions, browsing, accepting or rejecting the server certificate,
 * and choosing a credential by server URL.
 */
using Opc.Ua;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TelneDor.OPC.Core.Extensions;
using TelneDor.OPC.Core.Models;
using TelneDor.OPC.PLCService;
using TelneDor.OPC.UA;
using Xunit;
using static TelneDor.Tests.TestPlant;

namespace TelneDor.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test and disposes it afterwards, so every field here
    /// belongs to a single test.
    /// </summary>
    public class UAClientTests : IDisposable
    {
        private const string Url = "opc.tcp://localhost:4840";
        internal static readonly string Certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "server.der");
        private static readonly object[] Operator = { new { username = "operator", password = "secret" } };
        /// <summary>
        /// A new Guid per test keeps each test's own, trusted and rejected stores apart, so a
        /// certificate that one test rejects never affects another test.
        /// </summary>
        private readonly string _folder = Path.Combine(Folder, Guid.NewGuid().ToString());
        private readonly Readings _readings = new Readings();
        /// <summary>
        /// Client assigns this, and the certificate tests read it afterwards to inspect the stores
        /// that the client used.
        /// </summary>
        private ApplicationConfiguration _configuration;
        /// <summary>
        /// Holds only the most recent client, so a client that a test replaces must be disposed by
        /// that test.
        /// </summary>
        private UAClient _client;

        public void Dispose()
        {
            _client?.Dispose();
        }

        [Fact]
        public void EditedPlantValueRaisesReading()
        {
            WriteMeters(null, null, 12.5, 1);
            Client().AddSubscription(Subscription(200, 1));
            Assert.Equal(12.5, _readings.Take(1)[0].MeterValue);

            WriteMeters(null, null, 13.5, 1);
            Assert.Equal(13.5, _readings.Take(1)[0].MeterValue);

            // M1 now holds a text value instead of a number, and the test expects that change to
            // produce no reading within a second.
            Write(new { ua = new[] { UA(Url, null, null, Node("ns=2;s=Meters", null, Node("ns=2;s=Meters.M1", "n/a"))) } });
            Assert.True(_readings.None(1000));
        }

        [Fact]
        public void MeterGivenAnotherNodeIsReadFromIt()
        {
            WriteMeters(null, null, 1, 2);
            var client = Client();
            var subscription = Subscription(200, 1);
            client.AddSubscription(subscription);
            // Consumes the first reading so that the next Take sees only the reading that follows
            // the update.
            _readings.Take(1);

            // The item keeps MeterId 1 but now points at M2, which holds 1 + 2 - 1 = 2, so the
            // reading is (1, 2.0).
            client.UpdateSubscription(subscription, new OPCItem { ItemName = "ns=2;s=Meters.M2", MeterId = 1 });
            Assert.Equal((1, 2.0), _readings.Take(1).Select(r => (r.MeterId, r.MeterValue)).Single());
        }

        [Fact]
        public void ADisposedClientNoLongerJudgesCertificates()
        {
            WriteMeters(Certificate, null, 1, 1);
            // The refusing client is disposed before it connects; the second client reuses the
            // same configuration and stores, so a successful browse shows that the old handler is
            // no longer consulted.
            Client(false, new Handler { Accepts = false }).Dispose();
            _client = new UAClient("test", new IUACredential[0], false, 5000, new Handler { Accepts = true }, _configuration);

            Assert.NotEmpty(_client.GetOPCItems(null, Url));
        }

        /// <summary>
        /// Rows in order: accept-all connects without asking; a certificate already rejected and
        /// one failing validation both stay rejected without asking; otherwise the handler's answer
        /// decides whether the certificate is trusted or rejected.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, false, true, null)]
        [InlineData(false, true, false, true, false, "rejected")]
        [InlineData(false, false, true, true, false, "rejected")]
        [InlineData(false, false, false, true, true, "trusted")]
        [InlineData(false, false, false, false, false, "rejected")]
        public async Task ServerCertificateIsAcceptedOrRejected(bool acceptAll, bool alreadyRejected, bool invalid, bool handlerAccepts, bool connects, string store)
        {
            WriteMeters(Certificate, null, 1, 1);
            var handler = new Handler { Accepts = handlerAccepts };
            var client = Client(acceptAll, handler);
            var security = _configuration.SecurityConfiguration;
            var certificate = new X509Certificate2(Certificate);
            // Raising the required key size makes the server certificate fail validation in this
            // test.
            if (invalid) security.MinimumCertificateKeySize = 4096;
            if (alreadyRejected) X509Utils.AddToStore(certificate, "Directory", security.RejectedCertificateStore.StorePath);

            // The client counts as connected exactly when browsing throws nothing.
            Assert.Equal(connects, Record.Exception(() => client.GetOPCItems(null, Url)) == null);
            Assert.Equal(store == "trusted", (await security.TrustedPeerCertificates.OpenStore().FindByThumbprint(certificate.Thumbprint)).Count == 1);
            Assert.Equal(store == "rejected", (await security.RejectedCertificateStore.OpenStore().FindByThumbprint(certificate.Thumbprint)).Count == 1);
            // The handler is consulted only when accept-all, an earlier rejection and failed
            // validation have not already decided the outcome.
            Assert.Equal(!acceptAll && !alreadyRejected && !invalid, handler.Asked);
        }

        [Theory]
        [InlineData(Url, "operator", "secret", true)]
        [InlineData("*", "operator", "secret", true)]
        [InlineData(Url, "", "", false)]
        public void CredentialIsChosenByServerUrl(string serverUrl, string username, string password, bool connects)
        {
            WriteMeters(null, Operator, 1, 1);
            // The first credential targets a different server with a wrong password, so only the
            // second one, chosen by its ServerUrl, may be used for Url; "*" matches any server,
            // and empty values fail to log in.
            var client = Client(false, null, new UACredential { ServerUrl = "opc.tcp://other:4840", Username = "operator", Password = "wrong" },
                new UACredential { ServerUrl = serverUrl, Username = username, Password = password });

            Assert.Equal(connects, Record.Exception(() => client.GetOPCItems(null, Url)) == null);
        }

        [Fact]
        public void MeterSampledEveryMinuteIsReadWhenNoReadingCame()
        {
            WriteMeters(null, null, 7, 1);
            // With a 60000 ms rate, the reading must arrive within the 30000 ms that Take waits.
            Client().AddSubscription(Subscription(60000, 1));

            // The stand-in publishes first after one interval, so this reading is the manual read.
            Assert.Equal(7, _readings.Take(1, 30000)[0].MeterValue);
        }

        [Fact]
        public void BrowsingListsTheTopNodesThenTheItemsOfANode()
        {
            WriteMeters(null, null, 1, 1);
            var client = Client();

            // Single also asserts that the server exposes exactly one top node.
            var top = client.GetOPCItems(null, Url).Single();
            Assert.Equal(("ns=2;s=Meters", "Meters", true, false), (top.ItemName, top.Name, top.HasChildren, top.IsItem));
            var item = client.GetOPCItems(top.ItemName, Url).Single();
            Assert.Equal(("ns=2;s=Meters.M1", "M1", false, true), (item.ItemName, item.Name, item.HasChildren, item.IsItem));
        }

        [Fact]
        public void RemovedItemAndSubscriptionGiveNoMoreReadings()
        {
            WriteMeters(null, null, 1, 2);
            var client = Client();
            var subscription = Subscription(200, 2);
            client.AddSubscription(subscription);
            _readings.Take(2);

            client.RemoveItemFromSubscription(subscription, new OPCItem { ItemName = "ns=2;s=Meters.M1", MeterId = 1 });
            // Removing M1 leaves only meter 2 in the stored subscription.
            Assert.Equal(new[] { 2 }, client.FindSubscriptionByName(subscription.Name).Items.Select(i => i.MeterId));
            // The meters now hold 5 and 6, but only meter 2 is still monitored.
            WriteMeters(null, null, 5, 2);
            Assert.Equal(2, _readings.Take(1)[0].MeterId);
            Assert.True(_readings.None(500));

            Assert.True(client.RemoveSubscription(subscription));
            Assert.False(client.CheckIfSubscriptionExists(subscription.Name));
            WriteMeters(null, null, 9, 2);
            Assert.True(_readings.None(1000));
        }

        /// <summary>
        /// One server at Url with the folder Meters and its meters M1.. (value, value + 1, ..).
        /// </summary>
        private static void WriteMeters(string certificate, object[] users, double value, int count)
        {
            // Meter i holds value + i - 1; for example, value 1 and count 2 give M1 = 1 and M2 =
            // 2.
            var meters = Enumerable.Range(1, count).Select(i => Node("ns=2;s=Meters.M" + i, value + i - 1)).ToArray();
            Write(new { ua = new[] { UA(Url, certificate, users, Node("ns=2;s=Meters", null, meters)) } });
        }

        private static OPCSubscription Subscription(int rate, int count)
        {
            return new OPCSubscription
            {
                Name = Url.GetSubscriptionName(rate),
                ServerUrl = Url,
                UpdateRate = rate,
                IsActive = true,
                Items = Enumerable.Range(1, count).Select(i => new OPCItem { ItemName = "ns=2;s=Meters.M" + i, MeterId = i }).ToList()
            };
        }

        private UAClient Client(bool acceptAll = false, ICertificateHandler handler = null, params IUACredential[] credentials)
        {
            // Each call builds a new configuration over the same folder, so stores that one client
            // filled are visible to the next.
            _configuration = Configuration(_folder);
            _client = new UAClient("test", credentials, acceptAll, 5000, handler, _configuration);
            // The handler is attached before any subscription is added, so no reading is missed.
            _client.Reading += _readings.Add;
            return _client;
        }

        /// <summary>
        /// The service's configuration with its certificate stores in this folder.
        /// </summary>
        internal static ApplicationConfiguration Configuration(string folder)
        {
            var configuration = UAClient.BuildApplicationConfiguration(false);
            var security = configuration.SecurityConfiguration;
            security.ApplicationCertificate.StorePath = Path.Combine(folder, "own");
            security.TrustedPeerCertificates.StorePath = Path.Combine(folder, "trusted");
            security.RejectedCertificateStore.StorePath = Path.Combine(folder, "rejected");
            return configuration;
        }

        /// <summary>
        /// Records whether the client asked it and answers with Accepts, letting the theory check
        /// when the handler is consulted.
        /// </summary>
        private class Handler : ICertificateHandler
        {
            public bool Accepts { get; set; }
            public bool Asked { get; private set; }

            public bool AcceptCertificate(X509Certificate2 cert)
            {
                Asked = true;
                return Accepts;
            }
        }
    }
}
