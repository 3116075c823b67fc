using Avalonia;
using Avalonia.Media.Imaging;
using QRCoder;

namespace ObriTix.Services;

/// <summary>One place that draws a QR code as a picture, so its size and quiet zone stay
/// identical everywhere it is used (the library codes and the pairing code).</summary>
public static class QrImage
{
    /// <summary>The PNG bytes of the code.</summary>
    public static byte[] Png(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        // Level M can recover about 15% of damaged codewords.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each module is pixelsPerModule pixels square, with a four-module quiet zone on every
        // side. A 21-module code at the default 8 is (21+8)×8 = 232 pixels wide.
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    public static Bitmap Bitmap(string text, int pixelsPerModule = 8)
    {
        using var stream = new MemoryStream(Png(text, pixelsPerModule));
        return new Bitmap(stream);
    }
}
