using System.Net;
using System.Net.Sockets;
using BRAVINO.Services;
using PsuSimulator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRAVINO.Tests;

/// <summary>The device jobs, through QuaratorSerialService as the main view model drives it.</summary>
public class DeviceTests
{
    // Setpoints are queued and sent in the background, so they are read back until they arrive.
    private static async Task<(double?, double?)> ReadSetValuesWhenSentAsync(QuaratorSerialService service,
        double voltage, double current)
    {
        var values = await service.ReadSetValuesAsync();
        for (int i = 0; i < 40 && values != (voltage, current); i++)
        {
            await Task.Delay(50);
            values = await service.ReadSetValuesAsync();
        }
        return values;
    }

    [Fact]
    public async Task Ethernet_Kwr102_ConnectsSetsSwitchesAndReads()
    {
        using var device = new PowerSupplySimulator(isKwr102: true, loadOhms: 10);
        int port = device.StartUdp(0);
        using var service = new QuaratorSerialService { IsLan = true, IsKWR102 = true };

        Assert.True(await service.ConnectAsync("127.0.0.1", port));
        Assert.Equal(device.Identification, service.DeviceInfo);
        await service.SetVoltageAsync(12);
        await service.SetCurrentAsync(0.5);
        Assert.Equal((12.0, 0.5), await ReadSetValuesWhenSentAsync(service, 12, 0.5));
        await service.SetOutputAsync(true);
        // The 0.5 A limit holds the 10 ohm load at 5 V; KWR102 reports no output state.
        Assert.Equal((5.0, 0.5, (bool?)null), await service.ReadAllAsync());
        await service.DisconnectAsync();
        Assert.False(service.IsConnected);
    }

    [Fact]
    public async Task Usb_Ka3005ps_ConnectsSetsSwitchesAndReadsTheStatusByte()
    {
        using var cable = new PtyPair();
        using var device = new PowerSupplySimulator(isKwr102: false, loadOhms: 10);
        device.StartSerial(cable.DeviceEnd);
        using var service = new QuaratorSerialService { IsKWR102 = false };

        Assert.True(await service.ConnectAsync(cable.ProgramEnd));
        Assert.Equal(device.Identification, service.DeviceInfo);
        await service.SetVoltageAsync(5);
        await service.SetCurrentAsync(1);
        Assert.Equal((5.0, 1.0), await ReadSetValuesWhenSentAsync(service, 5, 1));
        await service.SetOutputAsync(true);
        Assert.Equal((5.0, 0.5, (bool?)true), await service.ReadAllAsync());
        Assert.True(await service.GetOutputStateAsync());
        await service.SetOutputAsync(false);
        Assert.False(await service.GetOutputStateAsync());
        Assert.Equal((0.0, 0.0, (bool?)false), await service.ReadAllAsync());
    }

    [Fact]
    public async Task Connect_FailsOnAnAddressThatIsNoIp_AndOnAPortWhereNothingAnswers()
    {
        using var service = new QuaratorSerialService { IsLan = true };
        Assert.False(await service.ConnectAsync("not-an-ip", 18190));
        Assert.False(service.IsConnected);

        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Assert.False(await service.ConnectAsync("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port));
        Assert.False(service.IsConnected);
        Assert.Equal(string.Empty, service.DeviceInfo);
    }

    [Fact]
    public async Task NetworkSettings_AppliedThenRead_DhcpSendsOnlyTheSwitch()
    {
        using var device = new PowerSupplySimulator(isKwr102: false);
        int port = device.StartUdp(0);
        using var service = new QuaratorSerialService { IsLan = true };
        Assert.True(await service.ConnectAsync("127.0.0.1", port));

        await service.ApplyNetworkSettingsAsync(false, "10.1.2.3", "255.255.0.0", "10.1.0.1");
        var read = await service.ReadNetworkSettingsAsync();
        Assert.NotNull(read);
        Assert.Equal((false, "10.1.2.3", "255.255.0.0", "10.1.0.1", port.ToString()),
            (read.DhcpEnabled, read.IpAddress, read.SubnetMask, read.Gateway, read.Port));

        await service.ApplyNetworkSettingsAsync(true, "10.9.9.9", "255.0.0.0", "10.9.0.1");
        read = await service.ReadNetworkSettingsAsync();
        Assert.NotNull(read);
        Assert.Equal((true, "10.1.2.3", "255.255.0.0", "10.1.0.1"),
            (read.DhcpEnabled, read.IpAddress, read.SubnetMask, read.Gateway));
    }

    [Fact]
    public async Task Usb_Kwr102_CommandsEndInNewline()
    {
        using var cable = new PtyPair();
        using var device = new PowerSupplySimulator(isKwr102: true);
        device.StartSerial(cable.DeviceEnd);
        // The program also sets DTR and RTS for KWR102, which a pty cannot take, so that part of
        // the KWR102 serial path is left out here.
        using var transport = new SerialTransport { PortName = cable.ProgramEnd, AppendNewline = true };
        await transport.ConnectAsync();

        Assert.Equal(device.Identification, await transport.QueryAsync("*IDN?"));
    }
}
