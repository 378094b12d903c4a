/*
 * Unknown is the zero value, so an unset TunnelState reads as Unknown.
 */
namespace ObmeZa.Shared;

/// <summary>Verbindungszustand eines Tunnels.</summary>
public enum TunnelState
{
    Unknown,
    Stopped,
    Starting,
    Running,
    Stopping,
    Failed
}
