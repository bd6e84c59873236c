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

    /// <summary>The screen is released, or a booking is running or about to start: the projector must be on.</summary>
    On,

    /// <summary>The screen is locked and no booking is near: the projector must be off.</summary>
    Off,
}
