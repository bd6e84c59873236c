/*
 * Watches two files for write-time changes and turns each burst of change notifications into a
 * single FileChanged event, raised through the application dispatcher. Both watchers start one
 * shared 500 ms timer.
 */
using Serilog;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace WpfLockscreen
{
    public class FileWatcher
    {
        private readonly FileSystemWatcher _fileWatcher;
        private readonly FileSystemWatcher _simulatorsWatcher;
        private readonly DispatcherTimer _debounceTimer;

        // Fires when the config or simulators file changes on disk
        public event Action FileChanged;

        public FileWatcher(string configFilePath, string simulatorsFilePath)
        {
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _debounceTimer.Tick += (s, e) =>
            {
                // The timer stops itself on its first tick, so one tick raises one event however
                // many change notifications came before it.
                _debounceTimer.Stop();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Log.Information("File change detected, invoking FileChanged event.");
                    FileChanged?.Invoke();
                });
            };

            // The watchers are kept in fields so they stay referenced while this object lives.
            _fileWatcher = Watch(configFilePath);
            _simulatorsWatcher = Watch(simulatorsFilePath);
        }

        // Both files feed the same debounce timer
        private FileSystemWatcher Watch(string filePath)
        {
            var watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(filePath),
                Filter = Path.GetFileName(filePath),
                NotifyFilter = NotifyFilters.LastWrite
            };

            watcher.Changed += (s, e) => _debounceTimer.Start();

            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }
}
