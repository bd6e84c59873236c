namespace WpfLockscreen.Services.Interfaces;

using System.Collections.Generic;
using WpfLockscreen.Models;
using WpfLockscreen.Models.Events;

public interface IBookingService
{
    /// <summary>Loads the current booking list from cache.</summary>
    System.Threading.Tasks.Task<List<Booking>>
        GetBookingsAsync();

    /// <summary>
    /// True when the local booking facts were just proven by the server
    /// rather than inherited from a cache being re-read.
    /// </summary>
    bool BookingDataIsTrusted
    {
        get;
    }

    /// <summary>Returns the booking that is currently active, or null if none.</summary>
    System.Threading.Tasks.Task<Booking?>
        GetCurrentBookingAsync();

    /// <summary>Returns the next booking after the current one, or null.</summary>
    System.Threading.Tasks.Task<Booking?>
        GetNextBookingAsync();

    /// <summary>
    /// Returns the first booking that ends soon, or null when none does.
    /// </summary>
    System.Threading.Tasks.Task<Booking?>
        GetBookingEndingSoonAsync();

    /// <summary>Refreshes bookings from the API and saves to disk.</summary>
    System.Threading.Tasks.Task UpdateBookingsAsync();

    /// <summary>Raised after every completed booking refresh.</summary>
    event System.EventHandler<BookingChangedEventArgs>? BookingChanged;
}
