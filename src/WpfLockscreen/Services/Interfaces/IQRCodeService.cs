namespace WpfLockscreen.Services.Interfaces;

using System.Windows.Media.Imaging;

public interface IQRCodeService
{
    /// <summary>
    /// Generates a QR code bitmap for the provided URL.
    /// Returns null if generation fails.
    /// </summary>
    /// <param name="url">The URL to encode.</param>
    /// <param name="pixelsPerModule">Pixel size per QR module (default 20).</param>
    BitmapImage? GenerateQRCode(string url, int pixelsPerModule = 20);
}
