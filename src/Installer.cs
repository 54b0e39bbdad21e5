using System.Diagnostics;
using System.Text.Json;

namespace SpaceMMO.Launcher;

/// <summary>Installs and uninstalls the launcher.</summary>
public static class Installer
{
    /// <summary>The install folder, and the launcher's new name.</summary>
    public const string FolderName = "MercysWake";
    public const string ExeName = "MercysWake.exe";
    public const string OldExeName = "SpaceMMO.Launcher.exe";

    /// <summary>Written next to an installed launcher. It is how the exe
    /// knows that it is installed.</summary>
    public const string MarkerName = "install.json";

    /// <summary>The folder of the install this copy of the exe belongs to,
    /// or null when it is the build folder.</summary>
    public static string? RunningInstallDir()
    {
        // The exe's own folder counts as an install only when the marker file sits beside it; any
        // other folder, such as the build output, yields null.
        string dir = Path.GetDirectoryName(Path.GetFullPath(Environment.ProcessPath!))!;
        return File.Exists(Path.Combine(dir, MarkerName)) ? dir : null;
    }

    public static void WriteMarker(string dir)
    {
        File.WriteAllText(
            Path.Combine(dir, MarkerName),
            JsonSerializer.Serialize(new { installed = DateTime.UtcNow }));
    }

    /// <summary>The suggested install folder, in the user's own programs
    /// folder.</summary>
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", FolderName);

    /// <summary>The folder that gets installed into. The suggested path
    /// already ends in the folder name; if someone picks a bare parent
    /// such as C:\ or their Downloads, the folder is added rather than
    /// dumping loose files somewhere unexpected.</summary>
    public static string Normalise(string chosen)
    {
        // A relative choice is resolved against the current directory. Trimming the trailing
        // separator lets "D:\Games\MercysWake\" match the name check as well.
        string dir = Path.GetFullPath(chosen.Trim());
        string last = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
        // A folder already named MercysWake or SpaceMMO is used as is, so picking an existing
        // install reinstalls in place. Anything else gets the folder added: "D:\Games" becomes
        // "D:\Games\MercysWake".
        return string.Equals(last, FolderName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(last, "SpaceMMO", StringComparison.OrdinalIgnoreCase)
            ? dir
            : Path.Combine(dir, FolderName);
    }

    /// <summary>The launcher's file name inside an install: the old name
    /// when only that one is there.</summary>
    public static string InstalledExe(string dir)
    {
        string old = Path.Combine(dir, OldExeName);
        string exe = Path.Combine(dir, ExeName);
        // The old name is kept only when the new one is absent, so an older install is updated in
        // place rather than gaining a second exe beside it.
        return File.Exists(old) && !File.Exists(exe) ? old : exe;
    }

    static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mercy's Wake.lnk");
    static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mercy's Wake.lnk");

    /// <summary>Copies the launcher into the install folder wanted by the
    /// player and, if asked, adds shortcuts. Returns the installed path.</summary>
    public static string Install(string chosen, bool desktop, bool startMenu)
    {
        string dir = Normalise(chosen);
        try
        {
            Directory.CreateDirectory(dir);
            // Fail here with a clear message, not with "could not copy the
            // launcher" halfway through.
            string probe = Path.Combine(dir, ".write-test");
            // The probe file is empty and is removed at once, so a passing check leaves nothing
            // behind.
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only access and IO failures are turned into this message; any other exception passes
            // through unchanged.
            throw new InvalidOperationException(
                $"Cannot write to {dir}. Pick a folder you own, such as one in your user folder or on a games drive.");
        }
        string exe = InstalledExe(dir);
        // Running the installed copy itself would mean copying a file onto itself, so the copy is
        // skipped when both paths match, ignoring case as Windows paths do.
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(exe),
                StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, exe, overwrite: true);
        if (desktop) CreateShortcut(DesktopShortcut, exe);
        if (startMenu) CreateShortcut(StartMenuShortcut, exe);
        // The marker is written only after the copy and the shortcuts succeed, so a failed install
        // is not later taken for an installed one.
        WriteMarker(dir);
        var settings = Settings.Load();
        // Uninstall reads this folder back, so it must be the normalised path and not the raw
        // choice.
        settings.InstallDir = dir;
        settings.Save();
        return exe;
    }

    /// <summary>Removes the shortcuts, the game and the launcher's data.
    /// The exe cannot delete its own folder while it is running, so that is
    /// left to the process we start: it waits a couple of seconds, then
    /// deletes the launcher files and the folder.</summary>
    public static void Uninstall()
    {
        var settings = Settings.Load();
        // Shortcuts are part of the install but live outside its folder, so
        // removing the folder alone would leave dead ones on the desktop.
        // The old names are swept too, for installs that predate the rename.
        string[] shortcuts =
        {
            DesktopShortcut, StartMenuShortcut,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SpaceMMO.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SpaceMMO.lnk"),
        };
        foreach (string shortcut in shortcuts)
        {
            // Each delete is tried on its own, so one missing or locked shortcut does not keep the
            // others from being removed.
            try { File.Delete(shortcut); } catch { /* already gone */ }
        }
        if (settings.InstallDir is { } dir)
        {
            string game = Path.Combine(dir, "game");
            // Only the game folder is deleted here; the running exe is locked, so it and the
            // marker are left to the cmd process below.
            if (Directory.Exists(game)) Directory.Delete(game, recursive: true);
            string exe = Path.Combine(dir, ExeName);
            string oldExe = Path.Combine(dir, OldExeName);
            // cmd would expand or break on these inside the command line.
            if (dir.IndexOfAny(new[] { '"', '%' }) < 0)
            {
                // The two second wait gives this process time to exit and release the exe before
                // del runs. The ".old" copies are deleted too, and rmdir has no /s, so the folder
                // is removed only if nothing else is left in it.
                var cleanup = new ProcessStartInfo("cmd.exe",
                    $"/c timeout /t 2 /nobreak >nul & del /f /q \"{exe}\" \"{exe}.old\" \"{oldExe}\" \"{oldExe}.old\" \"{Path.Combine(dir, MarkerName)}\" & rmdir \"{dir}\"")
                { CreateNoWindow = true, UseShellExecute = false };
                Process.Start(cleanup);
            }
        }
        // The launcher's own data goes too.
        try { Directory.Delete(Paths.Data, recursive: true); } catch { }
    }

    /// <summary>Writes a .lnk pointing at <paramref name="target"/> using the
    /// WScript.Shell COM object, which is available on every Windows install.</summary>
    static void CreateShortcut(string path, string target)
    {
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell")
            ?? throw new InvalidOperationException("Cannot create shortcuts");
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.Description = "Mercy's Wake launcher";
        link.Save();
    }
}
