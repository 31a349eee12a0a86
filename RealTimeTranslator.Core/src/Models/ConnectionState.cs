/*
 * Connection lifecycle states, including reconnecting and a terminal failure.
 */
namespace RealTimeTranslator.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed
}
