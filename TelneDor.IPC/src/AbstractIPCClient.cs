/*
 * Sends one request to a service on the loopback address and turns its reply into a result. The
 * method name and arguments are wrapped in an IPCPacket and sent as UTF-8 JSON over a new TCP
 * connection. The reply is read until the service closes the connection, then deserialized to T.
 * Subclasses supply only the port.
 */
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
                        // The end of the request is the end of what this side sends.
                        tcpClient.Client.Shutdown(SocketShutdown.Send);

                        byte[] responseData = new byte[8192];
                        StringBuilder responseBuilder = new StringBuilder();
                        // The decoder keeps state between reads, so a multi-byte UTF-8 character
                        // split across two 8192-byte reads still decodes; chars is sized for the
                        // most characters one full buffer can yield.
                        Decoder decoder = Encoding.UTF8.GetDecoder();
                        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(responseData.Length)];
                        int bytes = 0;
                        do
                        {
                            bytes = stream.Read(responseData, 0, responseData.Length);
                            responseBuilder.Append(chars, 0, decoder.GetChars(responseData, 0, bytes, chars, 0));
                        }
                        while (bytes > 0);

                        // No reply, when the service failed, is answered like an unreachable service.
                        T response = JsonConvert.DeserializeObject<T>(responseBuilder.ToString());
                        return response == null ? new T() : response;
                    }
                }
            }
            catch
            {
                // Any failure, such as a refused connection or malformed JSON, gives a new T
                // instead of an exception.
                return new T();
            }
        }
    }
}
