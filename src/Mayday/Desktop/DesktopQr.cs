using Net.Codecrete.QrCodeGenerator;

namespace Mayday.Desktop;

/// <summary>
/// Render a scan link as a PNG QR code.
/// </summary>
internal static class DesktopQr
{
    /// <summary>
    /// Medium error correction recovers about 15% of damaged codewords; overlong links throw.
    /// </summary>
    public static byte[] Create(string link) =>
        QrCode
            .EncodeText(link, QrCode.Ecc.Medium)
            .ToPngBitmap(6, 4);
}
