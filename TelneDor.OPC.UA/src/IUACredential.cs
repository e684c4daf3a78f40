/*
 * Groups a server URL with a username and password, all exposed read-only.
 */
namespace TelneDor.OPC.UA
{
    public interface IUACredential
    {
        string ServerUrl { get; }
        string Username { get; }
        string Password { get; }
    }
}
