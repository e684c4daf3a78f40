/*
 * Holds a customer's name and the user name and password used for service calls.
 */
namespace TelneDor.OPC.Client
{
    public interface ICustomer
    {
        string Name { get; }
        string Username { get; }
        string Password { get; }
    }
}
