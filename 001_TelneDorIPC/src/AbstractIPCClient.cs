using Newtonsoft.Json;
using System.Net.Sockets;
using System.Text;

namespace TelneDor.IPC
{
    public abstract class AbstractIPCClient
    {
        private const string HOSTNAME = "127.0.0.1";

        protected abstract int ProcessPort { get; }

        protected T GetFromService<T>(string methodName, object[] args) where T : new()
        {
            try
            {
                using (TcpClient tcpClient = new TcpClient(HOSTNAME, ProcessPort))
                {
                    using (NetworkStream stream = tcpClient.GetStream())
                    {
                        string serializedPacket = JsonConvert.SerializeObject(new IPCPacket(methodName, args));
                        byte[] data = Encoding.UTF8.GetBytes(serializedPacket);

                        stream.Write(data, 0, data.Length);
                        stream.Flush();

                        byte[] responseData = new byte[8192];
                        StringBuilder responseBuilder = new StringBuilder();
                        int bytes = 0;
                        do
                        {
                            bytes = stream.Read(responseData, 0, responseData.Length);
                            responseBuilder.Append(Encoding.UTF8.GetString(responseData, 0, bytes));
                        }
                        while (stream.DataAvailable);

                        return JsonConvert.DeserializeObject<T>(responseBuilder.ToString());
                    }
                }
            }
            catch
            {
                return new T();
            }
        }
    }
}
