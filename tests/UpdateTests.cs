/*
 * Tests Updater and Api against a StandInServer that publishes a scratch folder as version 2.0: a
 * text file, a three-byte file in a subfolder and a 10 MiB random file. PublishAsync starts that
 * server and fetches manifest.json with a plain HttpClient. It does not go through
 * Api.ManifestAsync, which refuses the unsigned list, so the update tests can use it. Each test
 * sets Paths.TestGame to its own game folder, and Dispose stops the server and clears it. The
 * tests cover full and chunk-level updates, removal of unlisted files, refused paths and hashes,
 * signatures, file-server fallback, replacing the launcher and starting the game.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

/// <summary>
/// xUnit makes a new instance per test, so every test starts with fresh scratch folders and calls
/// Dispose afterwards.
/// </summary>
public class UpdateTests : IDisposable
{
    readonly string _published = Support.Scratch("published");
    readonly string _game = Path.Combine(Support.Scratch("install"), "game");
    readonly byte[] _big = new byte[10 << 20];
    /// <summary>
    /// Set by PublishAsync; a second call overwrites it, so a test that publishes twice must
    /// dispose the first server itself.
    /// </summary>
    StandInServer? _server;

    public UpdateTests()
    {
        // Seed 7 makes the large file the same on every run.
        new Random(7).NextBytes(_big);
        Directory.CreateDirectory(Path.Combine(_published, "sub"));
        File.WriteAllText(Path.Combine(_published, "readme.txt"), "hello");
        File.WriteAllBytes(Path.Combine(_published, "sub", "data.bin"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(_published, "big.bin"), _big);
        Paths.TestGame = _game;
    }

    public void Dispose()
    {
        _server?.Dispose();
        Paths.TestGame = null;
    }

    async Task<(Api, Manifest)> PublishAsync(string arguments = "", string? key = null)
    {
        _server = new StandInServer($"--game \"{_published}\" --version 2.0 {arguments}", key);
        using var http = new HttpClient();
        var manifest = JsonSerializer.Deserialize<Manifest>(await http.GetByteArrayAsync(_server.Url + "/manifest.json"), Api.Json)!;
        return (new Api(), manifest);
    }

    static string Hash(string path) => Signing.HashOf(File.ReadAllBytes(path));

    [Fact]
    public async Task AnEmptyGameFolderGetsEveryFileWithProgress()
    {
        var (api, manifest) = await PublishAsync();
        // The large file is listed with chunks, so it can be rebuilt chunk by chunk.
        Assert.NotNull(manifest.Game.Single(f => f.Path == "big.bin").Chunks);
        var reports = new List<double>();
        // The lock keeps the list sound if progress is reported from more than one thread.
        await new Updater(api).UpdateGameAsync(manifest, (_, fraction) => { lock (reports) reports.Add(fraction); });
        foreach (var file in manifest.Game)
            Assert.Equal(file.Sha256, Hash(Path.Combine(_game, file.Path)));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_game, "readme.txt")));
        Assert.Contains(1.0, reports);
    }

    [Fact]
    public async Task ALargeFileIsRebuiltFromItsOldCopyAndOnlyTheChangedChunksAreFetched()
    {
        var (api, manifest) = await PublishAsync();
        var old = (byte[])_big.Clone();
        // Flips 1000 bytes from offset 5,000,000, inside the 10,485,760-byte file, so only the
        // chunks covering that range differ.
        for (var i = 0; i < 1000; i++) old[5_000_000 + i] ^= 0xFF;
        Directory.CreateDirectory(_game);
        File.WriteAllBytes(Path.Combine(_game, "big.bin"), old);
        await new Updater(api).UpdateGameAsync(manifest, (_, _) => { });
        var fetched = _server!.Count("GET /files/chunks/");
        // The changed range may sit in one chunk or straddle a cut, hence one or two fetches.
        Assert.InRange(fetched, 1, 2);
        // For example, 2 fetches need at least 5 chunks, so most of the file must have come from
        // the old copy.
        Assert.True(manifest.Game.Single(f => f.Path == "big.bin").Chunks!.Count > fetched + 2);
        Assert.Equal(Signing.HashOf(_big), Hash(Path.Combine(_game, "big.bin")));
    }

    [Fact]
    public async Task FilesNotListedAreRemovedButLogsAreKept()
    {
        var (api, manifest) = await PublishAsync();
        Directory.CreateDirectory(Path.Combine(_game, "old"));
        File.WriteAllText(Path.Combine(_game, "old", "gone.dat"), "x");
        File.WriteAllText(Path.Combine(_game, "player.log"), "kept");
        await new Updater(api).UpdateGameAsync(manifest, (_, _) => { });
        Assert.False(File.Exists(Path.Combine(_game, "old", "gone.dat")));
        Assert.True(File.Exists(Path.Combine(_game, "player.log")));
    }

    [Fact]
    public async Task APathOutOfTheGameFolderAndABadHashAreRefused()
    {
        var (api, manifest) = await PublishAsync();
        // A path climbing out with ".." must be refused with InvalidOperationException.
        var climbing = new Manifest { Version = "2.0", Game = [new ManifestFile { Path = "../escape.txt", Sha256 = manifest.Game[0].Sha256 }] };
        var escape = await Assert.ThrowsAsync<InvalidOperationException>(() => new Updater(api).UpdateGameAsync(climbing, (_, _) => { }));
        Assert.Contains("escapes the game folder", escape.Message);
        // A hash that differs from readme.txt's real one must raise FileMismatchException and
        // leave no file behind.
        var wrong = new Manifest { Version = "2.0", Game = [new ManifestFile { Path = "readme.txt", Sha256 = new string('0', 64), Size = 5 }] };
        await Assert.ThrowsAsync<FileMismatchException>(() => new Updater(api).UpdateGameAsync(wrong, (_, _) => { }));
        Assert.False(File.Exists(Path.Combine(_game, "readme.txt")));
    }

    [Fact]
    public async Task AListWithNoSignatureOrAnotherKeysSignatureIsRefused()
    {
        var (api, _) = await PublishAsync();
        // The server got an empty signing key, so its list carries no signature.
        var unsigned = await Assert.ThrowsAsync<ManifestRefusedException>(api.ManifestAsync);
        Assert.Contains("is not signed, so nothing was downloaded", unsigned.Message);
        // Stops the first server before PublishAsync replaces _server.
        _server!.Dispose();

        var key = Signing.NewKey();
        // The server signs with a new key that is not among the keys Api checks by default.
        var (other, _) = await PublishAsync(key: key.Private);
        var wrongKey = await Assert.ThrowsAsync<ManifestRefusedException>(other.ManifestAsync);
        Assert.Contains("is not signed by", wrongKey.Message);
        // The stand-in's signature, made by .NET's own ECDsa, is sound: it verifies for its own key.
        using var http = new HttpClient();
        var list = await http.GetByteArrayAsync(_server!.Url + "/manifest.json");
        // SigPath gives the signature's path from the list bytes.
        var signature = await http.GetStringAsync(_server.Url + "/" + Signing.SigPath(list));
        Assert.True(Signing.Verify(list, signature, [key.Public]));
    }

    [Fact]
    public async Task AFileServerThatDoesNotAnswerFallsBackToTheMainServer()
    {
        await PublishAsync();
        // The files URL uses a port FreePort has just released, so nothing is expected to answer
        // there.
        Support.UseServer(_server!.Url, "http://127.0.0.1:" + Support.FreePort());
        using var api = new Api();
        await Assert.ThrowsAsync<ManifestRefusedException>(api.ManifestAsync);
        // One manifest request reaching the main server shows the fallback; the list is still
        // refused because it is unsigned.
        Assert.Equal(1, _server.Count("GET /files/manifest.json"));
    }

    [Fact]
    public async Task TheLauncherIsReplacedOnlyWhenItsHashDiffers()
    {
        var self = typeof(Api).Assembly.Location;
        var game = Path.Combine(Support.Repo, "stubs/Game/bin/Debug/net48/SpaceMMO.exe");
        var (api, manifest) = await PublishAsync($"--launcher \"{game}\"");
        var updater = new Updater(api);
        // The launcher hash equals the running assembly's, so UpdateSelfAsync must return false.
        var current = new Manifest { Launcher = new ManifestFile { Path = "launcher/MercysWake.exe", Sha256 = Updater.HashFile(self) } };
        Assert.False(await updater.UpdateSelfAsync(current));
        var original = File.ReadAllBytes(self);
        try
        {
            // The published launcher is another exe, so the hash differs; the running file is
            // replaced and its old bytes kept as .old.
            Assert.True(await updater.UpdateSelfAsync(manifest));
            Assert.Equal(Updater.HashFile(game), Updater.HashFile(self));
            Assert.Equal(original, File.ReadAllBytes(self + ".old"));
        }
        finally
        {
            // Kills any process still running the swapped file, then restores the original so
            // later tests use the real launcher.
            Process.Start("pkill", $"-f \"{self}\"")!.WaitForExit();
            File.Delete(self);
            File.Move(self + ".old", self);
        }
    }

    [Fact]
    public void TheGameGetsTheThreeVariablesAndItsExitCodeBack()
    {
        Directory.CreateDirectory(_game);
        var seen = Path.Combine(_game, "seen.txt");
        // The script records the three variables it got and exits with 10, which must equal
        // Updater.LoggedOutExitCode.
        Support.Script(Paths.GameExe, $"echo \"$SPACEMMO_SERVER $SPACEMMO_TOKEN $SPACEMMO_VERSION\" > \"{seen}\"\nexit 10\n");
        Support.UseServer("http://127.0.0.1:5080");
        using var game = Updater.StartGame("token-1", "2.0")!;
        game.WaitForExit();
        Assert.Equal(Updater.LoggedOutExitCode, game.ExitCode);
        Assert.Equal("ws://127.0.0.1:5080/ws token-1 2.0", File.ReadAllText(seen).Trim());
    }

    [Fact]
    public async Task TheUpdateTestRunRefusesTheStandInsListAndLogsIt()
    {
        await PublishAsync();
        var folder = Support.Scratch("update-test");
        // The update-test run must exit 1 and write its reason to folder + ".log".
        Assert.Equal(1, Support.Run("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "MercysWake.exe")}\" --update-test \"{folder}\""));
        Assert.Contains("is not signed, so nothing was downloaded", File.ReadAllText(folder + ".log"));
    }
}
