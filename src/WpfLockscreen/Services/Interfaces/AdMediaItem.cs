/*
 * Describes one ad: its file and media kind, where it is downloaded from, and the WPF images or
 * local file used to show it.
 */
using System.Windows.Media.Imaging;

namespace WpfLockscreen.Services.Interfaces;

public class AdMediaItem
{
    public string FileName { get; set; } = string.Empty;
    public string MediaType { get; set; } = "Image"; // "Image", "Video", or "Html"
    public string ContentType { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>
    /// Stays null until a bitmap is assigned, so code that shows the ad must handle its absence.
    /// </summary>
    public BitmapImage? ImageSource { get; set; }
    public BitmapImage? BlurredBackground { get; set; }
    /// <summary>
    /// Local file path for video content.
    /// </summary>
    public string? LocalFilePath { get; set; }
}
