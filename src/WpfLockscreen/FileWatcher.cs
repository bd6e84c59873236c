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
                _debounceTimer.Stop();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Log.Information("File change detected, invoking FileChanged event.");
                    FileChanged?.Invoke();
                });
            };

            _fileWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(configFilePath),
                Filter = Path.GetFileName(configFilePath),
                NotifyFilter = NotifyFilters.LastWrite
            };

            _fileWatcher.Changed += (s, e) => _debounceTimer.Start();

            _fileWatcher.EnableRaisingEvents = true;

            _simulatorsWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(simulatorsFilePath),
                Filter = Path.GetFileName(simulatorsFilePath),
                NotifyFilter = NotifyFilters.LastWrite
            };

            _simulatorsWatcher.Changed += (s, e) => _debounceTimer.Start();

            _simulatorsWatcher.EnableRaisingEvents = true;
        }
    }
}
