// Stand-in for .NET's BrotliEncoder and BrotliDecoder, which net48 lacks: the one-shot calls that
// Chunking makes, handing on to BrotliSharpLib.
namespace SpaceMMO.Launcher;

static class BrotliEncoder
{
    /// <summary>The most a compressed stream can take: the input, plus a few bytes of header for
    /// each 16 MiB block it is stored in.</summary>
    public static int GetMaxCompressedLength(int inputSize) =>
        inputSize == 0 ? 1 : inputSize + 2 + 4 * (inputSize >> 24) + ((inputSize & 0xFFFFFF) > 1 << 20 ? 4 : 3) + 1;

    public static bool TryCompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten, int quality, int window)
    {
        var packed = BrotliSharpLib.Brotli.CompressBuffer(source.ToArray(), 0, source.Length, quality, window);
        bytesWritten = packed.Length <= destination.Length ? packed.Length : 0;
        if (bytesWritten == 0) return false;
        packed.CopyTo(destination);
        return true;
    }
}

static class BrotliDecoder
{
    public static bool TryDecompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten)
    {
        bytesWritten = 0;
        byte[] data;
        try { data = BrotliSharpLib.Brotli.DecompressBuffer(source.ToArray(), 0, source.Length); }
        catch (Exception) { return false; }
        if (data.Length > destination.Length) return false;
        data.CopyTo(destination);
        bytesWritten = data.Length;
        return true;
    }
}
