namespace BRAVINO.Services;

/// <summary>
/// Внутрішній інтерфейс транспортного рівня (UDP/TCP).
/// </summary>
internal interface IPowerSupplyTransport : IDisposable
{
    /// <summary>
    /// Meaning differs by transport: a live TCP stream, or merely an open UDP socket.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// TCP either returns true or throws; UDP always returns true once the socket is created.
    /// </summary>
    Task<bool> ConnectAsync();
    Task DisconnectAsync();

    /// <summary>Відправити команду, очікувати ASCII-відповідь (рядок).</summary>
    Task<string> QueryAsync(string command);

    /// <summary>Відправити команду, очікувати бінарну відповідь (1 байт).</summary>
    Task<byte?> QueryByteAsync(string command);

    /// <summary>Відправити команду без очікування відповіді.</summary>
    Task WriteAsync(string command);
}
