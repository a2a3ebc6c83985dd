/*
 * Accepts a byte payload only if it starts with the expected signature, then a 13-byte IHDR chunk
 * with width and height each 100–2,000, and ends with an IEND chunk type eight bytes before the
 * end.
 */
namespace JalvaRa.PrintAgent;

/// <summary>Validates PNG signatures, chunk boundaries, and label dimensions before printing.</summary>
internal static class PngStickerValidator
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool IsValid(ReadOnlySpan<byte> payload)
    {
        // 33 = 8 signature + 4 length + 4 type + 13 IHDR data + 4 CRC, so every fixed-offset read
        // below stays in range.
        if (payload.Length < 33 || !payload[..8].SequenceEqual(Signature) || !payload.Slice(12, 4).SequenceEqual("IHDR"u8))
            return false;
        var length = ReadUInt32BigEndian(payload.Slice(8, 4));
        var width = ReadUInt32BigEndian(payload.Slice(16, 4));
        var height = ReadUInt32BigEndian(payload.Slice(20, 4));
        // Casting to ulong keeps the width × height product from wrapping around uint.
        if (length != 13 || width < 100 || width > 2_000 || height < 100 || height > 2_000 || (ulong)width * height > 4_000_000)
            return false;
        var terminatorStart = payload.Length - 8;
        return payload.Slice(terminatorStart, 4).SequenceEqual("IEND"u8);
    }

    private static uint ReadUInt32BigEndian(ReadOnlySpan<byte> value) =>
        ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];
}
