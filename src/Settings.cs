/*
 * Keeps the install directory as JSON in settings.json under Paths.Data. Load falls back to
 * defaults when the file is missing, holds JSON null, or fails to read or parse. Save creates the
 * folder and overwrites the file.
 */
using System.Text.Json;

namespace SpaceMMO.Launcher;

public sealed class Settings
{
    private static readonly string FilePath = Path.Combine(Paths.Data, "settings.json");

    public string? InstallDir { get; set; }

    public static Settings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.Data);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
