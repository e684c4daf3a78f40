// Example of PLCClient's browse and sign-in calls:
//   mono Browse.exe <customer> <username> <host> <serverUrl> [nodeId]
// prints the OPC UA servers (opc.tcp://<host>) and OPC DA servers (<host>) on the host, the items
// under the node (blank: the top) of the server, and whether sign-in returned the forms cookie.
// The PLCClient's settings come from Browse.exe.config, as the service's from its own.
using System;
using System.Threading.Tasks;
using TelneDor.OPC.PLCService;

namespace Browse
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            using (var client = TelneDor.OPC.PLCService.Program.CreateClient(new Customer { Name = args[0], Username = args[1] }))
            {
                foreach (var host in new[] { "opc.tcp://" + args[2], args[2] })
                {
                    Console.WriteLine($"Servers on {host}:");
                    client.GetOPCServers(host)?.ForEach(s => Console.WriteLine($"  {s.ProgID}  {s.Url}"));
                }
                var node = args.Length > 4 ? args[4] : null;
                Console.WriteLine($"Items under '{node}' on {args[3]}:");
                try
                {
                    client.GetOPCItems(node, args[3])?.ForEach(i => Console.WriteLine($"  {i.ItemName}  {i.Name}  {(i.IsItem ? "item" : "branch")}"));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  failed: {ex.GetBaseException().Message}");
                }
                var cookie = await client.GetAuthCookie();
                Console.WriteLine(cookie == null ? "Sign-in failed: no forms cookie" : $"Signed in: {cookie.Name}={cookie.Value}");
            }
        }
    }
}
