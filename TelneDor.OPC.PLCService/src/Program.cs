/*
 * Order matters here: it builds every client, starts the remote-control IPC server, waits for all
 * subscriptions, then blocks. On Ctrl+C it cancels the server and disposes the clients.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelneDor.OPC.Client;

namespace TelneDor.OPC.PLCService
{
    /// <summary>
    /// Runs a PLCClient per customer of the settings and the IPC server of the tray until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // A missing Customers setting or malformed JSON throws here, before any client or the
            // IPC server exists.
            var customers = JsonConvert.DeserializeObject<List<Customer>>(ConfigurationManager.AppSettings["Customers"]);
            // ToList builds every client at once, so a bad setting read in CreateClient fails
            // before the server starts.
            var clients = customers.Select(CreateClient).ToList();

            var cancellation = new CancellationTokenSource();
            // The token it receives is the one cancelled after Ctrl+C.
            new ProcessMethodsServer().StartWebServerForRemoteControl(cancellation.Token);
            // Blocks until every InitSubscription task has finished. If any task faulted, WaitAll
            // throws an AggregateException.
            Task.WaitAll(clients.Select(c => c.InitSubscription()).ToArray());

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the default action keeps the process alive after Ctrl+C, so the
                // shutdown steps below still run.
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            // The IPC server is cancelled before the clients are disposed.
            cancellation.Cancel();
            clients.ForEach(c => c.Dispose());
        }

        /// <summary>
        /// A PLCClient for this customer from the settings of the program's config.
        /// </summary>
        public static PLCClient CreateClient(ICustomer customer)
        {
            // Every setting is re-read and parsed for each customer, so all clients share the same
            // credentials and protocol. A missing or malformed value throws; Enum.Parse is
            // case-sensitive, and UaMinKeyLength must fit a ushort (0 to 65535).
            var settings = ConfigurationManager.AppSettings;
            return new PLCClient(
                customer,
                JsonConvert.DeserializeObject<List<UACredential>>(settings["UACredentials"]),
                settings["AuthUrl"],
                (OpcProtocol)Enum.Parse(typeof(OpcProtocol), settings["OpcProtocol"]),
                bool.Parse(settings["ReplaceLocalhost"]),
                bool.Parse(settings["UaAcceptUntrustedServerCert"]),
                ushort.Parse(settings["UaMinKeyLength"]),
                int.Parse(settings["OpcServerTimeoutMs"]),
                new CertificateHandler()
                );
        }
    }
}
