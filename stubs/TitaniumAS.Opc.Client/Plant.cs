// Stand-in for the OPC DA client library (TitaniumAS.Opc.Client) and for the OPC DA servers it
// reaches over COM, which this machine lacks. Only the members that DAClient calls are here.
// The servers are simulated from the "da" section of the plant file named by the environment
// variable OPC_PLANT_FILE, which is read again on every call, so editing a value changes it.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TitaniumAS.Opc.Client.Common
{
    internal static class Plant
    {
        internal static IEnumerable<JObject> Servers()
        {
            var plant = JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("OPC_PLANT_FILE")));
            return (plant["da"] as JArray ?? new JArray()).OfType<JObject>();
        }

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

        /// <summary>
        /// The item or branch with this id, searched through the whole tree; null when there is none.
        /// </summary>
        internal static JObject FindItem(JToken items, string itemId)
        {
            foreach (JObject item in items ?? new JArray())
            {
                var found = (string)item["itemId"] == itemId ? item : FindItem(item["children"], itemId);
                if (found != null) return found;
            }
            return null;
        }
    }
}
