using System.Security.Cryptography;
using System.IO.Compression;

namespace SpaceMMO.Launcher;

/// <summary>A piece of a file as a delta names it: where it goes, how long, and its SHA-256.</summary>
public readonly record struct Chunk(long Offset, int Length, string Hash);

/// <summary>Content-defined chunking, so an edit that shifts bytes leaves the chunks around it
/// untouched and only the pieces that changed need sending. Every operation here is integer
/// arithmetic that wraps around at 64 bits.</summary>
public static class Chunking
{
    /// <summary>
    /// Lower bound on a chunk: 256 KiB. Cut never returns a cut below this unless it is the
    /// stream's final piece.
    /// </summary>
    public const int Min = 256 << 10;
    /// <summary>
    /// Upper bound on a chunk, and the size of the one buffer Split reads into: 4 MiB.
    /// </summary>
    public const int Max = 4 << 20;

    /// <summary>Cut where the rolling hash's top 20 bits are all zero, about one position in a
    /// million. Top bits, because each byte's share of the hash climbs one bit per step and falls
    /// off the top after 64, so they depend on the last 64 bytes.</summary>
    private const ulong Mask = ((1UL << 20) - 1) << 44;

    /// <summary>The hash only reaches 64 bytes back, so starting it <c>Window</c> bytes before
    /// <c>Min</c> gives the same hash at every allowed cut as running it from the chunk's start.</summary>
    private const int Window = 64;

    private static readonly ulong[] Gear = MakeGear();

    /// <summary>
    /// Builds a fixed table from a counter and mixing steps, so every run and every machine gets
    /// the same table and therefore the same cut points.
    /// </summary>
    private static ulong[] MakeGear()
    {
        var gear = new ulong[256];
        ulong state = 11400714819323198485UL; // 2^64/phi, any odd constant spreads the bits
        for (int i = 0; i < 256; i++)
        {
            state += 11400714819323198485UL;
            ulong x = state;
            x = (x ^ (x >> 30)) * 13787848793156543929UL;
            x = (x ^ (x >> 27)) * 10723151780598845931UL;
            gear[i] = x ^ (x >> 31);
        }
        return gear;
    }

    /// <summary>How many of the first buffered bytes are a whole chunk. Zero means none yet:
    /// more bytes are needed before a cut can be chosen.</summary>
    private static int Cut(ReadOnlySpan<byte> data, bool last)
    {
        // A buffer no longer than Min has no allowed cut inside it, so it is the final piece or
        // has to wait for more bytes.
        if (data.Length <= Min) return last ? data.Length : 0;
        int decide = Math.Min(data.Length, Max);
        ulong hash = 0;
        // Starting Window bytes before Min means the first cut that is tested, at Min, already has
        // a full 64-byte hash behind it.
        for (int i = Min - Window; i < decide; i++)
        {
            hash = (hash << 1) + Gear[data[i]];
            // i + 1 is a byte count, so a match on the byte at index Min - 1 yields a chunk of
            // exactly Min bytes.
            if (i + 1 >= Min && (hash & Mask) == 0) return i + 1;
        }
        // Reaching Max with no cut point is not a special decision, it is the same rule with
        // the ceiling showing through.
        return decide == Max || last ? decide : 0;
    }

    /// <summary>Feed a stream in chunk by chunk, so memory stays bounded at one buffer of
    /// <c>Max</c> bytes. Returns the whole file's hash, which chunking cannot replace: it decides
    /// where the breaks go, not whether a file is the right one.</summary>
    public static string Split(Stream stream, Action<Chunk, ReadOnlyMemory<byte>> onChunk)
    {
        using var file = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Max];
        int filled = 0;
        long offset = 0;
        bool ended = false;
        // The buffer is filled before the first cut, because Cut returns zero for a short buffer
        // while the stream is still open.
        while (filled < buffer.Length && !ended)
        {
            int read = stream.Read(buffer, filled, buffer.Length - filled);
            if (read == 0) ended = true;
            filled += read;
        }
        // Refill to a full buffer before every cut, so Cut sees Max bytes unless the stream
        // has ended.
        while (!ended || filled > 0)
        {
            // A read that returns bytes goes round again, so Cut only runs on a full buffer or
            // once the stream has ended.
            if (!ended && filled < buffer.Length)
            {
                int read = stream.Read(buffer, filled, buffer.Length - filled);
                if (read == 0) ended = true;
                else { filled += read; continue; }
            }
            // Once the stream has ended this is never zero while bytes remain, so the loop always
            // reaches filled == 0.
            int end = Cut(buffer.AsSpan(0, filled), ended);
            var piece = buffer.AsMemory(0, end);
            file.AppendData(piece.Span);
            // piece points into the shared buffer, which the next shift overwrites, so onChunk has
            // to copy anything it keeps.
            onChunk(new Chunk(offset, end, Hex(SHA256.HashData(piece.Span))), piece);
            offset += end;
            // The unused tail moves to the front so the next refill appends after it.
            Buffer.BlockCopy(buffer, end, buffer, 0, filled - end);
            filled -= end;
        }
        return Hex(file.GetHashAndReset());
    }

    public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

    /// <summary>
    /// Two-character prefix folders split the store into up to 256 directories, e.g. hash "ab12..."
    /// goes under chunks/ab/.
    /// </summary>
    public static string StorePath(string hash) => $"chunks/{hash[..2]}/{hash}.bin";

    /// <summary>A byte saying how a chunk is stored, 1 for Brotli and 0 for raw, then the bytes.
    /// What Brotli could not shrink is stored as it is rather than left in a larger form.</summary>
    public static byte[] Pack(ReadOnlySpan<byte> data)
    {
        var packed = new byte[1 + BrotliEncoder.GetMaxCompressedLength(data.Length)];
        // Quality 6 with a 22-bit window. Output is only kept if it is strictly smaller than the
        // input; otherwise the raw form is used.
        if (BrotliEncoder.TryCompress(data, packed.AsSpan(1), out int written, 6, 22) && written < data.Length)
        {
            packed[0] = 1;
            // Trims the worst-case allocation down to the marker byte plus the bytes actually
            // written.
            return packed.AsSpan(0, 1 + written).ToArray();
        }
        var raw = new byte[1 + data.Length];
        data.CopyTo(raw.AsSpan(1));
        return raw;
    }

    /// <summary>The reading side of <see cref="Pack"/>.</summary>
    /// <exception cref="InvalidDataException">a chunk that isn't what its name says it should be</exception>
    public static byte[] Unpack(ReadOnlySpan<byte> stored, int length, string hash)
    {
        if (stored.Length == 0) throw new InvalidDataException("An empty piece");
        var data = new byte[length];
        // Any marker other than 0 is treated as Brotli.
        if (stored[0] == 0)
        {
            if (stored.Length - 1 != length) throw new InvalidDataException("A piece of the wrong length");
            stored[1..].CopyTo(data);
        }
        else if (!BrotliDecoder.TryDecompress(stored[1..], data, out int written) || written != length)
            throw new InvalidDataException("A piece that would not unpack");
        // The hash is checked on both paths, so a raw piece of the right length but with wrong
        // bytes is still rejected.
        if (Hex(SHA256.HashData(data)) != hash) throw new InvalidDataException("A piece that does not match its name");
        return data;
    }
}
