/*
 * Saves AppSettings as a key=value INI file in the user's roaming application data folder. Save
 * writes a fixed layout of section headers and keys. Load reads every key into one
 * case-insensitive dictionary, ignoring sections, and uses a per-key default when a key is missing
 * or does not parse. Both methods swallow every exception, so an unreadable file yields defaults
 * and a failed save is silent.
 */
using BRAVINO.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BRAVINO.Services;

public class SettingsService
{
    // Settings live in %APPDATA%\Koradus\koradus.ini
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Koradus", "koradus.ini");

    // ── Load ──────────────────────────────────────────────────────────────
    public AppSettings Load()
    {
        // With no file, the AppSettings initial values are returned unchanged; the defaults passed
        // below apply only to keys missing from an existing file.
        var s = new AppSettings();
        if (!File.Exists(SettingsPath)) return s;
        try
        {
            // Sections are ignored, so a key is found wherever it sits, and a repeated key keeps
            // its last value.
            var d = ParseIni(File.ReadAllLines(SettingsPath));
            s.ConnectionType = Get(d, "TYPE", "USB");
            s.SelectedComPort = Get(d, "PORT", "");
            s.SelectedDeviceModel = Get(d, "DEVICE", "KWR102");
            s.LanIpAddress = Get(d, "LAN_IP", "");
            s.LanPort = GetInt(d, "LAN_PORT", 18190);
            s.WindowMode = Get(d, "WINDOW_MODE", "Normal");
            // bool.TryParse takes "True"/"False" in any case, which matches how Save writes
            // booleans through interpolation.
            s.ShowPresetsInMain = GetBool(d, "SHOW_PRESETS", false);
            s.RememberLastUsage = GetBool(d, "REMEMBER_LAST", false);
            s.LastConnectionType = Get(d, "LAST_CONN", "");
            s.LastPort = Get(d, "LAST_PORT", "");
            s.LastIpAddress = Get(d, "LAST_IP", "");
            s.LastVoltage = GetDouble(d, "LAST_V", 0.0);
            s.LastCurrent = GetDouble(d, "LAST_A", 0.0);
            s.ShowPowerPanel = GetBool(d, "SHOW_POWER", true);
            s.ShowVoltageLines = GetBool(d, "SHOW_V", false);
            s.ShowCurrentLines = GetBool(d, "SHOW_A", true);
            s.LineThickness = GetDouble(d, "THICKNESS", 2.0);
            s.VoltageLineColor = Get(d, "COLOR_V", "#FFEA0D3B");
            s.CurrentLineColor = Get(d, "COLOR_A", "#FFD85826");
            s.PowerLineColor = Get(d, "COLOR_W", "#FF5440FF");
            s.ShowGridLines = GetBool(d, "GRID_LINES", true);
            s.ShowChartTooltip = GetBool(d, "TOOLTIP", true);
            s.ShowXAxisLabels = GetBool(d, "X_LABELS", true);
            s.ChartYBelowZero = GetBool(d, "Y_BELOW_ZERO", false);
            s.SamplingIntervalMs = GetInt(d, "SAMPLING_MS", 200);
            s.GridStepX = GetInt(d, "GRID_STEP", 20);
            // Watermark settings load only when WT_ENABLE exists. WatermarkExplicit records this
            // so Save writes the section back. Any value other than YES, in any case, turns the
            // watermark off.
            if (d.ContainsKey("WT_ENABLE")) {
                s.WatermarkExplicit = true;
                s.WatermarkEnabled = Get(d, "WT_ENABLE", "YES").Equals("YES", StringComparison.OrdinalIgnoreCase);
                var watermarkText = Get(d, "WT_TEXT", "");
                // A 15-character text keeps only its first 12 characters.
                s.WatermarkText = watermarkText.Length > 12 ? watermarkText.Substring(0, 12) : watermarkText;
            }
            // Only presets already in s.Presets are filled. A preset named X reads X_V and X_A,
            // and other keys are ignored.
            foreach (var p in s.Presets)
            {
                p.Voltage = GetDouble(d, p.Name + "_V", p.Voltage);
                p.Current = GetDouble(d, p.Name + "_A", p.Current);
            }
        }
        catch { }
        // If reading fails partway through, fields set before the failure keep their file values
        // and the rest keep their defaults.
        return s;
    }

