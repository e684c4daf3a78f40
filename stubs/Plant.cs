// Part of the OPC stand-ins (stubs/Opc.Ua, stubs/TitaniumAS.Opc.Client), compiled into both: reads
// the simulated plant from the JSON file named by the environment variable OPC_PLANT_FILE. It is
// read again on every call, so that editing a value there makes a value change.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
