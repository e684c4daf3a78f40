/*
 * Holds the method name and arguments of one call, sent as JSON from client to server.
 */
namespace TelneDor.IPC
{
    public class IPCPacket
    {
        public IPCPacket(string methodName, object[] parameters)
        {
            MethodName = methodName;
            Parameters = parameters;
        }

        public string MethodName { get; set; }
        public object[] Parameters { get; set; }
    }
}
