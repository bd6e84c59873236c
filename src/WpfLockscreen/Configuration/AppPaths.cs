/*
 * Holds default relative locations for configuration, simulator and booking data, logs and the
 * license cache; every property has a public setter, so any default can be replaced.
 */
namespace WpfLockscreen.Configuration;

/// <summary>
/// Configuration for application file paths and locations
/// </summary>
public class AppPaths
{
    public string ConfigFile { get; set; } = "appsettings.json";
    public string UserConfigFile { get; set; } = "usersettings.json";
    /// <summary>
    /// This file and BookingsFile share the bookings subdirectory by default, but each path is
    /// independent, so changing one does not move the other.
    /// </summary>
    public string SimulatorsFile { get; set; } = "bookings/Simulators.json";
    public string BookingsFile { get; set; } = "bookings/bookings.json";
    public string LogsDirectory { get; set; } = "logs";
    public string LicenseCacheFile { get; set; } = "license.cache";
}
