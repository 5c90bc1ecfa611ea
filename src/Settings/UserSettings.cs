/*
 * Holds the user options with their defaults and stores them as settings.json under
 * AppStorage.Folder. Load falls back to a fresh instance on I/O, access or JSON errors. Save
 * creates the folder first and overwrites the file with the serialized current values.
 */
using System;
using System.IO;
using System.Text.Json;
using RoboCopyPlus.Core;

namespace RoboCopyPlus.App.Settings;

/// <summary>The Expert Mode settings, kept as JSON in AppStorage's folder.</summary>
public sealed class UserSettings
{
    public string FileNamePrefix { get; set; } = "";
    public string FileNameSuffix { get; set; } = "";
    public string AdditionalSwitches { get; set; } = "";
    public bool CopySecurity { get; set; } = true;
    public bool Compress { get; set; } = true;

    private static string FilePath => Path.Combine(AppStorage.Folder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static UserSettings Load()
    {
        try
        {
            // A file containing just null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UserSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppStorage.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
