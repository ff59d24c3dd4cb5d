/*
 * Writes log lines to a daily file through a background consumer so callers never wait on disk
 * I/O. Info, Warning and Error format a timestamped line and offer it to a queue bounded at 8192
 * lines. A line offered while the queue is full is dropped. One task started in the constructor
 * drains the queue, opens or reopens the file whenever the date-based path changes, and writes
 * each line with auto-flush. Dispose stops new lines, gives the writer up to two seconds to drain,
 * then releases the queue.
 */
using System.Collections.Concurrent;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class FileLogger : IDisposable
{
    private const int MaxQueuedLogLines = 8192;
    private readonly ServiceRuntimeOptions _options;
    private readonly BlockingCollection<string> _queue;
    private readonly Task _writerTask;
    private bool _disposed;

    public FileLogger(ServiceRuntimeOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _queue = new BlockingCollection<string>(MaxQueuedLogLines);
        _writerTask = Task.Run(ProcessQueue);
    }

    /// <summary>
    /// Callers check this before building costly messages. It turns false once disposal starts or
    /// when logging is switched off in the options.
    /// </summary>
    public bool IsEnabled => !_disposed && _options.LoggingEnabled;

    public void Info(string message)
    {
        Write("INFO", message, null);
    }

    public void Warning(string message)
    {
        Write("WARN", message, null);
    }

    public void Error(string message, Exception? exception = null)
    {
        Write("ERROR", message, exception);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _queue.CompleteAdding();
        try
        {
            // Wait throws if the writer task faulted. The two-second limit bounds shutdown when
            // disk writes stall.
            _writerTask.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _queue.Dispose();
    }

    private void Write(string level, string message, Exception? exception)
    {
        if (!IsEnabled)
        {
            return;
        }

        var safeMessage = string.IsNullOrWhiteSpace(message) ? string.Empty : message.Trim();
        var line = BuildLogLine(level, safeMessage, exception);
        try
        {
            // TryAdd returns false immediately when the queue is full, dropping the line. It
            // throws if Dispose completed or disposed the queue after the IsEnabled check, and
            // that exception is swallowed here.
            _queue.TryAdd(line);
        }
        catch
        {
        }
    }

    private void ProcessQueue()
    {
        StreamWriter? writer = null;
        var currentPath = string.Empty;

        try
        {
            // This blocks until a line arrives. After CompleteAdding it drains what is left and
            // then ends the loop.
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                // Lines queued before logging was switched off are taken from the queue and
                // discarded.
                if (!_options.LoggingEnabled)
                {
                    continue;
                }

                try
                {
                    var path = GetLogFilePath();
                    // A new path appears at local midnight, so the old file is closed and the next
                    // day's file is opened or appended to.
                    if (!string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        writer?.Dispose();
                        Directory.CreateDirectory(_options.LogDirectoryPath);
                        // FileShare.ReadWrite lets other processes read the file while it is held
                        // open, and AutoFlush puts each line on disk at once.
                        writer = new StreamWriter(
                            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                            System.Text.Encoding.UTF8)
                        {
                            AutoFlush = true
                        };
                        currentPath = path;
                    }

                    writer?.WriteLine(line);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // The line is lost, but the writer keeps going: the next line opens the file
                    // again, so logging resumes once the folder or file can be written.
                    writer?.Dispose();
                    writer = null;
                    currentPath = string.Empty;
                }
            }
        }
        catch
        {
        }
        finally
        {
            writer?.Dispose();
        }
    }

    private string GetLogFilePath()
    {
        var fileName = $"dns-service-{DateTime.Now:yyyy-MM-dd}.log";
        return Path.Combine(_options.LogDirectoryPath, fileName);
    }

    private static string BuildLogLine(string level, string message, Exception? exception)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var line = $"[{timestamp}] [{level}] {message}";
        if (exception == null)
        {
            return line;
        }

        // The exception's full text, including its stack trace, follows on the next lines.
        return line + Environment.NewLine + exception;
    }
}
