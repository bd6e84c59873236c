/*
 * Carries one rotation step to event subscribers: the ad now shown, its position among the
 * eligible ads, and whether the display must redraw even when the media is unchanged.
 */
namespace WpfLockscreen.Services.Interfaces;

public class AdRotationEventArgs : EventArgs
{
    /// <summary>
    /// The ad currently on display.
    /// </summary>
    public AdMediaItem CurrentAd { get; }

    /// <summary>
    /// Index of the ad currently on display.
    /// </summary>
    public int CurrentIndex { get; }

    /// <summary>
    /// Total number of eligible ads.
    /// </summary>
    public int TotalCount { get; }

    /// <summary>
    /// True when the display must be refreshed even though the ad at this index
    /// resolved to the same media as the one already displayed.
    /// </summary>
    public bool ForceDisplay { get; }

    /// <summary>
    /// The values are fixed at construction. forceDisplay defaults to false, so a redraw of
    /// identical media happens only when a caller passes true.
    /// </summary>
    public AdRotationEventArgs(AdMediaItem currentAd, int currentIndex, int totalCount, bool forceDisplay = false)
    {
        CurrentAd    = currentAd;
        CurrentIndex = currentIndex;
        TotalCount   = totalCount;
        ForceDisplay = forceDisplay;
    }
}
