/*
 * Runs a loopback TCP listener that lets a client call public methods of a subclass by name.
 * StartWebServerForRemoteControl starts a background loop that accepts one connection at a time.
 * For each connection, HandleConnection reads the whole request until the client stops sending and
 * deserializes it to an IPCPacket. It resolves the method through FindServiceMethod, converts the
 * arguments, invokes the method and writes its JSON result back before the connection closes.
 * Cancelling the token stops the listener, which ends the loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace TelneDor.IPC
{
    public abstract class AbstractIPCServer
    {
        private const string HOST_IP_ADDRESS = "127.0.0.1";
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        protected abstract int Port { get; }

        /// <summary>
        /// Used to start the local IPC listener
        /// Runs on a separate thread and listens on the loopback address at Port
        /// </summary>
        public void StartWebServerForRemoteControl(CancellationToken cancellationToken)
        {
            // Returns at once; the listener lives on a thread-pool task until the token is
            // cancelled or starting fails.
            Task.Run(() =>
            {
                IPAddress Loopback = IPAddress.Parse(HOST_IP_ADDRESS);
                TcpListener tcpListener = new TcpListener(Loopback, Port);

                // Stopping the listener is what unblocks a waiting AcceptTcpClient, and the
                // registration is undone when this block ends.
                using (cancellationToken.Register(tcpListener.Stop))
                {
                    try
                    {
                        tcpListener.Start();
                        _logger.Info($"Listening for remote instructions on Port {Port}");

                        while (!cancellationToken.IsCancellationRequested)
                        {
                            // Connections are served one after another on this thread, and
                            // disposing the client closes the connection, which is how the
                            // caller's read loop learns the reply is complete.
                            using (TcpClient client = tcpListener.AcceptTcpClient())
                            {
                                // Connections from any other address are closed without being read
                                // or answered.
                                if (((IPEndPoint)client.Client.RemoteEndPoint).Address.Equals(Loopback))
                                {
                                    HandleConnection(client);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //We expect the cancellation token to cause an exception to escape from this background thread.
                        //This is the mechanism that we decided to use to cancel this thread.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            _logger.Error(ex, "Error running or starting the remote connetion listener");
                        }
                    }
                }
            });
        }
        
        private void HandleConnection(TcpClient client)
        {
            _logger.Info("Client Connected");

            try
            {
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] data = new byte[8192];

                    StringBuilder packetBuilder = new StringBuilder();
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(data.Length)];

                    int bytes = 0;
                    // Reading ends only when Read returns 0, which happens after the client shuts
                    // down its send side.
                    do
                    {
                        bytes = stream.Read(data, 0, data.Length);
                        packetBuilder.Append(chars, 0, decoder.GetChars(data, 0, bytes, chars, 0));
                    }
                    while (bytes > 0);

                    IPCPacket packet = JsonConvert.DeserializeObject<IPCPacket>(packetBuilder.ToString());

                    // Arguments are matched by position, so packet argument i is converted to the
                    // type of method parameter i; for example, a long 5 for an int parameter
                    // becomes int 5. A null argument stays null, and a null Parameters array
                    // invokes with no arguments.
                    MethodInfo method = FindServiceMethod(packet.MethodName);

                    // JSON gives numbers as long and objects as JObject; each becomes the parameter's type.
                    string response = JsonConvert.SerializeObject(
                        method.Invoke(
                            this,
                            packet.Parameters?.Select((parameter, i) => parameter == null ? null
                                : JToken.FromObject(parameter).ToObject(method.GetParameters()[i].ParameterType)).ToArray()
                            )
                        );

                    byte[] msg = Encoding.UTF8.GetBytes(response);

                    stream.Write(msg, 0, msg.Length);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                // An unknown method, bad JSON or an exception from the invoked method is only
                // logged, and the connection then closes with nothing written.
                _logger.Error(e, "Error answering a remote instruction");
            }
        }

        /// <summary>
        /// Finds a public instance or static method on the concrete type and refuses this class's
        /// own members and those of types above it, such as Object, so only subclass methods can be
        /// called; an overloaded name makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        private MethodInfo FindServiceMethod(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (method == null
                || method.DeclaringType == typeof(AbstractIPCServer)
                || !typeof(AbstractIPCServer).IsAssignableFrom(method.DeclaringType))
            {
                throw new MissingMethodException(GetType().FullName, methodName);
            }
            return method;
        }
    }
}
