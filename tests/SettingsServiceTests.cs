using System.Text.Json;
using BRAVINO.Models;
using BRAVINO.Services;
using Xunit;

namespace BRAVINO.Tests;

/// <summary>The settings file, kept in a temporary application-data folder.</summary>
public class SettingsServiceTests
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("appdata").FullName;
    private static readonly string IniPath = Path.Combine(Folder, "Koradus", "koradus.ini");

    // SettingsService takes its path once, from the user's application-data folder.
    static SettingsServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("HOME", Folder);
    }

    private static string Json(AppSettings s) => JsonSerializer.Serialize(s);

    [Fact]
    public void Save_ThenLoad_GivesEveryValueBack()
    {
        var saved = new AppSettings
        {
            ShowVoltageLines = true, ShowCurrentLines = false, WatermarkExplicit = true, LineThickness = 3.5,
            SamplingIntervalMs = 500, VoltageLineColor = "#FF010203", CurrentLineColor = "#80040506",
            PowerLineColor = "#FF070809", WatermarkEnabled = false, WatermarkText = "BENCH 2", WindowMode = "Narrow",
            ShowPresetsInMain = true, SelectedComPort = "COM7", SelectedDeviceModel = "KA3005PS",
            ConnectionType = "Ethernet", LanIpAddress = "127.0.0.1", LanPort = 18200, ShowGridLines = false,
            GridStepX = 7, ShowPowerPanel = false, ShowChartTooltip = false, ShowXAxisLabels = false,
            ChartYBelowZero = true, RememberLastUsage = true, LastVoltage = 12.345, LastCurrent = 1.234,
            LastConnectionType = "USB", LastPort = "COM3", LastIpAddress = "127.0.0.2",
        };
        saved.Presets[0].Voltage = 2.5;
        saved.Presets[7].Current = 0.125;
        var service = new SettingsService();

        service.Save(saved);

        Assert.Equal(Json(saved), Json(service.Load()));
    }

    [Fact]
    public void Load_WithoutFile_GivesTheDefaults()
    {
        if (File.Exists(IniPath)) File.Delete(IniPath);

        Assert.Equal(Json(new AppSettings()), Json(new SettingsService().Load()));
    }

    [Fact]
    public void Load_FallsBackOnValuesThatDoNotParse_AndCutsTheWatermarkTo12()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(IniPath)!);
        File.WriteAllLines(IniPath, ["LAN_PORT=abc", "SHOW_A=maybe", "THICKNESS=thick", "F3_V=five",
            "WT_ENABLE=NO", "WT_TEXT=ABCDEFGHIJKLMNOP"]);

        var loaded = new SettingsService().Load();

        Assert.Equal((18190, true, 2.0, 5.0), (loaded.LanPort, loaded.ShowCurrentLines, loaded.LineThickness,
            loaded.Presets[2].Voltage));
        Assert.Equal((true, false, "ABCDEFGHIJKL"), (loaded.WatermarkExplicit, loaded.WatermarkEnabled,
            loaded.WatermarkText));
    }
}
