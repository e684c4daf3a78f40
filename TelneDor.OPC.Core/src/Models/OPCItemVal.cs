/*
 * One item's value as text, with its timestamp, client handle and tag name.
 */
using System;

namespace TelneDor.OPC.Core.Models
{
    public class OPCItemVal
    {
        public int ClientHandle { get; set; }
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
        public string OPCTagName { get; set; }
    }
}
