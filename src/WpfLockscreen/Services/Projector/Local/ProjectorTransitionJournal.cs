/*
 * Tracks the last projector power reading and the time of the last change between readings, stores
 * both in a small JSON file, and answers whether a new change would come too soon. The file is
 * read lazily on the first use of any member. After that, all reads and writes work on the
 * in-memory copy under one lock, and the file is saved after each change. Observe feeds readings
 * in, while IsWithinFloor and LastTransitionUtc read the result, so the floor blocks nothing until
 * Observe has recorded at least one transition.
 */
using System.IO;
using System.Text.Json;
using Brinero.PjLink;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// Remembers when the projector last actually changed state, so the minimum
/// time between changes survives a restart of the computer.
///
/// The floor is measured from the last observed transition. A first ever
/// reading only records the current state; the floor starts running from the
/// first change seen after it.
/// </summary>
public sealed class ProjectorTransitionJournal
{
    private readonly string _path;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Null until a reading is seen or a stored state name parses. Load restores both this field
    /// and the transition time from the file.
    /// </summary>
    private PjLinkPowerState? _lastObserved;
    private DateTime? _lastTransitionUtc;
    /// <summary>
    /// Set before the file is read, so a missing or unreadable file is tried only once per instance
    /// and the journal then starts empty.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Limits the write warning to one per instance, since Save runs on every recorded change.
    /// </summary>
    private bool _writeFailureLogged;

    public ProjectorTransitionJournal(string path, ILogger logger)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>When the last power transition was observed, if any.</summary>
    public DateTime? LastTransitionUtc
    {
        get
        {
            lock (_lock)
            {
                Load();
                return _lastTransitionUtc;
            }
        }
    }

    /// <summary>
    /// Records the power state just observed. A transition is recorded when the
    /// reading differs from the previous one. A first ever reading, with no
    /// transition on record, only records the state.
    /// </summary>
    public void Observe(PjLinkPowerState state, DateTime nowUtc)
    {
        lock (_lock)
        {
            Load();
            // Repeated identical readings change nothing, so regular polling neither rewrites the
            // file nor moves the start of the floor.
            if (_lastObserved == state)
            {
                return;
            }

            var previous = _lastObserved;
            // If a stored state no longer parses, previous is null while a transition time
            // remains. That case falls through and counts as a transition.
            if (previous is null && _lastTransitionUtc is null)
            {
                _lastObserved = state;
                Save();
                _logger.LogDebug("First projector reading: {State}", state);
                return;
            }

            _lastObserved = state;
            _lastTransitionUtc = nowUtc;
            Save();

            _logger.LogInformation(
                "Projector transition observed: {Previous} -> {State}. The anti-cycling floor runs from here.",
                previous?.ToString() ?? "unknown", state);
        }
    }

    /// <summary>
    /// True when a change would fall inside the minimum. <paramref name="remaining"/>
    /// is how long until it would be allowed. A floor of zero, or no recorded
    /// transition, never blocks.
    /// </summary>
    public bool IsWithinFloor(TimeSpan floor, DateTime nowUtc, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        // This check comes before the lock, so a zero floor returns without touching the file.
        if (floor <= TimeSpan.Zero)
        {
            return false;
        }

        lock (_lock)
        {
            Load();
            if (_lastTransitionUtc is not { } lastTransitionUtc)
            {
                return false;
            }

            // Example with a 300 second floor and a transition at 10:00:00: at 10:03:20 elapsed is
            // 200 seconds, so this returns true with 100 seconds remaining. From 10:05:00 on it
            // returns false.
            var elapsed = nowUtc - lastTransitionUtc;
            if (elapsed < TimeSpan.Zero)
            {
                // The clock stepped back, so the recorded transition lies in the
                // future; it does not block.
                return false;
            }
            if (elapsed >= floor)
            {
                return false;
            }

            remaining = floor - elapsed;
            return true;
        }
    }

    // On-disk shape. States keep their enum names so the file is legible.
    private sealed class StoredState
    {
        public string? LastObserved { get; set; }

        public DateTime? LastTransitionUtc { get; set; }
    }

    private void Load()
    {
        if (_loaded)
        {
            return;
        }
        _loaded = true;

        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(_path));
            if (stored is null)
            {
                return;
            }

            _lastTransitionUtc = stored.LastTransitionUtc;
            // An unknown or missing name yields null, which Observe then treats as having no
            // previous reading.
            _lastObserved = Enum.TryParse<PjLinkPowerState>(stored.LastObserved, out var state)
                ? state
                : null;
            _logger.LogInformation("Projector transition journal loaded: last seen {State} at {At:o}",
                stored.LastObserved ?? "unknown", stored.LastTransitionUtc);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the projector transition journal at {Path}", _path);
        }
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var stored = new StoredState
            {
                LastObserved = _lastObserved?.ToString(),
                LastTransitionUtc = _lastTransitionUtc
            };
            // Each save overwrites the file with both fields, so after a successful write the file
            // matches the in-memory state.
            File.WriteAllText(_path, JsonSerializer.Serialize(stored));
        }
        catch (Exception ex)
        {
            // The in-memory floor still works this boot; next boot may switch the
            // projector once sooner than the floor would otherwise allow.
            if (!_writeFailureLogged)
            {
                _writeFailureLogged = true;
                _logger.LogWarning(ex, "Could not persist the projector transition journal to {Path} - the anti-cycling floor will not survive a restart", _path);
            }
        }
    }
}
