using System.Buffers.Binary;
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// The first byte of a binary frame: what it carries. Kinds 1 to 6 are content and are sealed with
/// bit 7 set (<see cref="SessionSeal.SealBinary"/>); 7 marks a sealed message.
/// </summary>
public static class BinKind
{
    public const byte Jpeg = 1;
    public const byte Frame = 2;
    public const byte Audio = 3;
    public const byte File = 4;
    public const byte FileAck = 5;
    public const byte Sealed = 7;
    public const byte Control = 8;
    public const byte Result = 9;

    /// <summary>The kind without the seal bit.</summary>
    public static byte Of(byte first) => (byte)(first & 0x7F);
}

/// <summary>Builds binary frames.</summary>
public static class Bin
{
    /// <summary>
    /// One chunk of a file: the kind, the id's length and UTF-8 bytes ("setId#index"), the offset
    /// (8 bytes, big-endian), then the data.
    /// </summary>
    public static byte[] FileChunk(string id, long offset, ReadOnlySpan<byte> data)
    {
        var idBytes = Encoding.UTF8.GetBytes(id);
        if (idBytes.Length > 255) throw new ArgumentException("id too long", nameof(id));
        var frame = new byte[2 + idBytes.Length + 8 + data.Length];
        frame[0] = BinKind.File;
        frame[1] = (byte)idBytes.Length;
        idBytes.CopyTo(frame, 2);
        BinaryPrimitives.WriteInt64BigEndian(frame.AsSpan(2 + idBytes.Length), offset);
        data.CopyTo(frame.AsSpan(10 + idBytes.Length));
        return frame;
    }
}
