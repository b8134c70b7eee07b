/*
 * Turns a write callback into a byte array, and reads a value back from bytes with a reader
 * callback.
 */
namespace Hi.Common;

/// <summary>
/// Binary serialisation through <see cref="BinaryWriter"/>/<see cref="BinaryReader"/> on byte arrays.
/// </summary>
public static class BinIoUtil
{
    public static byte[] GetBytesWithWriter(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered output is flushed into the
        // stream.
        using (var writer = new BinaryWriter(stream))
            write(writer);
        return stream.ToArray();
    }

    public static T GetWithReader<T>(Func<BinaryReader, T> read, byte[] bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes));
        return read(reader);
    }
}
