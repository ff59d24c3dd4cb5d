/*
 * Reads and writes DnsServerConfig as indented camelCase JSON and runs DnsServerConfigValidator
 * when loading and when saving. Load returns defaults for a missing or blank file. Save writes a
 * temporary file, reads it back and validates it before replacing the target, and keeps the
 * previous version as .bak when asked. TryLoad wraps Load for callers that want an error message
 * instead of an exception.
 */
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Validation;
using System.Text.Json;

namespace DnsServerSentinel.Configuration.Services;

public class JsonConfigManager
{
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public JsonConfigManager()
    {
        // The same options serve reading and writing, so the names Save writes match what Load
        // expects; with default case-sensitive matching, keys must be camelCase.
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
    }

    public DnsServerConfig Load(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            // A missing file yields defaults and skips validation, so a first start works without
            // any file.
            return new DnsServerConfig();
        }

        var json = File.ReadAllText(filePath);

        if (string.IsNullOrWhiteSpace(json))
        {
            return new DnsServerConfig();
        }

        // A JSON literal null deserializes to null and is replaced by defaults.
        var config = JsonSerializer.Deserialize<DnsServerConfig>(json, _jsonSerializerOptions) ?? new DnsServerConfig();

        DnsServerConfigValidator.Validate(config);

        return config;
    }

    public void Save(string filePath, DnsServerConfig config, bool createBackup = true)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        DnsServerConfigValidator.Validate(config);

        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part and is rejected instead of being written to the
        // current directory.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("Invalid configuration directory path.");
        }

        Directory.CreateDirectory(directory);

        var tempPath = filePath + ".tmp";
        var backupPath = filePath + ".bak";

        var json = JsonSerializer.Serialize(config, _jsonSerializerOptions);
        File.WriteAllText(tempPath, json);

        // The written text is read back and validated, so a serialization that does not round-trip
        // is caught before the real file is touched.
        var loaded = JsonSerializer.Deserialize<DnsServerConfig>(File.ReadAllText(tempPath), _jsonSerializerOptions);
        DnsServerConfigValidator.Validate(loaded ?? new DnsServerConfig());

        if (File.Exists(filePath))
        {
            if (createBackup)
            {
                File.Copy(filePath, backupPath, true);
            }

            // Copy and then delete rather than move, because File.Move without overwrite fails
            // when the target already exists.
            File.Copy(tempPath, filePath, true);
            File.Delete(tempPath);
            return;
        }

        File.Move(tempPath, filePath);
    }

    public bool TryLoad(string filePath, out DnsServerConfig config, out string errorMessage)
    {
        try
        {
            config = Load(filePath);
            errorMessage = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // On any failure the caller still gets a usable default config together with the
            // exception message.
            config = new DnsServerConfig();
            errorMessage = exception.Message;
            return false;
        }
    }
}
