// Stand-in for the bench power supply (KA3005PS or KWR102), a device these machines lack. It
// answers the command sets the program sends, from its own state, over UDP or a serial port.
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PsuSimulator;

public class PowerSupplySimulator : IDisposable
{
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    // KA3005PS commands carry no terminator, so what arrives at once is split where one starts.
    private static readonly Regex CommandStart = new(@"(?=[VI]SET|[VI]OUT|(?<![VI])OUT|STATUS|\*IDN|:SYST)");
    private static readonly Regex Network = new(@"^:SYST:(DHCP|IPADDRESS|SMASK|GATEWAY|PORT)(\?| (\S+))$", RegexOptions.IgnoreCase);
    private readonly Regex _setpoint;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _network = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DHCP"] = "1", ["IPADDRESS"] = "192.168.1.100", ["SMASK"] = "255.255.255.0",
        ["GATEWAY"] = "192.168.1.1", ["PORT"] = "18190",
    };
    private UdpClient? _udp;
    private SerialPort? _serial;

    /// <param name="loadOhms">Resistance of the simulated load on the output.</param>
    public PowerSupplySimulator(bool isKwr102, double loadOhms = 10)
    {
        IsKwr102 = isKwr102;
        LoadOhms = loadOhms;
        // KA3005PS names channel 1 (VSET1:12.000, VOUT1?); KWR102 names none (VSET:12.000, VOUT?).
        _setpoint = new Regex($@"^([VI])(SET|OUT){(isKwr102 ? "" : "1")}(\?|:([\d.]+))$");
    }

    public bool IsKwr102 { get; }
    public double LoadOhms { get; }
    public string Identification => $"PSU-SIM {(IsKwr102 ? "KWR102" : "KA3005PS")} V1.0";
    public double VoltageSet { get; private set; }
    public double CurrentSet { get; private set; }
    public bool OutputOn { get; private set; }
    // The load draws V / R, up to the current limit, where the supply drops the voltage.
    public double OutputVoltage => OutputOn ? Math.Min(VoltageSet, CurrentSet * LoadOhms) : 0;
    public double OutputCurrent => OutputVoltage / LoadOhms;

    /// <summary>Carries out one command; returns the reply, or null for a command that has none.</summary>
    public byte[]? Handle(string command)
    {
        lock (_gate)
        {
            var m = _setpoint.Match(command);
            if (m.Success)
            {
                bool voltage = m.Groups[1].Value == "V", set = m.Groups[2].Value == "SET";
                if (m.Groups[4].Success)
                {
                    if (!set || !double.TryParse(m.Groups[4].Value, NumberStyles.Float, IC, out double value)) return null;
                    if (voltage) VoltageSet = value; else CurrentSet = value;
                    return null;
                }
                double reply = voltage ? (set ? VoltageSet : OutputVoltage) : (set ? CurrentSet : OutputCurrent);
                return Text(reply.ToString(voltage ? "F2" : "F3", IC));
            }
            if (command == (IsKwr102 ? "OUT:1" : "OUT1") || command == (IsKwr102 ? "OUT:0" : "OUT0"))
            {
                OutputOn = command.EndsWith('1');
                return null;
            }
            if (command == "STATUS?") return [(byte)(OutputOn ? 0x40 : 0x00)];
            if (command == "*IDN?") return Text(Identification);
            var n = Network.Match(command);
            if (!n.Success) return null;
            if (n.Groups[3].Success)
            {
                _network[n.Groups[1].Value] = n.Groups[3].Value;
                return null;
            }
            return Text(_network[n.Groups[1].Value]);
        }
    }

    // KWR102 ends its replies in '\n'; KA3005PS sends the bare text.
    private byte[] Text(string reply) => Encoding.ASCII.GetBytes(IsKwr102 ? reply + "\n" : reply);

    /// <summary>Answers datagrams on the port (0: any free one) to their sender; returns the port.</summary>
    public int StartUdp(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        int bound = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        lock (_gate) _network["PORT"] = bound.ToString(IC);
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    var received = await _udp.ReceiveAsync(_cts.Token);
                    var reply = Handle(Encoding.ASCII.GetString(received.Buffer).Trim('\r', '\n', '\0', ' '));
                    if (reply != null) await _udp.SendAsync(reply, received.RemoteEndPoint, _cts.Token);
                }
                catch (SocketException) { }
                catch (Exception) { break; }
            }
        });
        return bound;
    }

    /// <summary>Answers on a serial port, such as one end of a socat pty pair.</summary>
    public void StartSerial(string path)
    {
        _serial = new SerialPort(path, 9600) { ReadTimeout = 100 };
        _serial.Open();
        new Thread(SerialLoop) { IsBackground = true }.Start();
    }

    private void SerialLoop()
    {
        var pending = new StringBuilder();
        var buffer = new byte[256];
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                int count = _serial!.Read(buffer, 0, buffer.Length);
                pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
                foreach (var command in TakeCommands(pending))
                {
                    var reply = Handle(command);
                    if (reply != null) _serial.Write(reply, 0, reply.Length);
                }
            }
            catch (TimeoutException) { }
            catch (Exception) { break; }
        }
    }

    // KWR102 commands end in '\n' and wait for it; KA3005PS commands are taken as they come.
    private IEnumerable<string> TakeCommands(StringBuilder pending)
    {
        string text = pending.ToString();
        pending.Clear();
        if (!IsKwr102) return CommandStart.Split(text).Where(c => c.Length > 0);
        int end = text.LastIndexOf('\n');
        pending.Append(text[(end + 1)..]);
        return end < 0 ? [] : text[..end].Split('\n').Select(c => c.Trim('\r')).Where(c => c.Length > 0);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp?.Dispose();
        _serial?.Dispose();
    }
}
