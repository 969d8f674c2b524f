/*
 * Holds the user's options as one JSON document under the local application data folder, read once
 * with Load and written back with Save. Load falls back to a fresh instance with the property
 * initializers' defaults when the file is absent, holds the literal null, or cannot be read or
 * parsed. A property missing from the file keeps its initializer value, while a list present in
 * the file replaces the default list rather than adding to it. Save creates the folder first and
 * swallows any failure, so a failed write leaves the settings only in memory.
 */
using System.IO;
using System.Text.Json;
using SpdUp.Core;

namespace SpdUp.Models;

public sealed class AppSettings
{
    private static readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SpdUp", "settings.json");

    /// <summary>
    /// Case-insensitive matching lets keys written in any letter case still bind to these
    /// properties on Load.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoDetectGames { get; set; } = true;
    public bool AutoBoostOnGameLaunch { get; set; } = true;
    public bool ShowWidget { get; set; }
    public bool WidgetCompactMode { get; set; } = true;
    public bool WidgetClickThrough { get; set; }
    public double WidgetLeft { get; set; } = 100;
    public double WidgetTop { get; set; } = 100;
    public double WidgetOpacity { get; set; } = 0.85;
    public int WidgetUpdateIntervalMs { get; set; } = 1000;
    public int MonitoringIntervalMs { get; set; } = 1000;
    public string PingTarget { get; set; } = "8.8.8.8";
    public string PreferredDns { get; set; } = "1.1.1.1";

    public List<GameEntry> Games { get; set; } = new();
    /// <summary>
    /// These defaults are the service names OptimizationService stops during a boost unless the
    /// settings file supplies its own list.
    /// </summary>
    public List<string> ServicesToStop { get; set; } = new()
    {
        "SysMain", "WSearch", "DiagTrack", "TabletInputService",
        "MapsBroker", "PcaSvc", "wisvc"
    };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                string json = File.ReadAllText(_filePath);
                // Deserialize returns null for a file containing just the JSON null, which this
                // maps to a default instance.
                return JsonSerializer.Deserialize<AppSettings>(json, _jsonOpts) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            // The next Save overwrites the file, so an unreadable one is kept beside it.
            Logger.Warn($"Settings file unreadable, defaults used: {ex.Message}");
            try { File.Copy(_filePath, _filePath + ".bak", overwrite: true); } catch { }
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            string json = JsonSerializer.Serialize(this, _jsonOpts);
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }
}
