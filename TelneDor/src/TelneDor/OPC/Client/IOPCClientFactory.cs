/*
 * Contract for building an OPC client for the UA, DA or combined UADA protocol.
 */
using TelneDor.OPC.Core;

namespace TelneDor.OPC.Client
{
    public interface IOPCClientFactory
    {
        IOPCClient GetClient(OpcProtocol protocol);
    }

    public enum OpcProtocol
    {
        UA,
        DA,
        UADA
    }
}
