namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Whether projector control is enabled for the current booking lifecycle.
/// </summary>
public enum BookingControlMode
{
    NotRegistered,
    Enabled,
    Disabled,
}
