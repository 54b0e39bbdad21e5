// Stand-in for .NET 8 members that net48 and Mono lack and Meziantou.Polyfill does not generate:
// Environment.ProcessPath, HttpStatusCode.TooManyRequests, nint.Zero, File.OpenHandle with
// RandomAccess.SetLength/Write, and Parallel.ForEachAsync. Only the members the launcher calls.
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace SpaceMMO.Launcher;

static class RuntimeStandIns
{
    // The stream behind each handle that File.OpenHandle gave out, so RandomAccess can write to it.
    internal static readonly ConditionalWeakTable<SafeFileHandle, FileStream> Streams = new();

    extension(Environment)
    {
        /// <summary>The running exe; under Mono the entry assembly, not the mono binary, and the
        /// launcher's own assembly where there is no entry assembly (a test's AppDomain).</summary>
        public static string? ProcessPath =>
            (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(RuntimeStandIns).Assembly).Location;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(File)
    {
        public static SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share,
            FileOptions options, long preallocationSize)
        {
            var stream = new FileStream(path, mode, access, share, 1, options);
            // Mono's stream hands out a handle that does not own the file; this one does, so its
            // owner closes the file, and the stream must not close it a second time when collected.
            GC.SuppressFinalize(stream);
            var handle = new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), ownsHandle: true);
            Streams.Add(handle, stream);
            return handle;
        }
    }

    extension(Parallel)
    {
        /// <summary>Runs body for every item, at most MaxDegreeOfParallelism at once; the first failure
        /// stops the rest from starting and is thrown.</summary>
        public static async Task ForEachAsync<T>(IEnumerable<T> source, ParallelOptions options,
            Func<T, CancellationToken, ValueTask> body)
        {
            using var stop = new CancellationTokenSource();
            using var items = source.GetEnumerator();
            async Task Worker()
            {
                while (true)
                {
                    T item;
                    lock (items)
                    {
                        if (stop.IsCancellationRequested || !items.MoveNext()) return;
                        item = items.Current;
                    }
                    try { await body(item, stop.Token); }
                    catch { stop.Cancel(); throw; }
                }
            }
            var workers = Enumerable.Range(0, Math.Max(1, options.MaxDegreeOfParallelism)).Select(_ => Task.Run(Worker)).ToArray();
            await Task.WhenAll(workers);
        }
    }
}

/// <summary>Writes at an offset through the handle File.OpenHandle gave out; each write holds the
/// stream alone, so parallel writes to one file do not mix their positions.</summary>
static class RandomAccess
{
    static FileStream StreamOf(SafeFileHandle handle) =>
        RuntimeStandIns.Streams.GetValue(handle, _ => throw new ArgumentException("Not an open handle"));

    public static void SetLength(SafeFileHandle handle, long length)
    {
        var stream = StreamOf(handle);
        lock (stream) stream.SetLength(length);
    }

    public static void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long fileOffset)
    {
        var stream = StreamOf(handle);
        var bytes = buffer.ToArray();
        lock (stream)
        {
            stream.Position = fileOffset;
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
