/*
 * Drives a bench power supply over a serial or UDP transport and picks each command's spelling by
 * device model. One semaphore lets a single caller use the transport at a time; connect,
 * disconnect, every query and write, and the background sender loop all take it. Voltage and
 * current setpoints go into a bounded channel of 32 that drops its oldest entry when full, and a
 * loop started in the constructor drains it. Replies come back as text, or as a status byte, and
 * are parsed with the invariant culture. Set IsLan and IsKWR102 before ConnectAsync, because they
 * choose the transport and its options.
 */
using BRAVINO.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BRAVINO.Services;

public class QuaratorSerialService : IQuaratorService, IDisposable
{
    /// <summary>
    /// Only one holder at a time, so a set command from the sender loop can never land between a
    /// query's write and its read.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null means not connected; ConnectAsync replaces it, and a failed connect or DisconnectAsync
    /// clears it.
    /// </summary>
    private IPowerSupplyTransport? _transport;

    public bool IsConnected => _transport?.IsConnected ?? false;
    /// <summary>
    /// Acts only on the current serial transport and does nothing for UDP or when disconnected.
    /// Each ConnectAsync builds a new SerialTransport with slow mode off, so call this again after
    /// reconnecting.
    /// </summary>
    public void SetSerialSlowMode(bool slow)
    {
        if (_transport is SerialTransport s) s.SlowMode = slow;
    }

    /// <summary>Device info string from *IDN?</summary>
    public string DeviceInfo { get; private set; } = string.Empty;
    /// <summary>
    /// Chooses the command spelling below, enables newline termination and DTR/RTS on serial, and
    /// makes ReadAllAsync skip the STATUS? query.
    /// </summary>
    public bool IsKWR102 { get; set; }
    /// <summary>
    /// Read by ConnectAsync to choose UDP or serial, and by the queries to add a retry and extra
    /// pauses.
    /// </summary>
    public bool IsLan { get; set; }

    public string LanIpAddress { get; set; } = string.Empty;
    public int LanPort { get; set; } = 18190;

    /// <summary>
    /// Numbers are written with a dot whatever the system locale: 12.5 with "F3" becomes "12.500".
    /// </summary>
    private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    // KWR102 commands use a ':' separator and no channel index
    private string CmdVSet(double v) => IsKWR102 ? $"VSET:{v.ToString("F3", IC)}" : $"VSET1:{v.ToString("F3", IC)}";
    /// <summary>
    /// For example, 1.2 A gives "ISET:1.200" when IsKWR102 is set and "ISET1:1.200" otherwise.
    /// </summary>
    private string CmdISet(double i) => IsKWR102 ? $"ISET:{i.ToString("F3", IC)}" : $"ISET1:{i.ToString("F3", IC)}";
    private string CmdVOut => IsKWR102 ? "VOUT?" : "VOUT1?";
    private string CmdIOut => IsKWR102 ? "IOUT?" : "IOUT1?";
    private string CmdVSetQ => IsKWR102 ? "VSET?" : "VSET1?";
    private string CmdISetQ => IsKWR102 ? "ISET?" : "ISET1?";
    private string CmdOutOn => IsKWR102 ? "OUT:1" : "OUT1";
    private string CmdOutOff => IsKWR102 ? "OUT:0" : "OUT0";

    /// <summary>
    /// Disposes any previous transport and opens a new one, then requires a non-blank *IDN? reply,
    /// asking a second time after 400 ms. If both replies are blank or any step throws, it returns
    /// false and _transport is null. The port argument is used only for LAN; for serial, address is
    /// the port name.
    /// </summary>
    public async Task<bool> ConnectAsync(string address, int port = 9600)
    {
        await _lock.WaitAsync();
        try
        {
            _transport?.Dispose();
            if (IsLan)
            {
                var udp = new UdpTransport { HostAddress = address, Port = port };
                await udp.ConnectAsync();
                _transport = udp;
                Log($"Connect: UDP {address}:{port}  KWR102={IsKWR102}");
            }
            else
            {
                var serial = new SerialTransport
                {
                    PortName = address,
                    AppendNewline = IsKWR102,
                    DtrRts = IsKWR102,
                };
                await serial.ConnectAsync();
                _transport = serial;
                Log($"Connect: Serial {address}  KWR102={IsKWR102}");
            }
            if (IsLan) await Task.Delay(200); // give PSU time to start network stack
            // The lock is already held and SemaphoreSlim is not reentrant, so this calls the
            // internal query and not GetIdentificationAsync, which would wait forever.
            DeviceInfo = await QueryInternalAsync("*IDN?");
            if (string.IsNullOrWhiteSpace(DeviceInfo))
            {
                await Task.Delay(400);
                DeviceInfo = await QueryInternalAsync("*IDN?");
            }
            if (string.IsNullOrWhiteSpace(DeviceInfo))
            {
                _transport?.Dispose(); _transport = null;
                return false;
            }
            Log($"Connect OK  IDN: {DeviceInfo}");
            return true;
        }
        catch (Exception ex)
        {
            Log($"Connect FAILED: {ex.GetType().Name}: {ex.Message}");
            _transport?.Dispose(); _transport = null;
            return false;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Clears DeviceInfo as well, and leaves the transport alone when none is open.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (_transport != null) await _transport.DisconnectAsync();
            _transport?.Dispose();
            _transport = null;
            DeviceInfo = string.Empty;
        }
        finally { _lock.Release(); }
    }

