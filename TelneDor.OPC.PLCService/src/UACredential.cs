/*
 * One server URL with its user name and password, read as a list from the UACredentials app
 * setting.
 */
using TelneDor.OPC.UA;

namespace TelneDor.OPC.PLCService
{
    public class UACredential : IUACredential
    {
        public string ServerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
