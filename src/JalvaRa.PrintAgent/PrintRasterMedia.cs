using System.Buffers.Binary;
using JalvaRa.PrintAgent;

namespace JalvaRa.Printing;

/// <summary>Paper of a raster payload in whole millimetres at the printer's resolution; Office is A4.</summary>
internal sealed record PrintRasterMedia(int WidthMm, int HeightMm, bool Office)
{
    /// <summary>The legacy 59×40 mm Ozon label, printed with the label printer's legacy layout.</summary>
    internal bool IsLegacyOzonLabel => !Office && WidthMm == 59 && HeightMm == 40;

    internal static PrintRasterMedia? FromPng(byte[] png, int dpi)
    {
        if (!PngStickerValidator.IsValid(png) && !A4PageValidator.IsValid(png))
            return null;
        // Bytes 16 and 20 are the PNG IHDR width and height. At 203 dpi, 472 px gives 472*25.4/203
        // ≈ 59.06, so 59 mm.
        int width = Millimetres(16), height = Millimetres(20);
        return new(width, height, (Near(width, 210) && Near(height, 297)) || (Near(width, 297) && Near(height, 210)));

        int Millimetres(int offset) => (int)Math.Round(
            BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset)) * 25.4 / dpi, MidpointRounding.AwayFromZero);
        // Allows 3% of the expected size, so 204–216 mm counts as 210.
        static bool Near(int value, int expected) => Math.Abs(value - expected) <= expected * 0.03;
    }
}
