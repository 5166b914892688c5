using System;
using System.IO;
using System.Text.Json;

namespace AprsSimple.Services;

/// <summary>
/// Reads and writes AppSettings as JSON, in LocalApplicationData/AprsSimple or a file the user picks.
/// </summary>
public static class SettingsService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AprsSimple", "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A missing or unreadable settings file gives the defaults.
    /// </summary>
    public static AppSettings Load() => ImportFromFile(SettingsPath) ?? new AppSettings();

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        ExportToFile(SettingsPath, settings);
    }

    public static void ExportToFile(string path, AppSettings settings)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not settings JSON.
    /// </summary>
    public static AppSettings? ImportFromFile(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
