/*
 * Declares connection states numbered 0 to 3, with Connecting as the default value.
 */
namespace Velvobex.Portable.Net
{
    public enum ConnectionState
    {
        Connecting = 0,
        Connected = 1,
        Reconnecting = 2,
        Disconnected = 3
    }
}
