/// <summary>
/// Tests Chunking's pack, unpack and split. Pack marks its output with a leading byte: 1 for the
/// compressed form, 0 for raw bytes. Unpack takes the expected length and Signing.HashOf hash and
/// throws InvalidDataException if either does not match. Split runs over 12 MiB of seeded random
/// data and is checked for chunk bounds, total length, the whole-stream hash it returns and the
/// same cuts on a repeat.
/// </summary>
public class ChunkingTests
{
    static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public void PackAndUnpackRoundTripInBothStoredForms()
    {
        var plain = new byte[100_000];
        // A repeating 0..6 pattern compresses well, so Pack should pick the compressed form and
        // come out shorter.
        for (var i = 0; i < plain.Length; i++) plain[i] = (byte)(i % 7);
        // Seeded random bytes do not compress, so Pack is expected to store them raw.
        var noise = Random(50_000, 1);
        var packed = Chunking.Pack(plain);
        var raw = Chunking.Pack(noise);
        Assert.Equal(1, packed[0]);
        Assert.True(packed.Length < plain.Length);
        Assert.Equal(0, raw[0]);
        Assert.Equal(plain, Chunking.Unpack(packed, plain.Length, Signing.HashOf(plain)));
        Assert.Equal(noise, Chunking.Unpack(raw, noise.Length, Signing.HashOf(noise)));
    }

    [Fact]
    public void UnpackRefusesAWrongLengthAndAWrongHash()
    {
        var data = Random(1000, 2);
        var raw = Chunking.Pack(data);
        Assert.Throws<InvalidDataException>(() => Chunking.Unpack(raw, 999, Signing.HashOf(data)));
        Assert.Throws<InvalidDataException>(() => Chunking.Unpack(raw, 1000, Signing.HashOf(Random(1000, 3))));
        Assert.Throws<InvalidDataException>(() => Chunking.Unpack(Chunking.Pack(new byte[5000]), 5000, Signing.HashOf(data)));
    }

    [Fact]
    public void SplitCutsBetweenMinAndMaxAndTheSameWayEachTime()
    {
        var data = Random(12 << 20, 4);
        List<Chunk> Cuts()
        {
            var cuts = new List<Chunk>();
            var whole = Chunking.Split(new MemoryStream(data), (chunk, _) => cuts.Add(chunk));
            Assert.Equal(Signing.HashOf(data), whole);
            return cuts;
        }
        var first = Cuts();
        Assert.True(first.Count > 2);
        Assert.All(first.Take(first.Count - 1), c => Assert.InRange(c.Length, Chunking.Min, Chunking.Max));
        Assert.InRange(first[^1].Length, 1, Chunking.Max);
        Assert.Equal(data.Length, first.Sum(c => (long)c.Length));
        // A second split of the same bytes must give an equal list of chunks.
        Assert.Equal(first, Cuts());
    }
}
