using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SpaceMMO.Launcher;

/// <summary>
/// Applying the manifest. Only what the manifest names is touched, no file
/// is ever run until it is hashed against that manifest, and the rest of
/// the tree is a cache.
/// </summary>
public sealed class Updater(Api api)
{
    public const int LoggedOutExitCode = 10;

    /// <summary>Bound of concurrent downloads. Enough to hide the
    /// turnarounds without queueing a thousand open requests.</summary>
    private const int Downloads = 6;

    /// <summary>This launcher's own version.</summary>
    public static string LauncherVersion =>
        typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// True when a newer launcher has been downloaded and started in its
    /// place, in which case this one should not go on to open the window.
    /// </summary>
    public async Task<bool> UpdateSelfAsync(Manifest manifest)
    {
        // The running executable's own path; the self-update only has meaning when it is known.
        var self = Environment.ProcessPath!;
        // Removed before the hash check, so a leftover from the last self-update goes even when no
        // new launcher is offered.
        CleanUpOldLauncher(self);

        // No launcher entry in the manifest means nothing to update; an equal hash, compared
        // without regard to case, means this copy is already current.
        if (manifest.Launcher is null ||
            string.Equals(HashFile(self), manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;

        var fresh = self + ".new";
        await api.DownloadAsync(manifest.Launcher.Path, fresh, _ => { }, manifest.Launcher.Sha256);

        // Hashed again here rather than trusting the download call, because this file is about to
        // be run.
        if (!string.Equals(HashFile(fresh), manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(fresh);
            throw new InvalidOperationException(
                "The launcher update was corrupted in transit. Try again.");
        }

        // A running .exe cannot be replaced, but it can be moved aside while
        // it runs, which is what is done here.
        File.Move(self, self + ".old", overwrite: true);
        // Only after the old copy has moved aside is its name free for the new one.
        File.Move(fresh, self);
        // The caller is told true so this instance ends and the new one opens the window instead.
        Process.Start(new ProcessStartInfo(self) { UseShellExecute = false });
        return true;
    }

    private static void CleanUpOldLauncher(string self)
    {
        // Deleting the moved-aside copy fails while that older process still runs; the failure is
        // swallowed so startup carries on.
        try { File.Delete(self + ".old"); }
        catch { /* still running from last time, it will go the time after */ }
    }

    /// <summary>
    /// Makes the game folder match the manifest.
    ///
    /// Every recorded file is hashed locally first, and only the ones that
    /// genuinely differ are fetched. Then anything that is there and is not
    /// in the manifest is removed, except logs.
    /// </summary>
    public async Task UpdateGameAsync(Manifest manifest, Action<string, double> report)
    {
        Directory.CreateDirectory(Paths.Game);
        var cache = LoadCache();

        report("Checking game files...", 0);

        var needed = await Task.Run(() =>
        {
            var result = new List<ManifestFile>();
            var done = 0;
            foreach (var file in manifest.Game)
            {
                var local = LocalPath(file.Path);
                // Manifest hashes are compared in lower case, which is how HashFile writes them,
                // so upper-case hex in the manifest still matches.
                if (!File.Exists(local) || LocalHash(local, cache) != file.Sha256.ToLowerInvariant())
                    result.Add(file);
                // Math.Max keeps an empty manifest from dividing by zero.
                report("Checking game files...", ++done / (double)Math.Max(1, manifest.Game.Count));
            }
            return result;
        });

        // The large ones are rebuilt from the chunks each has named, and most
        // of each build comes from a local file that was already there. Done
        // first, because those local bytes cost nothing and need no store.
        var inPieces = needed.Where(f => f.Chunks is { Count: > 0 }).ToList();
        if (inPieces.Count > 0)
        {
            await UpdateInPiecesAsync(inPieces, cache, report);
            // What remains is fetched whole; chunked files must not be downloaded a second time.
            needed = needed.Except(inPieces).ToList();
        }

        // At least 1 so an empty list reports 0 rather than NaN.
        var total = Math.Max(1, needed.Sum(f => f.Size));
        long downloaded = 0;
        foreach (var file in needed)
        {
            var local = LocalPath(file.Path);
            var partial = local + ".download";
            report($"Downloading {file.Path}", downloaded / (double)total);

            await api.DownloadAsync($"game/{file.Path}", partial, bytes =>
            {
                downloaded += bytes;
                report($"Downloading {file.Path}", downloaded / (double)total);
            }, file.Sha256);

            // A file is only moved to its real name once its bytes hash to the manifest's value,
            // so a name on disk never holds unchecked content.
            var got = HashFile(partial);
            if (got != file.Sha256.ToLowerInvariant())
            {
                File.Delete(partial);
                throw new FileMismatchException(
                    $"{file.Path} was corrupted in transit. Try again.");
            }
            File.Move(partial, local, overwrite: true);

            var info = new FileInfo(local);
            // The cache entry is keyed by the manifest path and records length and write time
            // after the move, so the next check can skip rehashing.
            cache[file.Path] = new CachedHash(info.Length, info.LastWriteTimeUtc.Ticks, got);
        }

        // Whatever is no longer in the manifest is no longer offered. This
        // is what makes the game folder a true mirror of the manifest
        // rather than a pile that only ever grows.
        var wanted = new HashSet<string>(
            manifest.Game.Select(f => Normalise(LocalPath(f.Path))),
            StringComparer.OrdinalIgnoreCase);
        // Every file under the game folder, at any depth, is compared with the manifest's set of
        // full paths, without regard to case as on Windows.
        foreach (var file in Directory.EnumerateFiles(Paths.Game, "*", SearchOption.AllDirectories))
        {
            if (wanted.Contains(Normalise(file))) continue;
            // Logs are kept even though no manifest names them.
            if (file.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
            // A file that cannot be deleted now is left for the next run rather than failing the
            // update.
            try { File.Delete(file); } catch { /* read-only or in use; next launch */ }
        }

        // Saved only after all downloads and removals succeeded; an exception above leaves the
        // earlier cache on disk.
        SaveCache(cache);
    }

    /// <summary>
    /// A large file's bytes that are already on disk, in the old copy or in
    /// a build that was interrupted last time, are written straight into a
    /// file the new content is being built in. Only what is genuinely new is
    /// asked for, by its own name.
    ///
    /// The new build is kept beside the old copy until the build is whole
    /// and checked, and only then put in its place.
    /// </summary>
    private async Task UpdateInPiecesAsync(
        List<ManifestFile> files, Dictionary<string, CachedHash> cache, Action<string, double> report)
    {
        report("Working out what changed...", 0);

        // The files are rebuilt one at a time, because most of each build is
        // that same file's own bytes read back from disk.
        var rebuilds = new List<Rebuild>();
        var fetch = new List<(Rebuild Build, ManifestChunk Chunk, List<long> Places)>();
        try
        {
            await Task.Run(() =>
            {
            var done = 0;
            foreach (var file in files)
            {
                var local = LocalPath(file.Path);
                var partial = local + ".download";
                var earlier = local + ".earlier";
                Directory.CreateDirectory(Path.GetDirectoryName(local)!);

                // A build that was interrupted part way is still there next
                // time, and is the best start there can be, because what the
                // loop below writes is only what it still does not have.
                if (File.Exists(partial)) File.Move(partial, earlier, overwrite: true);

                // What is missing, and every place each of it has to go.
                // Compared by name, which is what equal content is.
                var places = new Dictionary<string, (ManifestChunk, List<long>)>();
                // Running offset into the new file; each chunk's places are where the chunks
                // before it end.
                long at = 0;
                foreach (var c in file.Chunks!)
                {
                    // A chunk that repeats within the file is listed once, with every offset it
                    // must be written at.
                    if (!places.TryGetValue(c.H, out var p)) places[c.H] = p = (c, []);
                    p.Item2.Add(at);
                    at += c.N;
                }
                // The chunk lengths must add up exactly to the declared size, or the layout cannot
                // be trusted.
                if (at != file.Size)
                    throw new FileMismatchException(
                        $"{file.Path} is listed wrongly. Try again.");

                // FileMode.Create truncates, which is why an interrupted build was moved aside to
                // .earlier first.
                var stream = File.OpenHandle(
                    partial, FileMode.Create, FileAccess.Write, FileShare.None,
                    FileOptions.None, file.Size);
                var rebuild = new Rebuild(file, local, partial, stream);
                rebuilds.Add(rebuild);
                // The whole length in advance, so the file receives each
                // write where it belongs and nothing else.
                RandomAccess.SetLength(stream, file.Size);

                // Both the old copy and the last build of this one, because a
                // chunk already paid for is found again rather than fetched
                // again.
                foreach (var source in new[] { local, earlier })
                {
                    // Once every chunk is found there is nothing left to look for, so further
                    // sources are not read.
                    if (!File.Exists(source) || places.Count == 0) continue;
                    using var fs = new FileStream(
                        source, FileMode.Open, FileAccess.Read, FileShare.Read,
                        bufferSize: 1 << 20, FileOptions.SequentialScan);
                    Chunking.Split(fs, (chunk, data) =>
                    {
                        // A same-named chunk of another length is not taken as a match.
                        if (!places.TryGetValue(chunk.Hash, out var p) ||
                            p.Item1.N != chunk.Length) return;
                        // Once only: every place it goes is written now.
                        places.Remove(chunk.Hash);
                        foreach (var at in p.Item2)
                            RandomAccess.Write(stream, data.Span, at);
                    });
                }

                // What was worth keeping of it is in the new build now.
                try { File.Delete(earlier); } catch { }

                // Whatever no local source supplied is queued for download, with all its offsets.
                foreach (var (chunk, offsets) in places.Values)
                    fetch.Add((rebuild, chunk, offsets));
                report("Working out what changed...", ++done / (double)files.Count);
            }
            });

            // The missing chunks, fetched in parallel.
            var total = Math.Max(1L, fetch.Sum(f => (long)f.Chunk.N));
            long done = 0;
            // Interlocked because the callbacks below update done from several tasks at once.
            report($"Downloading update ({100 * Interlocked.Read(ref done) / total}%)", 0);
            await Parallel.ForEachAsync(fetch,
                new ParallelOptions { MaxDegreeOfParallelism = Downloads },
                async (item, _) =>
                {
                    byte[]? data = null;
                    var attempt = 0;
                    while (data is null)
                    {
                        // Chunks are fetched from the store by their hash name, not by the file
                        // they belong to.
                        var packed = await api.DownloadBytesAsync(Chunking.StorePath(item.Chunk.H));
                        try
                        {
                            // Unpack is given the expected length and hash and is relied on to
                            // reject a mismatch with InvalidDataException.
                            data = Chunking.Unpack(packed, item.Chunk.N, item.Chunk.H);
                        }
                        catch (InvalidDataException) when (attempt == 0)
                        {
                            // A download the link garbled rather than anything
                            // wrong with the store; asked again once.
                        }
                        catch (InvalidDataException)
                        {
                            // A second failure is taken as real and ends the whole update.
                            throw new FileMismatchException(
                                $"{item.Build.File.Path} was corrupted in transit. Try again.");
                        }
                        // Counted after the first failed unpack, so the first catch filter no
                        // longer matches next time.
                        attempt++;
                    }
                    // Writes by offset are independent, so parallel chunks of one file do not need
                    // a lock.
                    foreach (var at in item.Places)
                        RandomAccess.Write(item.Build.Handle, data, at);
                    Interlocked.Add(ref done, item.Chunk.N);
                    report($"Downloading update ({100 * Interlocked.Read(ref done) / total}%)",
                        Interlocked.Read(ref done) / (double)total);
                });
        }
        finally
        {
            // Handles are closed even on failure, so the partial files can be reopened, hashed or
            // moved.
            foreach (var r in rebuilds) r.Handle.Dispose();
        }

        // Closed, checked, and only then put in place, so a file that is on
        // disk under its own name always has its own name's bytes.
        report("Checking the update...", 1);
        await Task.Run(() =>
        {
            foreach (var r in rebuilds)
            {
                var got = HashFile(r.Partial);
                // The assembled file as a whole must still match the manifest; chunk checks alone
                // are not taken as enough.
                if (got != r.File.Sha256.ToLowerInvariant())
                {
                    File.Delete(r.Partial);
                    throw new FileMismatchException(
                        $"{r.File.Path} was corrupted in transit. Try again.");
                }
                // A file only takes its real name after passing the hash, replacing the old copy
                // in one move.
                File.Move(r.Partial, r.Local, overwrite: true);
                var info = new FileInfo(r.Local);
                cache[r.File.Path] = new CachedHash(info.Length, info.LastWriteTimeUtc.Ticks, got);
            }
        });

        SaveCache(cache);
    }

    /// <summary>
    /// Where a manifest path lives on disk, which is the same path under the
    /// game folder. Checked because the manifest is fetched from a server
    /// rather than shipped with the launcher, and the name must not be able
    /// to step out of that folder.
    /// </summary>
    private static string LocalPath(string manifestPath)
    {
        // Manifest paths use forward slashes; GetFullPath collapses any ".." before the
        // containment check.
        var joined = Path.GetFullPath(Path.Combine(Paths.Game,
            manifestPath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder whose name merely begins with the game
        // folder's name from passing.
        if (!joined.StartsWith(Path.GetFullPath(Paths.Game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Manifest path escapes the game folder: {manifestPath}");
        return joined;
    }

    private static string Normalise(string path) => Path.GetFullPath(path);

    /// <summary>
    /// The hash of a file already on disk, from the cache when the file is
    /// the one the cache saw being written, and re-read otherwise.
    /// </summary>
    private static string LocalHash(string path, Dictionary<string, CachedHash> cache)
    {
        var info = new FileInfo(path);
        // The cache key is the manifest-style relative path with forward slashes, matching the
        // keys written after downloads.
        var key = Path.GetRelativePath(Paths.Game, path).Replace('\\', '/');
        // A hit needs both size and last-write time to agree; a change to either forces a rehash.
        if (cache.TryGetValue(key, out var hit) && hit.Size == info.Length && hit.Ticks == info.LastWriteTimeUtc.Ticks)
            return hit.Sha256;
        var hash = HashFile(path);
        cache[key] = new CachedHash(info.Length, info.LastWriteTimeUtc.Ticks, hash);
        return hash;
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower-case hex, the form every comparison in this class expects.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// One entry of the file cache: size, last-write ticks (UTC) and the
    /// file's SHA-256.
    /// </summary>
    private sealed record CachedHash(long Size, long Ticks, string Sha256);

    /// <summary>
    /// A large file's new build, being filled a chunk at a time. Each
    /// chunk is one write into the right place, so no file has to be held
    /// whole.
    /// </summary>
    private sealed class Rebuild(
        ManifestFile file, string local, string partial, SafeFileHandle handle)
    {
        public ManifestFile File => file;
        public string Local => local;
        public string Partial => partial;
        public SafeFileHandle Handle => handle;
    }

    private static Dictionary<string, CachedHash> LoadCache()
    {
        try
        {
            // A missing, empty or unreadable cache yields an empty one, so every file is simply
            // hashed again.
            return !File.Exists(Paths.FileCache)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, CachedHash>>(File.ReadAllText(Paths.FileCache)) ?? [];
        }
        catch { return []; } // a bad cache only costs a hash per file
    }

    private static void SaveCache(Dictionary<string, CachedHash> cache) =>
        File.WriteAllText(Paths.FileCache, JsonSerializer.Serialize(cache));

    /// <summary>
    /// Starts the game with the freshly verified token in its environment.
    /// </summary>
    public static Process? StartGame(string token, string version = "")
    {
        // UseShellExecute off is required for the Environment entries below to reach the game.
        var psi = new ProcessStartInfo(Paths.GameExe)
        {
            UseShellExecute = false,
            WorkingDirectory = Paths.Game,
        };
        psi.Environment["SPACEMMO_SERVER"] = Paths.WebSocket;
        psi.Environment["SPACEMMO_TOKEN"] = token;
        // An empty string is passed when no version is given, never an unset variable.
        psi.Environment["SPACEMMO_VERSION"] = version;
        return Process.Start(psi);
    }
}
