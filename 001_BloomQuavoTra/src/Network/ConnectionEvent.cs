/*
 * Names the connection events: open, close and error.
 */
namespace Bloom.QuavoTra.Network
{
    public enum ConnectionEvent
    {
        Open,
        Close,
        Error,
    }
}
