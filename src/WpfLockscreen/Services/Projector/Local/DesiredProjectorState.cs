namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// What the simulator's own lock state says the projector should be doing,
/// before any manual bypass is considered.
/// </summary>
public enum DesiredProjectorState
{
    /// <summary>
    /// Retain the current physical state.
    /// </summary>
    Hold,

    /// <summary>The lock screen is up: the projector must be on.</summary>
    On,

    /// <summary>A session is running: the projector must be off.</summary>
    Off,
}
