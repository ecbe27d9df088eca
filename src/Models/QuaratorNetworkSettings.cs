namespace BRAVINO.Models;

/// <summary>
/// The device's network configuration as read with the :SYST:* queries.
/// </summary>
public class QuaratorNetworkSettings
{
    public bool DhcpEnabled { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
}
