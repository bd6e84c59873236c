/*
 * A plain, mutable snapshot of the lock screen's state. Bookings starts as an empty list and
 * CurrentBooking as null.
 */
namespace WpfLockscreen.Models;

public class ApplicationState
{
    public bool       IsInPauseMode    { get; set; }
    public bool       IsWindowHidden   { get; set; }
    public Booking?   CurrentBooking   { get; set; }
    public List<Booking> Bookings      { get; set; } = [];
    public string     SimulatorName    { get; set; } = string.Empty;
}
