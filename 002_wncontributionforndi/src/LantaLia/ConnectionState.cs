/*
 * Four link lifecycle states, with fixed values from 0 to 3.
 */
namespace LantaLia
{
    public enum ConnectionState
    {
        STOPPED = 0,
        CONNECTING = 1,
        CONNECTED = 2,
        FAILED = 3
    }
}
