using System.Text.Json.Serialization;

namespace SpaceMMO.Launcher;

/// <summary>
/// Settings that persist between runs, stored as JSON under Paths.Data.
/// </summary>
public sealed class Settings
{
    private static readonly string File = Path.Combine(Paths.Data, "settings.json");

    public string? InstallDir { get; set; }

    public static Settings Load()
    {
        try
        {
            return System.IO.File.Exists(File)
                ? System.Text.Json.JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        // The folder may not exist yet on a first run.
        Directory.CreateDirectory(Paths.Data);
        System.IO.File.WriteAllText(File, System.Text.Json.JsonSerializer.Serialize(this));
    }
}
