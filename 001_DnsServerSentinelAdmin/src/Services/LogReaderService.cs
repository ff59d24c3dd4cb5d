using System.IO;
using DnsServerSentinel.Configuration.Services;

namespace DnsServerSentinel.Admin.Services;

/// <summary>
/// Reads the service's daily log files (dns-service-yyyy-MM-dd.log). The files are opened with
/// FileShare.ReadWrite, so they can be read while the running service writes them.
/// </summary>
public class LogReaderService
{
    /// <summary>
    /// The newest log file, or null when there is none. A blank folder means the default one.
    /// </summary>
    public string? GetLatestLogPath(string? logDirectory)
    {
        var directory = string.IsNullOrWhiteSpace(logDirectory) ? ConfigPathProvider.GetDefaultLogDirectory() : logDirectory;
        if (!Directory.Exists(directory))
        {
            return null;
        }

        return new DirectoryInfo(directory)
            .GetFiles("dns-service-*.log")
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ThenByDescending(x => x.Name, StringComparer.Ordinal)
            .FirstOrDefault()?.FullName;
    }

    public string[] ReadLatestLines(int count, string? logDirectory)
    {
        var path = GetLatestLogPath(logDirectory);
        if (path == null || count <= 0)
        {
            return Array.Empty<string>();
        }

        var lines = new List<string>();
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                lines.Add(line);
            }
        }

        return lines.Skip(Math.Max(0, lines.Count - count)).ToArray();
    }
}
