/*
 * Holds user preferences and their defaults for the power-supply UI: chart appearance, sampling
 * rate, watermark, window, connection target, last used set-points and eight preset slots. Each
 * PresetData entry carries a name with a voltage and a current.
 */
namespace BRAVINO.Models;

public class AppSettings
{
    // Вигляд лінії графіку напруги
    public bool ShowVoltageLines { get; set; }
    // Вигляд лінії графіку струму — відокремлено від лінії напруги, дефолт увімкнено
    public bool ShowCurrentLines { get; set; } = true;
    public bool WatermarkExplicit { get; set; }
    public double LineThickness { get; set; } = 2;
    /// <summary>
    /// Sampling period in milliseconds; the default of 200 gives five readings per second.
    /// </summary>
    public int SamplingIntervalMs { get; set; } = 200;
    public string VoltageLineColor { get; set; } = "#FFEA0D3B"; // червоний ARGB
    public string CurrentLineColor { get; set; } = "#FFD85826"; // помаранчевий
    public string PowerLineColor { get; set; } = "#FF5440FF";   // синій

    // Watermark
    public bool WatermarkEnabled { get; set; } = true;
    public string WatermarkText { get; set; } = "K0R@Dus";

    // Вікно
    public string WindowMode { get; set; } = "Normal";
    public bool ShowPresetsInMain { get; set; } = false;

    // COM-порт (збереження між сесіями)
    public string SelectedComPort { get; set; } = string.Empty;

    // Device model
    public string SelectedDeviceModel { get; set; } = DeviceModel.KWR102.ToString();
    /// <summary>
    /// Held as text rather than as the ConnectionType enum, and its default matches that enum's USB
    /// member name. SelectedDeviceModel above likewise stores a DeviceModel name, so readers must
    /// parse both strings back.
    /// </summary>
    public string ConnectionType { get; set; } = "USB";
    public string LanIpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Same default port as the TCP and UDP transports.
    /// </summary>
    public int LanPort { get; set; } = 18190;

    // Grid
    public bool ShowGridLines { get; set; } = true;
    public int GridStepX { get; set; } = 20;

    public bool ShowPowerPanel { get; set; } = true;
    public bool ShowChartTooltip { get; set; } = true;
    public bool ShowXAxisLabels { get; set; } = true;
    public bool ChartYBelowZero { get; set; }
    public bool RememberLastUsage { get; set; }
    public double LastVoltage { get; set; }
    public double LastCurrent { get; set; }

    public string LastConnectionType { get; set; } = string.Empty;
    public string LastPort { get; set; } = string.Empty;
    public string LastIpAddress { get; set; } = string.Empty;

    // Preset slots F1..F8
    public List<PresetData> Presets { get; set; } = new()
    {
        new PresetData { Name = "F1", Voltage = 1.0, Current = 0.5 },
        new PresetData { Name = "F2", Voltage = 3.0, Current = 0.9 },
        new PresetData { Name = "F3", Voltage = 5.0, Current = 0.9 },
        new PresetData { Name = "F4", Voltage = 9.0, Current = 1.0 },
        new PresetData { Name = "F5", Voltage = 12.0, Current = 1.0 },
        new PresetData { Name = "F6", Voltage = 15.0, Current = 1.5 },
        new PresetData { Name = "F7", Voltage = 19.0, Current = 3.0 },
        new PresetData { Name = "F8", Voltage = 21.0, Current = 5.0 }
    };
}

/// <summary>
/// One preset slot. Name defaults to an empty string rather than null, and the default slots run
/// from F1 at 1.0 V and 0.5 A up to F8 at 21.0 V and 5.0 A.
/// </summary>
public class PresetData
{
    public string Name { get; set; } = string.Empty;
    public double Voltage { get; set; }
    public double Current { get; set; }
}
