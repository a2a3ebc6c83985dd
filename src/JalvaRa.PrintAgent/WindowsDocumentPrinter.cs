/*
 * Prints one to four validated PNG pages as one A4 job with zero margins and no dialogs, and
 * builds a synthetic A4 test page. Print decodes every page first; its two print events then share
 * an index, QueryPageSettings choosing the orientation for the image at that index and PrintPage
 * fitting, centring and drawing it before advancing. The test page is rendered at 200 dpi, encoded
 * as PNG and passed to a sender, then its buffer is wiped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

/// <summary>
/// Measures the selected A4 printer, rotates each page independently and prints
/// the prevalidated PNG pages onto one document without page settings dialogs.
/// </summary>
static class WindowsDocumentPrinter
{
    public static void Print(string printerName, IReadOnlyList<byte[]> pngPages)
    {
        if (pngPages.Count is < 1 or > 4 || pngPages.Any(p => !A4PageValidator.IsValid(p)))
            throw new ArgumentException("Document pages are invalid.", nameof(pngPages));
        List<Image> images = [];
        try
        {
            foreach (byte[] bytes in pngPages)
            {
                Image image = Image.FromStream(new MemoryStream(bytes, writable: false),
                    useEmbeddedColorManagement: false, validateImageData: true);
                // Listed before the format check so the finally disposes it even when the check
                // throws.
                images.Add(image);
                if (image.RawFormat.Guid != ImageFormat.Png.Guid)
                    throw new ArgumentException("Document page is not PNG.", nameof(pngPages));
            }
            using PrintDocument document = new()
            {
                DocumentName = "ZENVEREL importer document",
                PrintController = new StandardPrintController(),
                OriginAtMargins = false
            };
            document.PrinterSettings.PrinterName = printerName;
            if (!document.PrinterSettings.IsValid)
                throw new InvalidPrinterException(document.PrinterSettings);
            // A printer with no A4 entry by kind or name fails before anything is sent.
            PaperSize a4 = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                .FirstOrDefault(p => p.Kind == PaperKind.A4 || p.PaperName == "A4") // Unix: by name
                ?? throw new InvalidOperationException("PRINT_A4_PAPER_UNAVAILABLE");
            document.DefaultPageSettings.PaperSize = a4;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            int index = 0;
            document.QueryPageSettings += (_, e) =>
            {
                e.PageSettings.PaperSize = a4;
                // Runs before each page while the index still points at it; wider-than-tall images
                // go landscape, square ones stay portrait.
                e.PageSettings.Landscape = images[index].Width > images[index].Height;
            };
            document.PrintPage += (_, e) =>
            {
                Graphics graphics = e.Graphics
                    ?? throw new InvalidOperationException("Printer graphics are unavailable.");
                Image image = images[index];
                // System.Drawing on Unix reports no printable area: the whole A4 sheet is used there.
                RectangleF area = e.PageSettings.PrintableArea is { IsEmpty: false } printable
                    ? printable : new RectangleF(0, 0, a4.Width, a4.Height);
                float availableWidth = e.PageSettings.Landscape ? area.Height : area.Width;
                float availableHeight = e.PageSettings.Landscape ? area.Width : area.Height;
                // E.g. a 1654 by 2339 image on an 827 by 1169 area gives min(0.5, 0.4998), drawing
                // about 826.6 by 1169 with a 0.2 horizontal offset.
                float scale = Math.Min(availableWidth / image.Width,
                    availableHeight / image.Height);
                float width = image.Width * scale, height = image.Height * scale;
                graphics.PageUnit = GraphicsUnit.Display;
                // Nearest-neighbour sampling keeps scaled pixels hard-edged instead of blended.
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.DrawImage(image, new RectangleF(
                    (availableWidth - width) / 2, (availableHeight - height) / 2, width, height));
                // Advancing here lets the next QueryPageSettings see the next image; the job ends
                // after the last.
                e.HasMorePages = ++index < images.Count;
            };
            document.Print();
        }
        finally { foreach (Image image in images) image.Dispose(); }
    }
}

/// <summary>Fully synthetic, generic A4 test page. It contains no PII or order data.</summary>
static class LocalDocumentTest
{
    internal static byte[] Page()
    {
        using Bitmap image = new(1654, 2339);
        // 1654 by 2339 pixels at 200 dpi is 8.27 by 11.7 inches, the A4 sheet.
        image.SetResolution(200, 200);
        using (Graphics graphics = Graphics.FromImage(image))
        using (var title = new Font("Segoe UI", 56, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var body = new Font("Segoe UI", 36, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var border = new Pen(Color.Black, 6))
        {
            graphics.Clear(Color.White);
            // Inset 60 pixels on every side: 60 + 1534 = 1654 − 60 and 60 + 2219 = 2339 − 60.
            graphics.DrawRectangle(border, 60, 60, 1534, 2219);
            graphics.DrawString("ZENVEREL · ТЕСТ ПРИНТЕРА ДОКУМЕНТОВ A4", title,
                Brushes.Black, 120, 160);
            graphics.DrawString("НЕ ДЛЯ ОТГРУЗКИ. Рамка должна быть видна целиком со всех сторон.",
                body, Brushes.Black, 120, 300);
            graphics.DrawString("Здесь будут печататься накладные СДЭК заказов сайта.",
                body, Brushes.Black, 120, 370);
            // Forty bars at an 18-pixel pitch, every third 10 pixels wide, span x from 120 to 832.
            for (int i = 0; i < 40; i++)
                graphics.FillRectangle(Brushes.Black, 120 + i * 18, 520,
                    i % 3 == 0 ? 10 : 5, 220);
        }
        using MemoryStream stream = new();
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
    internal static bool Run(Func<bool> confirm, Action<IReadOnlyList<byte[]>> send)
    {
        if (!confirm()) return false;
        byte[] bytes = Page();
        // The buffer is wiped whether send returns or throws; false means only that confirmation
        // was declined.
        try { send([bytes]); return true; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
