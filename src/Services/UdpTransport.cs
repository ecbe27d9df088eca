/*
 * Talks to the power supply over UDP. ConnectAsync binds a local socket and starts a background
 * loop that pushes each received datagram into a bounded queue. Each query clears that queue,
 * sends one newline-terminated ASCII command and waits for the next queued datagram as its reply,
 * so replies are matched only by arrival order. Errors in queries and writes are logged and turned
 * into empty or null results without closing the socket. IsConnected therefore stays true until
 * DisconnectAsync or Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace BRAVINO.Services;

/// <summary>
/// UDP-транспорт: дуплекс режим — окремий background receive loop.
/// </summary>
internal class UdpTransport : IPowerSupplyTransport
{
    private Socket? _socket;
    private IPEndPoint _remote = new(IPAddress.Any, 0);   // реальна точка з'єднання; Any до підключення
    private CancellationTokenSource? _loopCts;
    /// <summary>
    /// Holds at most 64 datagrams and discards the oldest when full, so the receive loop's TryWrite
    /// never waits. With SingleReader off, more than one reader may read the queue at a time.
    /// </summary>
    private readonly Channel<byte[]> _rxQueue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false
        });

    /// <summary>
    /// True only means a socket exists; UDP has no handshake, so this says nothing about whether
    /// the device answers.
    /// </summary>
    public bool IsConnected => _socket is not null;
    public string HostAddress { get; set; } = string.Empty;
    public int Port { get; set; } = 18190;

    public Task<bool> ConnectAsync()
    {
        StopLoop();
        _socket?.Dispose();
        // IPAddress.Parse accepts only a literal IP address, so a host name throws here before the
        // new socket is created.
        _remote = new IPEndPoint(IPAddress.Parse(HostAddress), Port);
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.EnableBroadcast = true;
        // Спробуємо bind на фіксований Port, fallback на Port+1, тоді ефемерний (0).
        int[] bindPorts = { Port, Port + 1, 0 };
        int actualBindPort = 0;
        // With the default Port of 18190, this tries 18190, then 18191, then an OS-chosen port. If
        // all three binds fail, actualBindPort stays 0 in the log.
        foreach (var bp in bindPorts)
        {
            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Any, bp));
                // Read back from LocalEndPoint because binding to 0 lets the OS pick the port.
                actualBindPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
                Log($"Bound local port={actualBindPort} (tried {bp})");
                break;
            }
            catch (SocketException ex)
            {
                Log($"Bind port {bp} failed: {ex.SocketErrorCode} — trying next");
            }
        }
        Log($"Connect: UDP TX->{HostAddress}:{Port}  RX<-local:{actualBindPort}");

        // Запускаємо окремий loop для отримання пакетів
        _loopCts = new CancellationTokenSource();
        // Fire-and-forget; the loop stops on cancellation, socket disposal or the first unexpected
        // error, after which queries only time out. A connection reset is not one of those.
        _ = Task.Run(() => ReceiveLoopAsync(_loopCts.Token));

        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        StopLoop();
        _socket?.Dispose();
        _socket = null;
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        Log("ReceiveLoop: started — waiting for datagrams");
        var buf = new byte[1024];
        while (!ct.IsCancellationRequested && _socket is not null)
        {
            try
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                var result = await _socket.ReceiveFromAsync(buf.AsMemory(), SocketFlags.None, remote, ct);
                if (result.ReceivedBytes > 0)
                {
                    // The range copies into a new array, so the shared buffer can be reused for
                    // the next datagram while the queue keeps this one.
                    var received = buf[..result.ReceivedBytes];
                    var hex = BitConverter.ToString(received);
                    var text = Encoding.ASCII.GetString(received).Trim('\r', '\n', '\0');
                    Log($"RAW RX: {result.ReceivedBytes}B  from={result.RemoteEndPoint}  hex=[{hex}]  text=\"{text}\"");
                    _rxQueue.Writer.TryWrite(received);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // A port-unreachable reply to an earlier datagram; the socket still receives.
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                    Log($"ReceiveLoop ERR: {ex.GetType().Name}: {ex.Message}");
                break;
            }
        }
        Log("ReceiveLoop: stopped");
    }

    /// <summary>
    /// Cancels before disposing so that a pending ReceiveFromAsync ends with
    /// OperationCanceledException and the loop exits. It can be called repeatedly because the field
    /// is cleared.
    /// </summary>
    private void StopLoop()
    {
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _loopCts = null;
    }

    private static byte[] MakePacket(string command)
        => Encoding.ASCII.GetBytes($"{command}\n");

    private void LogTx(string command, byte[] packet)
    {
        var hex = BitConverter.ToString(packet);
        Log($"TX [{packet.Length}B]:  hex=[{hex}]  text=\"{command}\"");
    }

    /// <summary>
    /// The first datagram queued after the drain is returned as the reply, whatever it holds and
    /// whoever sent it. If no datagram arrives within 500 ms, the result is an empty string.
    /// </summary>
    public async Task<string> QueryAsync(string command)
    {
        if (_socket is null) return string.Empty;
        const int TimeoutMs = 500;
        try
        {
            // Drain queue від залишків з попереднього Query
            // (інакше наступний читає старе замість свіжої відповіді — зсув на N)
            while (_rxQueue.Reader.TryRead(out _)) { }

            var payload = MakePacket(command);
            LogTx(command, payload);
            await _socket.SendToAsync(payload, SocketFlags.None, _remote);

            using var cts = new CancellationTokenSource(TimeoutMs);
            // Очікуємо пакет, отриманий receive loop
            var received = await _rxQueue.Reader.ReadAsync(cts.Token);
            // Strips CR, LF and NUL from both ends, so a datagram of 30.00 followed by CR LF
            // yields 30.00.
            var text = Encoding.ASCII.GetString(received).Trim('\r', '\n', '\0');
            Log($"RX: \"{text}\"");
            return text;
        }
        catch (OperationCanceledException)
        {
            Log($"RX: <timeout {TimeoutMs}ms>  cmd='{command}'");
            return string.Empty;
        }
        catch (Exception ex)
        {
            Log($"ERR Query('{command}'): {ex.GetType().Name}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// KA3005PS/KWR102 binary response: one byte as status.
    /// Bit6 (0x40) = output ON. Timeout 500ms.
    /// </summary>
    public async Task<byte?> QueryByteAsync(string command)
    {
        if (_socket is null) return null;
        const int TimeoutMs = 500;
        try
        {
            // Drain any stale datagrams left over from the previous Query.
            while (_rxQueue.Reader.TryRead(out _)) { }

            var payload = MakePacket(command);
            LogTx(command, payload);
            await _socket.SendToAsync(payload, SocketFlags.None, _remote);

            using var cts = new CancellationTokenSource(TimeoutMs);
            var received = await _rxQueue.Reader.ReadAsync(cts.Token);
            if (received.Length > 0)
            {
                // Only the first byte of the reply counts. For example, 0x41 has bit 0x40 set, so
                // the output is on, while 0x01 means it is off.
                byte status = received[0];
                Log($"RX BYTE: 0x{status:X2}  OutputOn={(status & 0x40) != 0}");
                return status;
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            Log($"RX: <timeout {TimeoutMs}ms>  cmd='{command}'");
            return null;
        }
        catch (Exception ex)
        {
            Log($"ERR QueryByte('{command}'): {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does not drain the queue or wait, so any reply to a written command stays queued until the
    /// next query drains it.
    /// </summary>
    public async Task WriteAsync(string command)
    {
        if (_socket is null) return;
        try
        {
            var payload = MakePacket(command);
            LogTx(command, payload);
            await _socket.SendToAsync(payload, SocketFlags.None, _remote);
        }
        catch (Exception ex)
        {
            Log($"ERR Write('{command}'): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
    }

    /// <summary>
    /// Same teardown as DisconnectAsync: the loop stops and the socket is released.
    /// </summary>
    public void Dispose()
    {
        StopLoop();
        _socket?.Dispose();
        _socket = null;
    }
}