    // ── Save ──────────────────────────────────────────────────────────────
    public void Save(AppSettings s)
    {
        // Rewrites the whole file, so keys this method does not write are lost.
        try
        {
            // Booleans are written as "True"/"False". THICKNESS keeps one decimal, so finer values
            // are rounded when saved.
            var lines = new List<string>
            {
                "# K0R@Dus - plik konfiguracyjny",
                "# Plik jest nadpisywany automatycznie - nie zmieniaj struktury kluczy",
                "",
                "[connection]",
                "TYPE=" + s.ConnectionType,
                "PORT=" + s.SelectedComPort,
                "DEVICE=" + s.SelectedDeviceModel,
                "LAN_IP=" + s.LanIpAddress,
                $"LAN_PORT={s.LanPort}",
                "",
                "[display]",
                "WINDOW_MODE=" + s.WindowMode,
                $"SHOW_PRESETS={s.ShowPresetsInMain}",
                $"REMEMBER_LAST={s.RememberLastUsage}",
                $"SHOW_POWER={s.ShowPowerPanel}",
                "",
                "[chart]",
                $"SHOW_V={s.ShowVoltageLines}",
                $"SHOW_A={s.ShowCurrentLines}",
                "THICKNESS=" + s.LineThickness.ToString("F1", CultureInfo.InvariantCulture),
                "COLOR_V=" + s.VoltageLineColor,
                "COLOR_A=" + s.CurrentLineColor,
                "COLOR_W=" + s.PowerLineColor,
                $"GRID_LINES={s.ShowGridLines}",
                $"TOOLTIP={s.ShowChartTooltip}",
                $"X_LABELS={s.ShowXAxisLabels}",
                $"Y_BELOW_ZERO={s.ChartYBelowZero}",
                $"SAMPLING_MS={s.SamplingIntervalMs}",
                $"GRID_STEP={s.GridStepX}",
                "",
                "[presets]",
                "",
                "[last_usage]",
                "LAST_CONN=" + s.LastConnectionType,
                "LAST_PORT=" + s.LastPort,
                "LAST_IP=" + s.LastIpAddress,
                "LAST_V=" + s.LastVoltage.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                "LAST_A=" + s.LastCurrent.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
            };
            // Placed after the last_usage keys, which does not matter to Load because sections are
            // ignored. Voltage keeps two decimals and current three: 3.3 V gives "3.30" and 0.5 A
            // gives "0.500".
            foreach (var p in s.Presets)
            {
                lines.Add(p.Name + "_V=" + p.Voltage.ToString("0.00", CultureInfo.InvariantCulture));
                lines.Add(p.Name + "_A=" + p.Current.ToString("0.000", CultureInfo.InvariantCulture));
            }
            if (s.WatermarkExplicit) {
                lines.Add("");
                lines.Add("[watermark]");
                lines.Add("WT_ENABLE=" + (s.WatermarkEnabled ? "YES" : "NO"));
                lines.Add("WT_TEXT=" + s.WatermarkText);
            }
            var dir = Path.GetDirectoryName(SettingsPath);
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            File.WriteAllLines(SettingsPath, lines, Encoding.UTF8);
        }
        catch { }
    }

    // ── helpers ───────────────────────────────────────────────────────────
    private static Dictionary<string, string> ParseIni(string[] lines)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Skips blank lines, comments starting with '#' or ';', and section headers.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
            int eq = line.IndexOf('=');
            // Skips lines with no '=' and lines whose key would be empty.
            if (eq < 1) continue;
            // Splits at the first '=', so values may contain '=': "WT_TEXT=a=b" gives "a=b".
            d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return d;
    }
    private static string Get(Dictionary<string, string> d, string k, string def) => d.TryGetValue(k, out var v) ? v : def;
    private static bool GetBool(Dictionary<string, string> d, string k, bool def) => d.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : def;
    private static int GetInt(Dictionary<string, string> d, string k, int def) => d.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : def;
    /// <summary>
    /// Uses the invariant culture with NumberStyles.Any, where ',' is a thousands separator, so
    /// "1,5" reads as 15. This is why Save writes numbers in the invariant culture.
    /// </summary>
    private static double GetDouble(Dictionary<string, string> d, string k, double def) => d.TryGetValue(k, out var v) && double.TryParse(v, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var dd) ? dd : def;
}
