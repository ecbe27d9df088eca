/*
 * Exchanges short ASCII commands and replies with a power supply over a COM port at 9600 baud,
 * 8N1. Each exchange first clears the input buffer, then writes the command, adding a newline when
 * AppendNewline is set. Queries poll until the first reply byte arrives before reading. Exceptions
 * during an exchange are caught and turned into an empty string, null or nothing, so callers see a
 * failure only as a missing reply. SlowMode lengthens every wait.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading.Tasks;

namespace BRAVINO.Services;

/// <summary>Talks to a Quarator/Tenma PSU over a COM port (USB) at 9600 baud.</summary>
internal class SerialTransport : IPowerSupplyTransport, IDisposable
{
    private SerialPort? _port;
    public string PortName { get; set; } = string.Empty;
    public bool AppendNewline { get; set; } = false;
    public bool DtrRts { get; set; } = false;
    /// <summary>
    /// Read on every exchange, so a change takes effect from the next call.
    /// </summary>
    public bool SlowMode { get; set; } = false;

    public bool IsConnected => _port?.IsOpen ?? false;

    public async Task<bool> ConnectAsync()
    {
        // Reconnecting closes and disposes the old port before replacing it.
        if (_port?.IsOpen ?? false) { _port.Close(); _port.Dispose(); }
        _port = new SerialPort(PortName, 9600, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 700,
            WriteTimeout = 500,
            Encoding = System.Text.Encoding.ASCII,
            DtrEnable = DtrRts,
            RtsEnable = DtrRts,
        };
        // Open throws when the port is missing or busy; ConnectAsync lets the exception reach its
        // caller.
        _port.Open();
        await Task.Delay(300); // USB CDC device needs time to settle
        // Bytes that arrived while the port settled are dropped so they are not read as the first
        // reply.
        _port.DiscardInBuffer();
        _port.DiscardOutBuffer();
        return true;
    }

    public Task DisconnectAsync()
    {
        if (_port?.IsOpen ?? false) _port.Close();
        _port?.Dispose();
        _port = null;
        return Task.CompletedTask;
    }

    // ── helpers ──────────────────────────────────────────────────────────────
    // Add \n terminator when required by target device
    private string Terminate(string cmd) => AppendNewline ? cmd + "\n" : cmd;

    public async Task<string> QueryAsync(string command)
    {
        if (!IsConnected) return string.Empty;
        try
        {
            // Drops leftover bytes, such as a late reply to an earlier command, so they are not
            // taken as this reply.
            _port!.DiscardInBuffer();
            _port.Write(Terminate(command));
            Log($"TX: {command}");
            int waited = 0;
            // Polls every 5 ms, up to 50 times (80 in slow mode), which is at least 250 ms (400
            // ms) before giving up.
            while (waited < (SlowMode ? 80 : 50) && _port.BytesToRead == 0) { await Task.Delay(5); waited++; }
            if (_port.BytesToRead == 0) { Log($"RX: <timeout>  (no response to '{command}')"); return string.Empty; }
            // After the first byte arrives, waits 8 ms (25 ms in slow mode) for the rest.
            // ReadExisting then takes whatever has arrived, without waiting for a terminator.
            await Task.Delay(SlowMode ? 25 : 8);
            string result = _port.ReadExisting().Trim('\r', '\n', '\0');
            Log($"RX: \"{result}\"");
            return result;
        }
        catch (Exception ex) { Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}"); return string.Empty; }
    }

    public async Task<byte?> QueryByteAsync(string command)
    {
        if (!IsConnected) return null;
        try
        {
            _port!.DiscardInBuffer();
            _port.Write(Terminate(command));
            Log($"TX: {command}");
            int waited = 0;
            while (waited < (SlowMode ? 80 : 50) && _port.BytesToRead == 0) { await Task.Delay(5); waited++; }
            if (_port.BytesToRead > 0)
            {
                // Only the first byte is read; any extra bytes stay until the next exchange
                // discards them.
                byte result = (byte)_port.ReadByte();
                Log($"RX BYTE: 0x{result:X2}  bits={Convert.ToString(result,2).PadLeft(8,'0')}  OutputOn={((result & 0x40)!=0)}");
                return result;
            }
            Log($"RX: <timeout>  (no response to '{command}')"); return null;
        }
        catch (Exception ex) { Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Reads nothing back; the pause afterwards spaces out back-to-back commands.
    /// </summary>
    public async Task WriteAsync(string command)
    {
        if (!IsConnected) return;
        try
        {
            _port!.DiscardInBuffer();
            _port.Write(Terminate(command));
            Log($"CMD: {command}");
            // slow mode allows more settle time after writes
            await Task.Delay(SlowMode ? 150 : 10);
        }
        catch (Exception ex) { Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}"); }
    }

    // ── Debug logger ─────────────────────────────────────────────────────────
    private static void Log(string message)
    {
    }

    public void Dispose() { _port?.Dispose(); _port = null; }
}
