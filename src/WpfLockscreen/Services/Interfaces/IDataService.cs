namespace WpfLockscreen.Services.Interfaces;

using Newtonsoft.Json.Linq;
using WpfLockscreen.Models.ApiResponses;

public interface IDataService
{
    /// <summary>Saves simulator data to the configured file path.</summary>
    System.Threading.Tasks.Task SaveSimulatorsAsync(
        SimulatorsResponse simulators,
        string filePath);

    /// <summary>Saves booking data. Only authoritative server fetches may destroy the cache.</summary>
    System.Threading.Tasks.Task SaveBookingsAsync(
        JArray bookings,
        string filePath,
        bool authoritative = false);

    /// <summary>Checks whether a file exists at the configured data path.</summary>
    System.Threading.Tasks.Task<bool> FileExistsAsync(string filePath);

    /// <summary>Ensures the parent directory exists for a given file path.</summary>
    System.Threading.Tasks.Task EnsureDirectoryExistsAsync(string filePath);
}
