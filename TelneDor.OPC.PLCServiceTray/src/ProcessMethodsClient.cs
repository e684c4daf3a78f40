using TelneDor.IPC;
using TelneDor.OPC.Core.Models;

namespace TelneDor.OPC.PLCServiceTray
{
    /// <summary>
    /// Calls the PLC service's IPC server by method name. When the service cannot be reached, the
    /// answers are empty lists and false.
    /// </summary>
    public class ProcessMethodsClient : AbstractIPCClient
    {
        protected override int ProcessPort => IPCPorts.PLCService;

        public ServerCertificates GetServerCertificates()
        {
            return GetFromService<ServerCertificates>("GetServerCertificates", new object[0]);
        }

        public bool TrustCertificate(string thumbprint)
        {
            return GetFromService<bool>("TrustCertificate", new object[] { thumbprint });
        }

        public bool RejectCertificate(string thumbprint)
        {
            return GetFromService<bool>("RejectCertificate", new object[] { thumbprint });
        }
    }
}
