using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelneDor.OPC.Client;
using TelneDor.OPC.PLCService;
using Xunit;
using static TelneDor.Tests.TestPlant;

namespace TelneDor.Tests
{
    /// <summary>
    /// PLCClient against the web application's stand-in, started on the port of the configs.
    /// </summary>
    public class PLCClientTests : IDisposable
    {
        private const string UaUrl = "opc.tcp://localhost:4840";
        private const string DaUrl = "opcda://localhost/Sim.DA.1";
        private readonly string _meters = Path.Combine(Folder, "meters.json");
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly Process _web;
        private PLCClient _client;

        public PLCClientTests()
        {
            WriteMeters();
            _web = Process.Start(new ProcessStartInfo("mono", $"APIPlcService.exe http://127.0.0.1:8733/ \"{_meters}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Data is null when the output stream closes, and it is stored as an empty line.
            _web.OutputDataReceived += (s, e) => _output.Add(e.Data ?? "");
            _web.BeginOutputReadLine();
            Assert.True(_output.TryTake(out var line, 10000) && line.Contains("listening"), "the stand-in did not start");
        }

        public void Dispose()
        {
            // _client is null in tests that never called Client.
            _client?.Dispose();
            _web.Kill();
        }

        [Fact]
        public async Task InitSubscriptionPostsTheReadingsOfEditedPlantValues()
        {
            WritePlant(1.5, 2.5);
            // Meter 1 reads the UA node at a rate of 200 and meter 2 reads the DA item at a rate
            // of 100. Received sorts by meter, so arrival order does not matter.
            WriteMeters(Meter(1, UaUrl, "ns=2;s=M1", 200), Meter(2, DaUrl, "M2", 100));
            await Client().InitSubscription();
            Assert.Equal("1=1.5 2=2.5", Received(2));

            // New plant values must reach both protocols' subscriptions without any call on the
            // client.
            WritePlant(3.5, 4.5);
            Assert.Equal("1=3.5 2=4.5", Received(2));
        }

        [Fact]
        public async Task MeterUpdatesSubscribeInsertedMetersAndDropDeletedOnes()
        {
            WritePlant(1, 2, 3);
            WriteMeters(Meter(1, DaUrl, "M1", 100), Meter(2, DaUrl, "M2", 100));
            var client = Client();
            await client.InitSubscription();
            Assert.Equal("1=1 2=2", Received(2));

            // Meter 1 is deleted and meter 3 is added. Only meter 3's first value is posted,
            // because meter 2's value has not changed since its last reading.
            WriteMeters(Meter(2, DaUrl, "M2", 100), Meter(3, DaUrl, "M3", 200));
            await client.GetMeterUpdates();
            Assert.Equal("3=3", Received(1));
            // All three values change, but only the subscribed meters 2 and 3 post.
            WritePlant(10, 20, 30);
            Assert.Equal("2=20 3=30", Received(2));

            // Deleting meter 2 leaves only meter 3.
            WriteMeters(Meter(3, DaUrl, "M3", 200));
            await client.GetMeterUpdates();
            WritePlant(11, 21, 31);
            Assert.Equal("3=31", Received(1));
            // No line comes within a second, so deleted meter 2 posts nothing.
            Assert.False(_output.TryTake(out _, 1000));
        }

        [Fact]
        public void BrowsingGoesToUAOrDAByTheUrl()
        {
            WritePlant(1);
            var client = Client();

            Assert.Equal("Test PLC " + UaUrl, string.Join(",", client.GetOPCServers("opc.tcp://localhost").Select(s => s.ProgID + " " + s.Url)));
            Assert.Equal("Sim.DA.1 " + DaUrl, string.Join(",", client.GetOPCServers("localhost").Select(s => s.ProgID + " " + s.Url)));
            // A null item id browses the top of each server, where WritePlant(1) puts just M1.
            Assert.Equal("ns=2;s=M1", client.GetOPCItems(null, UaUrl).Single().ItemName);
            Assert.Equal("M1", client.GetOPCItems(null, DaUrl).Single().ItemName);
        }

        /// <summary>
        /// Through the example program: under Mono, FormsAuthentication reads only a program's own
        /// config, not that of the test assembly.
        /// </summary>
        [Theory]
        [InlineData("acme", "Signed in: .ASPXAUTH=")]
        [InlineData("nobody", "Sign-in failed: no forms cookie")]
        public void SignInGivesTheFormsCookieOnlyForAKnownUser(string username, string expected)
        {
            WritePlant(1);
            var example = Process.Start(new ProcessStartInfo("mono", $"Browse.exe Acme {username} localhost {DaUrl}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });

            // ReadToEnd returns only once the program closes its output, so the whole sign-in has
            // finished.
            Assert.Contains(expected, example.StandardOutput.ReadToEnd());
        }

        private PLCClient Client(string username = "acme")
        {
            var customer = new Customer { Name = "Acme", Username = username, Password = "acme-secret" };
            return _client = new PLCClient(customer, new UACredential[0], "http://127.0.0.1:8733/login", OpcProtocol.UADA, false, true, 2048, 5000, new CertificateHandler());
        }

        /// <summary>
        /// A UA server and a DA server, each with the meters M1.. holding these values.
        /// </summary>
        private static void WritePlant(params double[] values)
        {
            var ua = values.Select((v, i) => Node("ns=2;s=M" + (i + 1), v)).ToArray();
            // WritePlant(1, 2) gives UA nodes "ns=2;s=M1" = 1 and "ns=2;s=M2" = 2, and DA items M1
            // = 1 and M2 = 2.
            var da = values.Select((v, i) => Item("M" + (i + 1), v)).ToArray();
            // The null certificate and users are dropped from the JSON by TestPlant.Write.
            Write(new { ua = new[] { UA(UaUrl, null, null, ua) }, da = new[] { DA("Sim.DA.1", da) } });
        }

        private void WriteMeters(params object[] meters)
        {
            var customers = new[] { new { name = "Acme", username = "acme", password = "acme-secret", meters } };
            File.WriteAllText(_meters, Newtonsoft.Json.JsonConvert.SerializeObject(new { customers }));
        }

        private static object Meter(int meterId, string opcServerUrl, string plcTag, int rate)
        {
            // The property names become the meters file's keys.
            return new { meterId, plcTag, rate, opcServerUrl };
        }

        /// <summary>
        /// The readings the stand-in printed, as "meter=value", ordered by meter.
        /// </summary>
        private string Received(int count)
        {
            // Lazy: the lines are taken only when OrderBy enumerates, and each take waits up to 10
            // s.
            var readings = Enumerable.Range(0, count).Select(_ =>
            {
                Assert.True(_output.TryTake(out var line, 10000), "no reading came");
                // "meter 3, value 30" gives (3, "30"). The value stays as printed text, so "1.5"
                // is compared literally.
                var match = Regex.Match(line, @"meter (\d+), value (\S+)");
                return (meter: int.Parse(match.Groups[1].Value), value: match.Groups[2].Value);
            });
            return string.Join(" ", readings.OrderBy(r => r.meter).Select(r => $"{r.meter}={r.value}"));
        }
    }
}
