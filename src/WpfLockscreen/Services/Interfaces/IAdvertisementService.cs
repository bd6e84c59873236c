namespace WpfLockscreen.Services.Interfaces;

using System.Windows.Media.Imaging;

public interface IAdvertisementService : System.IDisposable
{
    /// <summary>Gets the current advertisement image (normal, sharp).</summary>
    System.Threading.Tasks.Task<BitmapImage?>
        GetCurrentAdvertisementAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Gets the pre-built blurred version of the current ad.</summary>
    System.Threading.Tasks.Task<BitmapImage?>
        GetCurrentAdvertisementBlurredAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes all advertisements from the API.
    /// </summary>
    System.Threading.Tasks.Task RefreshAdvertisementAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Raised when the current ad changes after a refresh.</summary>
    event System.EventHandler? AdvertisementChanged;

    /// <summary>Gets the cached club logo.</summary>
    System.Threading.Tasks.Task<BitmapImage?>
        GetCurrentLogoAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Refreshes the logo from the API.</summary>
    System.Threading.Tasks.Task RefreshLogoAsync(
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>Raised when the logo changes after a refresh.</summary>
    event System.EventHandler? LogoChanged;

    // ── Rotation ──────────────────────────────────────────────────────────

    /// <summary>
    /// Starts the ad rotation cycle. Call once at startup after the list
    /// is loaded.
    /// </summary>
    void StartRotation();

    /// <summary>
    /// Stops the rotation timer. Used before shutdown or device suspend.
    /// </summary>
    void StopRotation();

    /// <summary>
    /// Manually advances to the next ad independently of the timer.
    /// </summary>
    void AdvanceToNextAd();

    /// <summary>
    /// Raised when the active ad changes. Carries the new item so the
    /// window can update without a second lookup.
    /// </summary>
    event System.EventHandler<AdRotationEventArgs>? AdRotationChanged;

    /// <summary>Gets the currently displayed ad item, or null if none.</summary>
    AdMediaItem? GetCurrentAdItem();
}
