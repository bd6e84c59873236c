/*
 * Keeps a JSON copy of the most recent projector list on disk and hands it back on request, with
 * the PJLink password supplied by the caller at load time. Save replaces the whole file with the
 * list just delivered, Load rebuilds configuration objects from it, and Clear deletes it. All
 * three take the same lock, so within one instance a read never sees a file that a concurrent Save
 * has only half written. Every file or JSON failure is caught and logged, and Load reports such
 * failures as null, exactly as if nothing were cached.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brinero.PjLink;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// The last projector list the API delivered, kept on disk so a computer that
/// restarts while the API is unreachable can still switch its projector.
///
/// The PJLink password is never written here, so the file cannot become a
/// second copy of the control credential; it is supplied again on load.
/// </summary>
public sealed class ProjectorRegistrationStore
{
    /// <summary>
    /// Enums such as AuthMode and PjLinkClass are written by name rather than by number, and the
    /// same options read them back. The file stays readable, but a stored name must match an enum
    /// member on load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes Save, Load and Clear on this instance only; another instance pointing at the same
    /// path does not share this lock.
    /// </summary>
    private readonly object _lock = new();

    public ProjectorRegistrationStore(string path, ILogger logger)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Saves the registration the API just delivered.</summary>
    public void Save(string? spaceId, IReadOnlyList<ProjectorConfigDto> projectors)
    {
        lock (_lock)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // SavedUtc records when this copy was written. Load reports it in the log but does
                // not use it to reject an old cache.
                var stored = new StoredRegistration
                {
                    SpaceId = spaceId,
                    SavedUtc = DateTime.UtcNow,
                    Projectors = projectors.Select(StoredProjector.From).ToList()
                };
                // WriteAllText overwrites the file, so the cache always holds exactly the last
                // list passed in, even an empty one.
                File.WriteAllText(_path, JsonSerializer.Serialize(stored, SerializerOptions));
                _logger.LogDebug("Projector registration cached: {Count} projector(s) for space {SpaceId}",
                    projectors.Count, spaceId ?? "unknown");
            }
            catch (Exception ex)
            {
                // A cache that cannot be written only costs the next restart its
                // memory.
                _logger.LogWarning(ex, "Could not cache the projector registration to {Path}", _path);
            }
        }
    }

    /// <summary>
    /// Returns the cached projectors with <paramref name="password"/> applied.
    /// Whether the projectors are driven is the caller's decision.
    /// </summary>
    public IReadOnlyList<ProjectorConfigDto>? Load(string? password)
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return null;
                }

                var stored = JsonSerializer.Deserialize<StoredRegistration>(File.ReadAllText(_path), SerializerOptions);
                // A file that parses to null, or that has no Projectors property, counts as no
                // cache. A stored empty list is different: it comes back as an empty list, not as
                // null.
                if (stored?.Projectors == null)
                {
                    return null;
                }

                _logger.LogInformation("Cached projector registration loaded: {Count} projector(s), last confirmed {SavedUtc:o}",
                    stored.Projectors.Count, stored.SavedUtc);
                // Every projector receives the same password, which may be null, and keeps the
                // AuthMode it was saved with.
                return stored.Projectors.Select(p => p.ToConfig(password)).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read the cached projector registration at {Path}", _path);
                return null;
            }
        }
    }

    public void Clear(string reason)
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    // A missing file is not an error and is not logged, so Clear can be called
                    // whenever the cache must be forgotten.
                    return;
                }
                File.Delete(_path);
                _logger.LogInformation("Cached projector registration dropped: {Reason}", reason);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not drop the cached projector registration at {Path}", _path);
            }
        }
    }

    // The shape the API delivers, without the PJLink password.
    private sealed class StoredRegistration
    {
        public string? SpaceId { get; set; }

        public DateTime SavedUtc { get; set; }

        public List<StoredProjector>? Projectors { get; set; }
    }

    /// <summary>
    /// Mirrors ProjectorConfigDto field for field, apart from Password. The initializers act as
    /// defaults for properties absent from an older file; a file without Port, for instance, loads
    /// with 4352.
    /// </summary>
    private sealed class StoredProjector
    {
        public string ProjectorId { get; set; } = string.Empty;

        public string? Name { get; set; }

        public string Host { get; set; } = string.Empty;

        public int Port { get; set; } = 4352;

        public PjLinkAuthMode AuthMode { get; set; }

        public PjLinkClass PjLinkClass { get; set; } = PjLinkClass.Class1;

        public int ConnectTimeoutMs { get; set; } = 2000;

        public int PollSeconds { get; set; } = 60;

        public int StatusStaleSeconds { get; set; } = 180;

        public bool AutomationEnabled { get; set; }

        public string? LinkedHardwareDeviceId { get; set; }

        public static StoredProjector From(ProjectorConfigDto config) => new()
        {
            ProjectorId = config.ProjectorId,
            Name = config.Name,
            Host = config.Host,
            Port = config.Port,
            AuthMode = config.AuthMode,
            PjLinkClass = config.PjLinkClass,
            ConnectTimeoutMs = config.ConnectTimeoutMs,
            PollSeconds = config.PollSeconds,
            StatusStaleSeconds = config.StatusStaleSeconds,
            AutomationEnabled = config.AutomationEnabled,
            LinkedHardwareDeviceId = config.LinkedHardwareDeviceId
        };

        public ProjectorConfigDto ToConfig(string? password) => new()
        {
            ProjectorId = ProjectorId,
            Name = Name,
            Host = Host,
            Port = Port,
            AuthMode = AuthMode,
            Password = password,
            PjLinkClass = PjLinkClass,
            ConnectTimeoutMs = ConnectTimeoutMs,
            PollSeconds = PollSeconds,
            StatusStaleSeconds = StatusStaleSeconds,
            AutomationEnabled = AutomationEnabled,
            LinkedHardwareDeviceId = LinkedHardwareDeviceId
        };
    }
}
