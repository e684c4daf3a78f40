/*
 * Holds shared port numbers; PLCService is a static field that stays assignable.
 */
namespace TelneDor.IPC
{
    public static class IPCPorts
    {
        public static int PLCService = 52984;
    }
}
