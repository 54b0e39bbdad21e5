namespace SpaceMMO.Launcher;

/// <summary>
/// Deriving from InvalidOperationException lets handlers for that type catch mismatches too.
/// </summary>
public sealed class FileMismatchException(string message) : InvalidOperationException(message);

// Models the manifest JSON.
public sealed class Manifest
{
    /// <summary>
    /// Defaults keep missing JSON fields from leaving these properties null.
    /// </summary>
    public string Version { get; set; } = "";
    public List<ManifestFile> Game { get; set; } = [];
    public ManifestFile? Launcher { get; set; }
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Unlike the other fields, this one stays null when the JSON omits it.
    /// </summary>
    public List<ManifestChunk>? Chunks { get; set; }
}

// One entry of a chunked file's index: its position and its hash.
public sealed class ManifestChunk
{
    public int N { get; set; }
    public string H { get; set; } = "";
}
