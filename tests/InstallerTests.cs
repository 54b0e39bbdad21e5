/// <summary>
/// Tests Installer against a scratch home: path normalisation, the choice between the current and
/// older exe name, install, uninstall, and a copy run from outside the install handing over to the
/// installed exe. Install returns the installed exe path. From it the tests check the copied bytes,
/// the marker file, the saved settings and the desktop and Start-menu .lnk files, whose text holds
/// Target= and WorkingDirectory= lines.
/// </summary>
public class InstallerTests
{
    static string Desktop => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mercy's Wake.lnk");
    static string StartMenu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mercy's Wake.lnk");

    [Fact]
    public void NormaliseAddsTheFolderToAParentOnly()
    {
        var root = Support.Scratch("choose");
        var wanted = Path.Combine(root, Installer.FolderName);
        // A parent folder gets FolderName appended, with or without a trailing slash or
        // surrounding spaces.
        Assert.Equal(wanted, Installer.Normalise(root));
        Assert.Equal(wanted, Installer.Normalise(root + "/"));
        Assert.Equal(wanted, Installer.Normalise(" " + wanted + " "));
        // A path already ending in FolderName does not get it twice; TrimEnd drops any trailing
        // slash Normalise keeps.
        Assert.Equal(wanted, Installer.Normalise(wanted + "/").TrimEnd('/'));
        // A path ending in this other folder name is returned as it is, without FolderName added.
        Assert.Equal(Path.Combine(root, "SpaceMMO"), Installer.Normalise(Path.Combine(root, "SpaceMMO")));
    }

    [Fact]
    public void TheOldExeNameIsKeptOnlyWhenTheNewOneIsAbsent()
    {
        var dir = Support.Scratch("old-install");
        // With neither exe present, the current name is the answer; the old name wins only while
        // it alone exists.
        Assert.Equal(Path.Combine(dir, Installer.ExeName), Installer.InstalledExe(dir));
        File.WriteAllText(Path.Combine(dir, Installer.OldExeName), "");
        Assert.Equal(Path.Combine(dir, Installer.OldExeName), Installer.InstalledExe(dir));
        File.WriteAllText(Path.Combine(dir, Installer.ExeName), "");
        Assert.Equal(Path.Combine(dir, Installer.ExeName), Installer.InstalledExe(dir));
    }

    [Fact]
    public void InstallCopiesTheExeWritesTheMarkerAndSettingsAndMakesShortcuts()
    {
        var exe = Installer.Install(Support.Scratch("programs"), desktop: true, startMenu: true);
        var dir = Path.GetDirectoryName(exe)!;
        Assert.Equal(Installer.FolderName, Path.GetFileName(dir));
        // The installed exe must be a byte-for-byte copy of the running launcher assembly.
        Assert.Equal(File.ReadAllBytes(typeof(Api).Assembly.Location), File.ReadAllBytes(exe));
        Assert.True(File.Exists(Path.Combine(dir, Installer.MarkerName)));
        Assert.Equal(dir, Settings.Load().InstallDir);
        Assert.Contains("Target=" + exe, File.ReadAllText(Desktop));
        Assert.Contains("WorkingDirectory=" + dir, File.ReadAllText(StartMenu));
    }

    [Fact]
    public void UninstallRemovesTheGameShortcutsLauncherFilesAndSavedData()
    {
        var exe = Installer.Install(Support.Scratch("programs"), desktop: true, startMenu: true);
        var dir = Path.GetDirectoryName(exe)!;
        Directory.CreateDirectory(Path.Combine(dir, "game", "data"));
        File.WriteAllText(Path.Combine(dir, "game", "data", "level.bin"), "x");
        // Saving a session puts data under Paths.Data, so the test can see Uninstall remove it.
        SessionStore.Save("rowan", "token-1");
        Installer.Uninstall();
        Assert.False(Directory.Exists(Path.Combine(dir, "game")));
        Assert.False(File.Exists(Desktop) || File.Exists(StartMenu));
        Assert.False(Directory.Exists(Paths.Data));
        // The launcher's own files go once the clean-up has waited for it to exit.
        for (var i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void ACopyOutsideTheInstallStartsTheInstalledOneAndCloses()
    {
        var dir = Support.Scratch("installed");
        var started = Path.Combine(dir, "started.txt");
        // A shell script under the exe name records that it ran, so the test can see the
        // hand-over.
        Support.Script(Path.Combine(dir, Installer.ExeName), $"echo started > \"{started}\"\n");
        new Settings { InstallDir = dir }.Save();
        // The built exe in the test output folder lies outside dir; exit code 0 means it closed
        // after starting the installed one.
        Assert.Equal(0, Support.Run("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "MercysWake.exe")}\""));
        // Polls for up to about 5 seconds (50 × 100 ms) for the script to write its file.
        for (var i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal("started", File.ReadAllText(started).Trim());
    }
}
