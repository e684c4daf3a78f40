// Stand-in for the OPC DA client library and its servers; see Plant.cs.
using System;
using System.Linq;

namespace TitaniumAS.Opc.Client.Common
{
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
            return Plant.Servers().Where(s => Plant.SameHost((string)s["host"], host)).Select(s => new OpcServerDescription
            {
                ProgId = (string)s["progId"],
                CLSID = new Guid((string)s["clsid"]),
                Host = (string)s["host"],
                Uri = Plant.UriOf(s)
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
