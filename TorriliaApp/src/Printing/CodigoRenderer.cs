/*
 * Turns text into Bitmaps for receipts: Code128 through BarcodeStandard rendered by SkiaSharp to
 * PNG, and QR through QRCoder's PNG output, each decoded into a System.Drawing Bitmap from a
 * memory stream. ModulosCode128 lets a caller pick a bar width that fits before calling Barras.
 */
using QRCoder;
using SkiaSharp;
using BarcodeStandard;

namespace Torrilia.App.Printing;

// Renderiza códigos a Bitmap para el recibo:
//  - Barras Code128 con grosor de módulo configurable
//  - QR con módulos enteros crisp (GetGraphic)
public static class CodigoRenderer
{
    // Número de módulos del Code128 (barras de 1 px).
    public static int ModulosCode128(string contenido)
    {
        var b = new Barcode { BarWidth = 1, IncludeLabel = false };
        b.Encode(BarcodeStandard.Type.Code128, contenido);
        // EncodedValue has one character per module, so with 1 px bars its length is the width in
        // modules.
        return b.EncodedValue.Length;
    }

    public static Bitmap Barras(string contenido, int barWidthPx, int altoPx)
    {
        // Bar width is clamped to at least 1 px and height to at least 20 px.
        var b = new Barcode
        {
            BarWidth = Math.Max(1, barWidthPx),
            Height = Math.Max(20, altoPx),
            IncludeLabel = false,
        };
        using var img = b.Encode(BarcodeStandard.Type.Code128, contenido, SKColors.Black, SKColors.White);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream(data.ToArray());
        return new Bitmap(ms);
    }

    public static Bitmap Qr(string contenido, int ladoAprox)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        var mods = data.ModuleMatrix.Count;
        // Pixels per module by integer division, at least 2; e.g. a 25-row matrix and ladoAprox
        // 200 give 8, so the image is only approximately the requested size.
        var ppm = Math.Max(2, ladoAprox / (mods == 0 ? 25 : mods));
        using var ms = new MemoryStream(png.GetGraphic(ppm, drawQuietZones: true));
        return new Bitmap(ms);
    }
}
