// Part of the OPC stand-ins (stubs/Opc.Ua, stubs/TitaniumAS.Opc.Client), compiled into both: reads
// the simulated plant from the JSON file named by the environment variable OPC_PLANT_FILE. It is
// read again on every call, so that editing a value there makes a value change.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace OpcStubs
{
    internal static class Plant
    {
        internal static string FilePath => Environment.GetEnvironmentVariable("OPC_PLANT_FILE");

        /// <summary>
        /// The servers of one section: "ua" or "da".
        /// </summary>
        internal static IEnumerable<JObject> Servers(string section)
        {
            var plant = JObject.Parse(File.ReadAllText(FilePath));
            return (plant[section] as JArray ?? new JArray()).OfType<JObject>();
        }

        /// <summary>
        /// A timer callback that, while active, reads a server from the plant and hands it to
        /// update, or calls gone when the plant no longer has it. A plant file caught while it is
        /// written is read again at the next tick.
        /// </summary>
        internal static TimerCallback Poll(Func<bool> active, Func<JObject> read, Action gone, Action<JObject> update)
        {
            return _ =>
            {
                if (!active()) return;
                JObject server;
                try
                {
                    server = read();
                }
                catch (Exception)
                {
                    return;
                }
                if (server == null) gone();
                else update(server);
            };
        }

        /// <summary>
        /// The node whose idKey is id, searched through the whole tree; null when there is none.
        /// </summary>
        internal static JObject Find(JToken nodes, string idKey, string id)
        {
            foreach (JObject node in nodes ?? new JArray())
            {
                var found = (string)node[idKey] == id ? node : Find(node["children"], idKey, id);
                if (found != null) return found;
            }
            return null;
        }
    }
}
