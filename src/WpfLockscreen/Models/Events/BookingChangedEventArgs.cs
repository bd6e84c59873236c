/*
 * Event payload that hands a list of bookings to change handlers.
 */
using System;
using System.Collections.Generic;

namespace WpfLockscreen.Models.Events
{
    /// <summary>
    /// Event arguments for booking changes
    /// </summary>
    public class BookingChangedEventArgs : EventArgs
    {
        public List<Booking> Bookings { get; }

        public BookingChangedEventArgs(List<Booking> bookings)
        {
            // A null list throws at construction, so handlers never receive a null Bookings.
            Bookings = bookings ?? throw new ArgumentNullException(nameof(bookings));
        }
    }
}
