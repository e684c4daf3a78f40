// Stand-in for the OPC DA client library (TitaniumAS.Opc.Client) and for the OPC DA servers it
// reaches over COM, which this machine lacks. Only the members that DAClient calls are here.
// The servers are simulated from the "da" section of the plant file (stubs/Plant.cs).
using Newtonsoft.Json.Linq;
using OpcStubs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TitaniumAS.Opc.Client.Common
{
    internal static class DaPlant
    {
        internal static IEnumerable<JObject> Servers() => Plant.Servers("da");

        internal static JObject FindItem(JToken items, string itemId) => Plant.Find(items, "itemId", itemId);

        /// <summary>
        /// Names of this machine count as one host.
        /// </summary>
        internal static bool SameHost(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) || IsLocal(a) && IsLocal(b);
        }

        private static bool IsLocal(string host)
        {
            return new[] { "localhost", "127.0.0.1", Environment.MachineName }.Contains(host, StringComparer.OrdinalIgnoreCase);
        }

        internal static Uri UriOf(JObject server)
        {
            return new Uri($"opcda://{server["host"]}/{server["progId"]}");
        }
    }

    public static class OpcServerCategory
    {
        public static readonly Guid OpcDaServers = new Guid("63D5F432-CFE4-11D1-B2C8-0060083BA1FB");
    }

    public class OpcServerDescription
    {
        public string ProgId { get; set; }
        public Guid CLSID { get; set; }
        public string Host { get; set; }
        public Uri Uri { get; set; }
    }

    public class OpcServerEnumeratorAuto
    {
        /// <summary>
        /// The plant's DA servers on that host.
        /// </summary>
        public OpcServerDescription[] Enumerate(string host, params Guid[] categoriesIds)
        {
            return DaPlant.Servers().Where(s => DaPlant.SameHost((string)s["host"], host)).Select(s => new OpcServerDescription
            {
                ProgId = (string)s["progId"],
                CLSID = new Guid((string)s["clsid"]),
                Host = (string)s["host"],
                Uri = DaPlant.UriOf(s)
            }).ToArray();
        }
    }

    public struct HRESULT
    {
        public HRESULT(int value)
        {
            Value = value;
        }

        public int Value { get; }
        public bool Failed => Value < 0;

        public override string ToString()
        {
            return $"0x{Value:X8}";
        }
    }
}
