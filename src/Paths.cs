using System.Text.Json;

namespace SpaceMMO.Launcher;

public static class Paths
{
    public const string DefaultServer = "https://play.spacegame.example";
    public const string DefaultFiles = "https://files.spacegame.example";
    public static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SpaceMMO");

    // Set by the update test to redirect the game folder and its caches.
    public static string? TestGame;

    /// <summary>
    /// The test folder replaces the whole game path, skipping both settings and the default install
    /// folder.
    /// </summary>
    public static string Game => TestGame ?? Path.Combine(Settings.Load().InstallDir ?? Installer.DefaultDir, "game");
    public static string FileCache => TestGame is null ? Path.Combine(Data, "files.json") : TestGame.TrimEnd('\\', '/') + ".files.json";
    public static string SeenVersion => TestGame is null ? Path.Combine(Data, "version.seen") : TestGame.TrimEnd('\\', '/') + ".seen";
    public static string GameExe => Path.Combine(Game, "SpaceMMO.exe");
    public static readonly string Session = Path.Combine(Data, "session.dat");

    // launcher.json sits beside the launcher exe; missing keys fall back to defaults.
    public static string Server
    {
        get
        {
            var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            if (File.Exists(path))
            {
                // A malformed launcher.json throws here; it is read again on every access, so
                // edits take effect without a restart.
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // An empty string counts as unset. A trailing slash is trimmed so paths can be
                // appended.
                if (doc.RootElement.TryGetProperty("server", out var element) && element.GetString() is { Length: > 0 } server)
                    return server.TrimEnd('/');
            }
            return DefaultServer;
        }
    }

    // launcher.json "files", else "server" + "/files", so one config edit
    // can move both together; the built-in default only when neither is set.
    public static string Files
    {
        get
        {
            var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("files", out var element) && element.GetString() is { Length: > 0 } files)
                    return files.TrimEnd('/');
                // A "server" key with an empty value still selects Server + "/files", which is
                // then the default server's files path.
                if (doc.RootElement.TryGetProperty("server", out _))
                    return Server + "/files";
            }
            return DefaultFiles;
        }
    }

    /// <summary>
    /// Keeps the same host and switches the scheme, so https becomes wss and http becomes ws.
    /// </summary>
    public static string WebSocket => Server.Replace("https://", "wss://").Replace("http://", "ws://") + "/ws";
}
