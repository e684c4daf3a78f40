/*
 * One server, described by ProgID, CLSID, host name and URL.
 */
namespace TelneDor.OPC.Core.Models
{
    public class OPCServers
    {
        public string ProgID { get; set; }
        public string CLSID { get; set; }
        public string Hostname { get; set; }
        public string Url { get; set; }
    }
}
