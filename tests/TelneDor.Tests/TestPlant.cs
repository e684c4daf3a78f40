using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelneDor.OPC.Core.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneDor.Tests
{
    /// <summary>
    /// Writes the plant file that the OPC stand-ins read and points OPC_PLANT_FILE at it.
    /// </summary>
    internal static class TestPlant
    {
        /// <summary>
        /// One temporary folder for the whole run, created on first use.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telnedor-tests-" + Guid.NewGuid())).FullName;

        public static void Write(object plant)
        {
            var path = Path.Combine(Folder, "plant.json");
            // Each call replaces the whole plant, and null members are left out of the JSON.
            File.WriteAllText(path, JsonConvert.SerializeObject(plant, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            Environment.SetEnvironmentVariable("OPC_PLANT_FILE", path);
        }

        public static object DA(string progId, params object[] items)
        {
            // Every DA server gets host localhost and the same clsid.
            return new { host = "localhost", progId, clsid = "6a1c3e0e-2b53-4f3b-9a35-0c7d2f1e9b11", items };
        }

        public static object Item(string itemId, object value)
        {
            return new { itemId, name = itemId, value };
        }

        public static object UA(string url, string certificate, object[] users, params object[] nodes)
        {
            return new { url, name = "Test PLC", certificate, users, nodes };
        }

        public static object Node(string nodeId, object value, params object[] children)
        {
            // The name is the text after the last '.' or '=', so "ns=2;s=M1" gives "M1".
            return new { nodeId, name = nodeId.Split('.', '=').Last(), value, children };
        }
    }

    /// <summary>
    /// Collects the readings that an OPC client raises.
    /// </summary>
    internal class Readings
    {
        private readonly BlockingCollection<MeterReadingEventArgs> _readings = new BlockingCollection<MeterReadingEventArgs>();

        public void Add(object sender, MeterReadingEventArgs e)
        {
            _readings.Add(e);
        }

        public List<MeterReadingEventArgs> Take(int count, int timeoutMs = 5000)
        {
            var readings = new List<MeterReadingEventArgs>();
            while (readings.Count < count)
            {
                // Each reading waits up to timeoutMs, and the test fails when one does not come in
                // time.
                Assert.True(_readings.TryTake(out var reading, timeoutMs), "no reading came");
                readings.Add(reading);
            }
            return readings;
        }

        public bool None(int timeoutMs)
        {
            // True when nothing arrives within timeoutMs. A reading that does arrive is taken from
            // the queue.
            return !_readings.TryTake(out _, timeoutMs);
        }
    }
}
