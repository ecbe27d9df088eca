using BRAVINO.Models;

namespace BRAVINO.Services;

/// <summary>
/// Інтерфейс для роботи з блоком живлення QUARATOR (RS232/USB або Ethernet).
/// </summary>
public interface IQuaratorService : IDisposable
{
    /// <summary>Статус з'єднання з пристроєм</summary>
    bool IsConnected { get; }

    /// <summary>Інформація про пристрій (модель, серійний номер)</summary>
    string DeviceInfo { get; }

    /// <summary>
    /// Встановити з'єднання з пристроєм.
    /// </summary>
    /// <param name="address">Адреса (COM-порт або IP-адреса)</param>
    /// <param name="port">Порт для Ethernet (за замовчуванням 9600)</param>
    /// <returns>true — якщо з'єднання успішне</returns>
    Task<bool> ConnectAsync(string address, int port = 9600);

    /// <summary>
    /// Розірвати з'єднання з пристроєм.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Встановити задану напругу живлення.
    /// </summary>
    /// <param name="voltage">Напруга в вольтах</param>
    Task SetVoltageAsync(double voltage);

    /// <summary>
    /// Встановити граничний струм живлення.
    /// </summary>
    /// <param name="current">Струм в амперах</param>
    Task SetCurrentAsync(double current);

    /// <summary>
    /// Прочитати фактичні значення напруги та струму.
    /// </summary>
    /// <returns>Кортеж (напруга В, струм А)</returns>
    Task<(double voltage, double current)> ReadActualValuesAsync();

    /// <summary>
    /// Прочитати фактичні значення напруги, струму та стан виходу за один виклик.
    /// </summary>
    Task<(double? voltage, double? current, bool? isOutputOn)> ReadAllAsync();

    /// <summary>
    /// Увімкнути або вимкнути вихід живлення.
    /// </summary>
    /// <param name="on">true = увімкнути, false = вимкнути</param>
    Task SetOutputAsync(bool on);

    /// <summary>
    /// Зчитати поточний стан виходу живлення (STATUS).
    /// </summary>
    /// <returns>true — вихід увімкнено</returns>
    Task<bool> GetOutputStateAsync();

    /// <summary>
    /// Отримати ідентифікаційну інформацію пристрою (IDN).
    /// </summary>
    Task<string> GetIdentificationAsync();

    /// <summary>
    /// Прочитати задані уставки напруги та струму.
    /// </summary>
    /// <returns>Кортеж (напруга В, струм А) або (null, null) якщо не вдалося зчитати</returns>
    Task<(double? voltage, double? current)> ReadSetValuesAsync();

    /// <summary>
    /// Прочитати мережеву конфігурацію пристрою.
    /// </summary>
    Task<QuaratorNetworkSettings?> ReadNetworkSettingsAsync();

    /// <summary>
    /// Встановити мережеву конфігурацію пристрою.
    /// </summary>
    Task ApplyNetworkSettingsAsync(bool dhcp, string ip, string mask, string gw);
}
