/*
 * Prints one PNG label on a named Windows printer as a single zero-margin page. The two-argument
 * overload uses a 59 × 40 mm page with a 0.5 mm side inset and rotates the drawing 180°. The
 * four-argument overload uses the caller's size with no inset or rotation. Both decode the
 * payload, recheck its format and pixel bounds, then scale it to fit and centre it on the page.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Graphics = System.Drawing.Graphics;
using PaperSize = System.Drawing.Printing.PaperSize;

namespace JalvaRa.PrintAgent;

/// <summary>Delivers one validated label to the Windows printer selected for a workstation.</summary>
internal static class WindowsImagePrinter
{
    private const int PageWidthMillimeters = 59;

    private const int PageHeightMillimeters = 40;

    public static void Print(string printerName, byte[] pngPayload) =>
        Print(printerName, pngPayload, PageWidthMillimeters, PageHeightMillimeters, legacyLayout: true);

    public static void Print(
        string printerName,
        byte[] pngPayload,
        float widthMm,
        float heightMm) =>
        Print(printerName, pngPayload, widthMm, heightMm, legacyLayout: false);

    private static void Print(
        string printerName,
        byte[] pngPayload,
        float widthMm,
        float heightMm,
        bool legacyLayout)
    {
        using var stream = new MemoryStream(pngPayload, writable: false);
        // validateImageData makes decoding check the pixel data, and the 100–2,000 pixel bounds
        // repeat those PngStickerValidator applies to the header.
        using var image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
        if (!image.RawFormat.Equals(ImageFormat.Png) ||
            image.Width is < 100 or > 2000 || image.Height is < 100 or > 2000)
        {
            throw new ArgumentException("Sticker image is invalid.", nameof(pngPayload));
        }

        using var document = new PrintDocument
        {
            DocumentName = "FFM importer label",
            PrintController = new StandardPrintController(),
            OriginAtMargins = false
        };
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when no installed printer has that name, so the job stops before any
        // page setup.
        if (!document.PrinterSettings.IsValid)
            throw new InvalidPrinterException(document.PrinterSettings);

        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.DefaultPageSettings.Landscape = false;
        // PaperSize takes hundredths of an inch, so 59 × 40 mm becomes 232 × 157.
        document.DefaultPageSettings.PaperSize = new PaperSize(
            "FFM label",
            MillimetersToHundredthsOfInch(widthMm),
            MillimetersToHundredthsOfInch(heightMm));
        document.PrintPage += (_, eventArgs) =>
        {
            var graphics = eventArgs.Graphics ?? throw new InvalidOperationException("Printer graphics are unavailable.");
            // Millimetre units let the page size double as drawing coordinates.
            graphics.PageUnit = GraphicsUnit.Millimeter;
            graphics.Clear(Color.White);
            var insetMm = legacyLayout ? 0.5f : 0f;
            var availableWidth = widthMm - insetMm * 2f;
            var availableHeight = heightMm;
            // Example, legacy layout with a 600×400 image: the available area is 58 × 40 mm and
            // scale = min(0.0967, 0.1) = 0.0967. That renders 58 × 38.67 mm at x = 0.5, y = 0.67.
            var scale = Math.Min(availableWidth / image.Width, availableHeight / image.Height);
            var renderedWidth = image.Width * scale;
            var renderedHeight = image.Height * scale;
            var x = insetMm + (availableWidth - renderedWidth) / 2f;
            var y = (availableHeight - renderedHeight) / 2f;
            if (legacyLayout)
            {
                // Translating to the far corner and then rotating maps each point (x, y) to (width
                // − x, height − y), so the centred label prints upside down in the same place.
                graphics.TranslateTransform(widthMm, heightMm);
                graphics.RotateTransform(180f);
            }
            // Nearest-neighbour sampling copies pixels without blending neighbours when the label
            // is scaled.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(image, new RectangleF(x, y, renderedWidth, renderedHeight));
            eventArgs.HasMorePages = false;
        };
        // The PrintPage handler runs during this call, before the using declarations dispose the
        // image and stream it draws from.
        document.Print();
    }

    private static int MillimetersToHundredthsOfInch(float millimeters)
    {
        var inches = millimeters / 25.4d;
        // Halves round away from zero, and checked makes a size beyond int range throw
        // OverflowException instead of wrapping.
        return checked((int)Math.Round(inches * 100d, MidpointRounding.AwayFromZero));
    }
}
