/*
 * These tests run DAClient against the DA stub, and each test builds its own plant with
 * TestPlant.Write. Subscribe adds a subscription, and the Reading event feeds every reading into a
 * Readings queue that the asserts take from with timeouts. Some tests rewrite the plant mid-test
 * to change values or remove the server, and the polling stub turns this into new readings or a
 * lost connection. GroupsDAClient opens up the client's per-URL server table, so a test can check
 * which groups remain. xUnit creates a new instance for each test, so the client and its readings
 * start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelneDor.OPC.Core.Extensions;
using TelneDor.OPC.Core.Models;
using TelneDor.OPC.DA;
using TitaniumAS.Opc.Client.Da;
using Xunit;
using static TelneDor.Tests.TestPlant;

namespace TelneDor.Tests
{
    public class DAClientTests : IDisposable
    {
        private const string Url = "opcda://localhost/Sim.DA.1";
        private readonly GroupsDAClient _client = new GroupsDAClient();
        private readonly Readings _readings = new Readings();

        public DAClientTests()
        {
            _client.Reading += _readings.Add;
        }

        public void Dispose()
        {
            // Disconnects the client's servers so that no polling group of this test goes on into
            // the next one.
            _client.Dispose();
        }

        [Fact]
        public void ReadingsAreRaisedForDoublesAndBooleansButNotForOtherValues()
        {
            // The values are JSON strings, so the client has to parse them. "3.5" gives 3.5,
            // "True" gives 1, "2" gives 2, and "n/a" gives no reading. Taking three readings and
            // then seeing none for 500 ms shows that meter 3 is skipped and not just late.
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "3.5"), Item("M2", "True"), Item("M3", "n/a"), Item("M4", "2")) } });
            Subscribe(Url, "M1", "M2", "M3", "M4");

            Assert.Equal(new Dictionary<int, double> { { 1, 3.5 }, { 2, 1 }, { 4, 2 } }, _readings.Take(3).ToDictionary(r => r.MeterId, r => r.MeterValue));
            Assert.True(_readings.None(500));
        }

        [Fact]
        public void UrlWithSpacesConnectsByClsid()
        {
            // The URL path keeps its spaces: the stub's Uri constructor unescapes the %20s back to
            // "Sim DA 2". DA gives every server the same clsid, so a lookup by clsid also finds
            // this one.
            Write(new { da = new[] { DA("Sim DA 2", Item("M1", "4")) } });
            Subscribe("opcda://localhost/Sim DA 2", "M1");

            Assert.Equal(4, _readings.Take(1)[0].MeterValue);
        }

        [Fact]
        public void AServerThatWentAwayIsConnectedAgain()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "1")) } });
            Subscribe("opcda://127.0.0.1/Sim.DA.1", "M1");
            _readings.Take(1);
            // With no DA servers left, the stub's server disappears from the plant, and no reading
            // may come for 500 ms.
            Write(new { da = new object[0] });
            Assert.True(_readings.None(500));

            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "2")) } });
            // The stub's AddGroup throws on a disconnected server. A reading of 2 after
            // subscribing again therefore shows that the client opened a new connection.
            Subscribe("opcda://127.0.0.1/Sim.DA.1", "M1");
            Assert.Equal(2, _readings.Take(1)[0].MeterValue);
        }

        [Theory]
        [InlineData(false, "opcda://localhost/Sim.DA.1")]
        [InlineData(true, "opcda://127.0.0.1/Sim.DA.1")]
        public void ServersOnAHostCarryTheQueriedHostOnlyWhenLocalhostIsReplaced(bool replaceLocalhost, string url)
        {
            Write(new { da = new[] { DA("Sim.DA.1") } });
            using (var client = new DAClient("test", replaceLocalhost))
            {
                Assert.Equal(new[] { url }, client.GetOPCServers("127.0.0.1").Select(s => s.Url));
            }
        }

        [Fact]
        public void RemovingItemsKeepsTheOthersAndTheLastRemovesTheSubscription()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "1"), Item("M2", "2")) } });
            var subscription = Subscribe(Url, "M1", "M2");
            // Drains the first value of each item, so the next Take sees only changes.
            _readings.Take(2);

            _client.RemoveItemFromSubscription(subscription, new OPCItem { ItemName = "M1", ItemPath = "M1", MeterId = 1 });
            Assert.Equal(new[] { 2 }, _client.FindSubscriptionByName(subscription.Name).Items.Select(i => i.MeterId));
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "5"), Item("M2", "6")) } });
            // Both values changed, but exactly one reading comes, for meter 2, and None confirms
            // that M1 stays silent.
            Assert.Equal(2, _readings.Take(1)[0].MeterId);
            Assert.True(_readings.None(500));

            _client.RemoveItemFromSubscription(subscription, new OPCItem { ItemName = "M2", ItemPath = "M2", MeterId = 2 });
            // Removing the last item removes the whole subscription, not just the item.
            Assert.False(_client.CheckIfSubscriptionExists(subscription.Name));
        }

        [Fact]
        public void SubscriptionWhoseItemsAllFailLeavesNoGroup()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "1")) } });
            // "Unknown" is not in the plant, so the stub answers with its unknown-item error and
            // the client keeps neither a group nor a subscription.
            var subscription = Subscribe(Url, "Unknown");

            Assert.Empty(_client.Groups(Url));
            Assert.False(_client.CheckIfSubscriptionExists(subscription.Name));
        }

        [Fact]
        public void UpdatingANewSubscriptionWithoutItemsSubscribesTheItem()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "2")) } });
            // IsActive is left false and Items empty. Updating with one item must still subscribe
            // it and produce its first reading.
            var subscription = new OPCSubscription { Name = Url.GetSubscriptionName(100), ServerUrl = Url, UpdateRate = 100, Items = new List<OPCItem>() };
            _client.UpdateSubscription(subscription, new OPCItem { ItemName = "M1", ItemPath = "M1", MeterId = 1 });

            Assert.Equal(2, _readings.Take(1)[0].MeterValue);
            Assert.True(_client.CheckIfSubscriptionExists(subscription.Name));
        }

        private OPCSubscription Subscribe(string url, params string[] itemIds)
        {
            var subscription = new OPCSubscription
            {
                Name = url.GetSubscriptionName(100),
                ServerUrl = url,
                UpdateRate = 100,
                IsActive = true,
                Items = itemIds.Select((id, i) => new OPCItem { ItemName = id, ItemPath = id, MeterId = i + 1 }).ToList()
            };
            _client.AddSubscription(subscription);
            return subscription;
        }

        private class GroupsDAClient : DAClient
        {
            public GroupsDAClient() : base("test", false)
            {
            }

            public IEnumerable<OpcDaGroup> Groups(string url)
            {
                // The table is read by the lowercased URL.
                return _dctOPCServers[url.ToLower()].Groups;
            }
        }
    }
}
