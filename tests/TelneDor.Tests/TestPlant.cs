using Newtonsoft.Json;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneDor.Tests
{
    /// <summary>
    /// Writes the plant file that the OPC stand-ins read and points OPC_PLANT_FILE at it.
    /// </summary>
    internal static class TestPlant
    {
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telnedor-tests-" + Guid.NewGuid())).FullName;

        public static void Write(object plant)
        {
            var path = Path.Combine(Folder, "plant.json");
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(plant));
            File.Copy(path + ".tmp", path, true);
            Environment.SetEnvironmentVariable("OPC_PLANT_FILE", path);
        }

        public static object DA(string progId, params object[] items)
        {
            return new { host = "localhost", progId, clsid = "6a1c3e0e-2b53-4f3b-9a35-0c7d2f1e9b11", items };
        }

        public static object Item(string itemId, object value)
        {
            return new { itemId, name = itemId, value };
        }
    }
}
