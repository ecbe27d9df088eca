namespace BRAVINO.Models;

/// <summary>
/// Ethernet covers both the TCP and UDP transports.
/// </summary>
public enum ConnectionType
{
    USB,      // COM-порт через USB
    Ethernet  // TCP/UDP через Ethernet
}
