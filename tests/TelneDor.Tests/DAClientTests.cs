using System;
using System.Collections.Concurrent;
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
        private readonly BlockingCollection<MeterReadingEventArgs> _readings = new BlockingCollection<MeterReadingEventArgs>();

        public DAClientTests()
        {
            _client.Reading += (s, e) => _readings.Add(e);
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        [Fact]
        public void ReadingsAreRaisedForDoublesAndBooleansButNotForOtherValues()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "3.5"), Item("M2", "True"), Item("M3", "n/a")) } });
            Subscribe(Url, "M1", "M2", "M3");

            Assert.Equal(new Dictionary<int, double> { { 1, 3.5 }, { 2, 1 } }, Take(2).ToDictionary(r => r.MeterId, r => r.MeterValue));
            Assert.False(_readings.TryTake(out _, 500));
        }

        [Fact]
        public void UrlWithSpacesConnectsByClsid()
        {
            Write(new { da = new[] { DA("Sim DA 2", Item("M1", "4")) } });
            Subscribe("opcda://localhost/Sim DA 2", "M1");

            Assert.Equal(4, Take(1)[0].MeterValue);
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
            Take(2);

            _client.RemoveItemFromSubscription(subscription, new OPCItem { ItemName = "M1", ItemPath = "M1", MeterId = 1 });
            Assert.Equal(new[] { 2 }, _client.FindSubscriptionByName(subscription.Name).Items.Select(i => i.MeterId));
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "5"), Item("M2", "6")) } });
            Assert.Equal(2, Take(1)[0].MeterId);
            Assert.False(_readings.TryTake(out _, 500));

            _client.RemoveItemFromSubscription(subscription, new OPCItem { ItemName = "M2", ItemPath = "M2", MeterId = 2 });
            Assert.False(_client.CheckIfSubscriptionExists(subscription.Name));
        }

        [Fact]
        public void SubscriptionWhoseItemsAllFailLeavesNoGroup()
        {
            Write(new { da = new[] { DA("Sim.DA.1", Item("M1", "1")) } });
            var subscription = Subscribe(Url, "Unknown");

            Assert.Empty(_client.Groups(Url));
            Assert.False(_client.CheckIfSubscriptionExists(subscription.Name));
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

        private List<MeterReadingEventArgs> Take(int count)
        {
            var readings = new List<MeterReadingEventArgs>();
            while (readings.Count < count)
            {
                Assert.True(_readings.TryTake(out var reading, 5000), "no reading came");
                readings.Add(reading);
            }
            return readings;
        }

        private class GroupsDAClient : DAClient
        {
            public GroupsDAClient() : base("test", false)
            {
            }

            public IEnumerable<OpcDaGroup> Groups(string url)
            {
                return _dctOPCServers[url.ToLower()].Groups;
            }
        }
    }
}
