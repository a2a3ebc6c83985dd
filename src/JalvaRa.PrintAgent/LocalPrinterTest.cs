/*
 * Draws a fixed synthetic label into a PNG and hands it to a caller-supplied send action, but only
 * after a caller-supplied confirmation agrees.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace JalvaRa.PrintAgent;

/// <summary>Fully synthetic 59×40 mm test label. It contains no PII, order data or marking code.</summary>
internal static class LocalPrinterTest
{
    internal static byte[] Label()
    {
        using Bitmap image = new(472, 320);
        image.SetResolution(203, 203);
        using (Graphics graphics = Graphics.FromImage(image))
        using (var title = new Font("Segoe UI", 24, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var border = new Pen(Color.Black, 4))
        {
            graphics.Clear(Color.White);
            graphics.DrawRectangle(border, 8, 8, 456, 304);
            graphics.DrawString("ZENVEREL · ТЕСТ ЭТИКЕТКИ", title, Brushes.Black, 24, 32);
            graphics.DrawString("НЕ ДЛЯ ОТГРУЗКИ", title, Brushes.Black, 24, 80);
            // The 24 bars start every 17 px, from x = 24 to x = 415; every third one (i = 0, 3,
            // 6…) is 8 px wide and the rest are 4 px.
            for (int i = 0; i < 24; i++)
                graphics.FillRectangle(Brushes.Black, 24 + i * 17, 150, i % 3 == 0 ? 8 : 4, 130);
        }
        using MemoryStream stream = new();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    internal static bool Run(Func<bool> confirm, Action<byte[]> send)
    {
        // A declined confirmation returns false before anything is drawn; the bytes are zeroed
        // even when send throws, and the exception still propagates.
        if (!confirm()) return false;
        byte[] bytes = Label();
        try { send(bytes); return true; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
