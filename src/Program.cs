/*
 * The entry point chooses one of three modes from the command line. --preview opens the launcher
 * form with preview options, and --update-test runs a headless update into the named folder and
 * exits with 0 or 1. Otherwise the normal launcher starts.
 */
using System.Diagnostics;

namespace SpaceMMO.Launcher;

static class Program
{
    static int UpdateTest(string folder)
    {
        var log = folder.TrimEnd('\\', '/') + ".log";
        var clock = Stopwatch.StartNew();
        var last = "";
        void Log(string text) => File.AppendAllText(log, $"{clock.Elapsed.TotalSeconds,6:F1} s  {text}{Environment.NewLine}");
        // Logs a status only when the next one begins with different text before "(". So
        // "Downloading (3/10)" followed by "Downloading (4/10)" writes nothing, but a following
        // "Verifying" logs the last downloading line. The lock serialises concurrent callbacks.
        void OnStatus(string status, double _)
        {
            lock (clock)
            {
                if (last.Length > 0 && status.Split('(')[0] != last.Split('(')[0])
                    Log(last);
                last = status;
            }
        }
        try
        {
            // Redirects the game folder and its caches, through Paths, to the test folder before
            // any update work reads them.
            Paths.TestGame = folder;
            using var api = new Api();
            // Each async step runs on the thread pool and this thread blocks until it finishes.
            var manifest = Task.Run(api.ManifestAsync).GetAwaiter().GetResult();
            Task.Run(() => new Updater(api).UpdateGameAsync(manifest, OnStatus)).GetAwaiter().GetResult();
            Log(last);
            Log($"done: version {manifest.Version}");
            return 0;
        }
        catch (Exception x)
        {
            Log(last);
            Log("FAILED: " + x);
            return 1;
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (Array.IndexOf(args, "--preview") >= 0)
        {
            var shot = Array.IndexOf(args, "--shot");
            Application.Run(new LauncherForm(new LauncherForm.PreviewOptions(
                Install: args.Contains("install"),
                ShotPath: shot >= 0 && shot + 1 < args.Length ? args[shot + 1] : null,
                LoggedOut: args.Contains("login"),
                Dialog: args.Contains("email") ? "email" : args.Contains("forgot") ? "forgot" : args.Contains("register") ? "register" : null)));
            return;
        }
        var testAt = Array.IndexOf(args, "--update-test");
        if (testAt >= 0 && testAt + 1 < args.Length)
        {
            // Run an update with no UI against a scratch folder instead
            // of a player's real install.
            Environment.Exit(UpdateTest(Path.GetFullPath(args[testAt + 1])));
            return;
        }
        Application.Run(new LauncherForm());
    }
}
