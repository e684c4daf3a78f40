/*
 * The ICustomer that Program fills from the Customers JSON app setting.
 */
using TelneDor.OPC.Client;

namespace TelneDor.OPC.PLCService
{
    public class Customer : ICustomer
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
