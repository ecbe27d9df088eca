/*
 * Sends newline-terminated ASCII commands to the power supply over one TCP connection and reads
 * back either a text line or a single status byte. ConnectAsync opens the stream, and each query
 * writes and then reads on that same stream, so replies are paired with commands only by order.
 * Exceptions thrown while sending or reading tear the connection down through MarkDisconnected,
 * but a text-read timeout does not. After a teardown, calls return an empty string, null or
 * nothing until ConnectAsync runs again.
 */
using System.Net.Sockets;
using System.Text;

namespace BRAVINO.Services;

/// <summary>
/// TCP-транспорт.
/// </summary>
internal class TcpTransport : IPowerSupplyTransport
{
    private TcpClient? _client;
    private NetworkStream? _stream;

    // Якщо _stream є — сокет живий із погляду .NET.
    public bool IsConnected => _stream is not null && (_client?.Connected ?? false);

    public string HostAddress { get; set; } = string.Empty;
    public int Port { get; set; } = 18190;

    public async Task<bool> ConnectAsync()
    {
        // Drops any earlier socket first so a reconnect does not leave the old client open.
        MarkDisconnected(); // очищуємо попередній стан
        _client = new TcpClient { NoDelay = true };
        // The connection attempt is limited to three seconds; a timeout or refusal throws out of
        // this method instead of returning false.
        using var cts = new CancellationTokenSource(3000);
        await _client.ConnectAsync(HostAddress, Port, cts.Token);
        _stream = _client.GetStream();
        Log($"Connect: TCP {HostAddress}:{Port}");
        return true;
    }

    public Task DisconnectAsync()
    {
        MarkDisconnected();
        return Task.CompletedTask;
    }

    private async Task WriteCoreAsync(string command)
    {
        var payload = Encoding.ASCII.GetBytes(command + "\n");
        await _stream!.WriteAsync(payload);
        Log($"TX: {command}");
    }

    /// <summary>
    /// Collects bytes until a newline arrives or one second passes, dropping CR, and any bytes
    /// after the newline in the same read are not kept. A timeout returns whatever partial text
    /// arrived, so a reply of 12.3 that is cut short may come back as 12.
    /// </summary>
    private async Task<string> ReadLineAsync()
    {
        var sb = new StringBuilder();
        var buf = new byte[256];
        using var cts = new CancellationTokenSource(1000);
        try
        {
            int n;
            while ((n = await _stream!.ReadAsync(buf, cts.Token)) > 0)
            {
                bool foundNewline = false;
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\n') { foundNewline = true; break; }
                    if (c != '\r') sb.Append(c);
                }
                if (foundNewline) break;
            }
            // A zero-length read means the device closed the stream, so the connection is marked
            // down, but the text gathered so far is still returned.
            if (n == 0)
            {
                // Стрім закритий зі сторони пристрою
                Log("RX: <connection closed by device>");
                MarkDisconnected();
            }
        }
        catch (OperationCanceledException) { Log("RX: <timeout 1s>"); }
        var result = sb.ToString().Trim();
        Log($"RX: \"{result}\"");
        return result;
    }

    public async Task<string> QueryAsync(string command)
    {
        if (_stream is null) return string.Empty;
        try
        {
            await WriteCoreAsync(command);
            return await ReadLineAsync();
        }
        catch (Exception ex)
        {
            Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}");
            MarkDisconnected();
            return string.Empty;
        }
    }

    /// <summary>
    /// KA3005PS/KWR102 binary response via TCP.
    /// TCP path: uses separate TX + read-with-timeout (2s) to handle async binary replies.
    /// </summary>
    public async Task<byte?> QueryByteAsync(string command)
    {
        if (_stream is null) return null;
        try
        {
            await WriteCoreAsync(command);
            var buf = new byte[1];
            // Waits up to two seconds for one byte. A timeout throws, is caught below and
            // disconnects, unlike the text path, which returns partial text on timeout.
            using var cts = new CancellationTokenSource(2000);
            int n = await _stream.ReadAsync(buf.AsMemory(0, 1), cts.Token);
            if (n > 0)
            {
                byte v = buf[0];
                Log($"RX BYTE: 0x{v:X2}  bits={Convert.ToString(v, 2).PadLeft(8, '0')}  OutputOn={(v & 0x40) != 0}");
                return v;
            }
            Log($"RX: <empty response to '{command}'>");
            return null;
        }
        catch (Exception ex)
        {
            Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}");
            MarkDisconnected();
            return null;
        }
    }

    public async Task WriteAsync(string command)
    {
        if (_stream is null) return;
        try
        {
            await WriteCoreAsync(command);
        }
        catch (Exception ex)
        {
            Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}");
            MarkDisconnected();
        }
    }
    private void MarkDisconnected()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
    }

    private static void Log(string message)
    {
    }
    public void Dispose()
    {
        MarkDisconnected();
    }
}