    // ── Non-blocking command sender ──────────────────────────────────────────
    // Commands are enqueued and sent in background; never blocks UI thread.
    private readonly Channel<string> _cmdChannel =
        Channel.CreateBounded<string>(new BoundedChannelOptions(32)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
    /// <summary>
    /// Cancelled by Dispose to stop the sender loop, including a wait on the lock inside it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public QuaratorSerialService()
    {
        // The task is discarded, so the loop's exit, including the OperationCanceledException
        // raised after Dispose, is never observed.
        _ = Task.Run(CommandSenderLoop);
    }

    private async Task CommandSenderLoop()
    {
        await foreach (var cmd in _cmdChannel.Reader.ReadAllAsync(_cts.Token))
        {
            // Commands dequeued while disconnected are thrown away, not kept for the next
            // connection.
            if (_transport?.IsConnected != true) continue;
            // Waits behind any query in progress, so queued writes take turns with reads.
            await _lock.WaitAsync(_cts.Token);
            try
            {
                await _transport.WriteAsync(cmd);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { Log($"ERR CMD({cmd}): {ex.GetType().Name}: {ex.Message}"); }
            finally { _lock.Release(); }
        }
    }

    /// <summary>
    /// The returned bool is ignored. When 32 commands are pending, TryWrite still succeeds and
    /// drops the oldest, so 40 rapid setpoint changes leave the last 32. After Dispose completes
    /// the writer, commands are lost.
    /// </summary>
    public void EnqueueCommand(string command) =>
        _cmdChannel.Writer.TryWrite(command);

    /// <summary>
    /// Caller must hold _lock. Returns an empty string when there is no transport.
    /// </summary>
    private async Task<string> QueryInternalAsync(string cmd)
    {
        if (_transport == null) return string.Empty;
        var r = await _transport.QueryAsync(cmd);
        // UDP may drop the first datagram — retry once after short pause
        if (string.IsNullOrEmpty(r) && IsLan)
        {
            Log($"RETRY: {cmd}");
            await Task.Delay(30);
            r = await _transport.QueryAsync(cmd);
        }
        return r;
    }
    /// <summary>
    /// Caller must hold _lock. Returns null when there is no transport.
    /// </summary>
    private Task<byte?> QueryByteInternalAsync(string cmd) =>
        _transport?.QueryByteAsync(cmd) ?? Task.FromResult<byte?>(null);
    private Task SendNoResponseInternalAsync(string cmd) =>
        _transport?.WriteAsync(cmd) ?? Task.CompletedTask;

    /// <summary>
    /// Completes at once because the command is only queued, so a read made right after may still
    /// see the old setpoint.
    /// </summary>
    public Task SetVoltageAsync(double voltage)
    {
        EnqueueCommand(CmdVSet(voltage));
        return Task.CompletedTask;
    }

    public Task SetCurrentAsync(double current)
    {
        EnqueueCommand(CmdISet(current));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each value is null when its reply is empty or not a number, and both are null when
    /// disconnected. NumberStyles.Any accepts signs, exponents and thousands separators.
    /// </summary>
    public async Task<(double? voltage, double? current)> ReadSetValuesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!IsConnected) return (null, null);
            var vStr = await QueryInternalAsync(CmdVSetQ);
            var iStr = await QueryInternalAsync(CmdISetQ);
            return (
                double.TryParse(vStr, System.Globalization.NumberStyles.Any, IC, out var v) ? v : null,
                double.TryParse(iStr, System.Globalization.NumberStyles.Any, IC, out var c) ? c : null);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Unlike the other reads, a reply that fails to parse yields 0 here, because TryParse leaves
    /// its out value at 0.
    /// </summary>
    public async Task<(double voltage, double current)> ReadActualValuesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!IsConnected) return (0, 0);
            double.TryParse(await QueryInternalAsync(CmdVOut), System.Globalization.NumberStyles.Any, IC, out double v);
            double.TryParse(await QueryInternalAsync(CmdIOut), System.Globalization.NumberStyles.Any, IC, out double c);
            return (v, c);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Reads actual V and I, and the output state where supported, under a single lock.</summary>
    public async Task<(double? voltage, double? current, bool? isOutputOn)> ReadAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // Gives (null, null, null) when disconnected.
            if (!IsConnected) return (null, null, null);
            var vStr = await QueryInternalAsync(CmdVOut);
            if (IsLan) await Task.Delay(20); // extra gap for LAN before second query
            var iStr = await QueryInternalAsync(CmdIOut);
            double.TryParse(vStr, System.Globalization.NumberStyles.Any, IC, out double v);
            double.TryParse(iStr, System.Globalization.NumberStyles.Any, IC, out double c);
            // KWR102 skips the status query, so isOutputOn is null for it.
            var statusByte = IsKWR102 ? null : await QueryByteInternalAsync("STATUS?");
            // Bit 6 (0x40) is read as output on: 0x41 gives true and 0x01 gives false.
            bool? isOn = statusByte.HasValue ? (statusByte.Value & 0x40) != 0 : null;
            Log($"ReadAll => V={(double.TryParse(vStr, System.Globalization.NumberStyles.Any, IC, out double _) ? v.ToString("F3",IC) : $"FAIL('{vStr}')")}  " +
                $"I={(double.TryParse(iStr, System.Globalization.NumberStyles.Any, IC, out double _) ? c.ToString("F3",IC) : $"FAIL('{iStr}')")}  OutputOn={isOn?.ToString() ?? "null"}");
            // The strings are parsed again so that a failed parse returns null and not the 0 held
            // in v and c.
            return (
                double.TryParse(vStr, System.Globalization.NumberStyles.Any, IC, out double voltage) ? voltage : null,
                double.TryParse(iStr, System.Globalization.NumberStyles.Any, IC, out double current) ? current : null,
                isOn);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Sent directly under the lock rather than queued, so it can reach the device before setpoint
    /// commands still waiting in the channel.
    /// </summary>
    public async Task SetOutputAsync(bool on)
    {
        await _lock.WaitAsync();
        try
        {
            if (!IsConnected) return;
            await SendNoResponseInternalAsync(on ? CmdOutOn : CmdOutOff);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// No IsConnected check: a missing transport or a missing reply both give null, which becomes
    /// false.
    /// </summary>
    public async Task<bool> GetOutputStateAsync()
    {
        await _lock.WaitAsync();
        try
        {
            var status = await QueryByteInternalAsync("STATUS?");
            return status.HasValue && (status.Value & 0x40) != 0;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The reply is returned unchanged and DeviceInfo is not updated.
    /// </summary>
    public async Task<string> GetIdentificationAsync()
    {
        await _lock.WaitAsync();
        try { return await QueryInternalAsync("*IDN?"); }
        finally { _lock.Release(); }
    }

    // --- LAN settings read / write ---
    public async Task<QuaratorNetworkSettings?> ReadNetworkSettingsAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!IsConnected) return null;
            var result = new QuaratorNetworkSettings();
            // Only the exact reply "1" means DHCP is on; an empty or other reply reads as off, and
            // missing string fields become empty.
            result.DhcpEnabled = (await QueryInternalAsync(":SYST:DHCP?")).Trim() == "1";
            result.IpAddress = (await QueryInternalAsync(":SYST:IPADdress?")).Trim();
            result.SubnetMask = (await QueryInternalAsync(":SYST:SMASK?")).Trim();
            result.Gateway = (await QueryInternalAsync(":SYST:GATEWAY?")).Trim();
            result.Port = (await QueryInternalAsync(":SYST:PORT?")).Trim();
            return result;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The DHCP switch is sent first. Static addresses are sent only when DHCP is off, blank ones
    /// are skipped, and values go out as given with no format check.
    /// </summary>
    public async Task ApplyNetworkSettingsAsync(bool dhcp, string ip, string mask, string gw)
    {
        await _lock.WaitAsync();
        try
        {
            if (!IsConnected) return;
            await SendNoResponseInternalAsync(dhcp ? ":SYST:DHCP 1" : ":SYST:DHCP 0");
            if (!dhcp)
            {
                if (!string.IsNullOrWhiteSpace(ip))   await SendNoResponseInternalAsync($":SYST:IPADdress {ip}");
                if (!string.IsNullOrWhiteSpace(mask)) await SendNoResponseInternalAsync($":SYST:SMASK {mask}");
                if (!string.IsNullOrWhiteSpace(gw))   await SendNoResponseInternalAsync($":SYST:GATEWAY {gw}");
            }
        }
        finally { _lock.Release(); }
    }

    // ── Debug logger ─────────────────────────────────────────────────────────
    private static void Log(string message)
    {
    }

    /// <summary>
    /// Sorted by name, so COM10 comes before COM3.
    /// </summary>
    public static string[] GetAvailablePorts() =>
        System.IO.Ports.SerialPort.GetPortNames().OrderBy(p => p).ToArray();

    /// <summary>
    /// Cancels first so the sender loop stops waiting, then completes the writer, and disposes the
    /// transport, lock and token source.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cmdChannel.Writer.TryComplete();
        _transport?.Dispose();
        _lock.Dispose();
        _cts.Dispose();
    }
}
