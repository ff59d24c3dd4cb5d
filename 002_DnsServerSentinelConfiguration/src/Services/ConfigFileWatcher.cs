/*
 * Watches one configuration file and raises OnConfigChanged once a burst of file-system events has
 * gone quiet. Each change, create or rename of the file restarts a one-shot timer, and only the
 * timer's expiry raises the event. Watching stays off until Start is called.
 */
using System;
using System.IO;
using System.Timers;

namespace DnsServerSentinel.Configuration.Services;

public class ConfigFileWatcher : IDisposable
{
    private readonly FileSystemWatcher _fileSystemWatcher;
    private readonly System.Timers.Timer _debounceTimer;
    private readonly string _fileName;

    public event Action? OnConfigChanged;

    /// <summary>
    /// A bare name such as "dns.json" has an empty directory part and is rejected. The directory is
    /// created when missing so the watcher can attach to it.
    /// </summary>
    public ConfigFileWatcher(string filePath, double debounceMilliseconds = 500)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        var directory = Path.GetDirectoryName(filePath);

        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Invalid configuration directory path.");
        }

        _fileName = Path.GetFileName(filePath);

        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Invalid configuration directory path.");
        }

        Directory.CreateDirectory(directory);

        // A zero or negative delay falls back to 500 ms, and with AutoReset off each Start yields
        // at most one Elapsed.
        _debounceTimer = new System.Timers.Timer(debounceMilliseconds <= 0 ? 500 : debounceMilliseconds);
        _debounceTimer.AutoReset = false;
        _debounceTimer.Elapsed += DebounceTimerElapsed;

        _fileSystemWatcher = new FileSystemWatcher(directory, _fileName);
        _fileSystemWatcher.NotifyFilter =
            NotifyFilters.FileName |
            NotifyFilters.Size |
            NotifyFilters.LastWrite |
            NotifyFilters.CreationTime;

        _fileSystemWatcher.Changed += FileSystemWatcherChanged;
        _fileSystemWatcher.Created += FileSystemWatcherChanged;
        _fileSystemWatcher.Renamed += FileSystemWatcherChanged;
        _fileSystemWatcher.EnableRaisingEvents = false;
    }

    public void Start()
    {
        _fileSystemWatcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        _fileSystemWatcher.EnableRaisingEvents = false;
        _debounceTimer.Stop();
    }

    /// <summary>
    /// Stop then Start restarts the countdown, so writes at 0, 200 and 400 ms with a 500 ms delay
    /// give one callback near 900 ms.
    /// </summary>
    private void FileSystemWatcherChanged(object sender, FileSystemEventArgs e)
    {
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>
    /// Elapsed is raised on a thread-pool thread, so subscribers run off the caller's thread.
    /// </summary>
    private void DebounceTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        OnConfigChanged?.Invoke();
    }

    public void Dispose()
    {
        _fileSystemWatcher.Dispose();
        _debounceTimer.Dispose();
    }
}
