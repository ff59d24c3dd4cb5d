/*
 * Works out where the configuration, license and log files live. The default layout puts
 * dns-config.json, license.key and a Logs folder in one directory under the machine-wide
 * application data folder. The portable layout puts the same names in a .sentinel folder inside a
 * given base directory. The ForConfigFile methods keep the license and logs next to whichever
 * config file is in use.
 */
namespace DnsServerSentinel.Configuration.Services;

public static class ConfigPathProvider
{
    public static string GetDefaultConfigDirectory()
    {
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(baseDirectory, "DnsServerSentinel");
    }

    public static string GetDefaultConfigFilePath()
    {
        return Path.Combine(GetDefaultConfigDirectory(), "dns-config.json");
    }

    public static string GetDefaultLogDirectory()
    {
        return Path.Combine(GetDefaultConfigDirectory(), "Logs");
    }

    public static string GetDefaultLicenseFilePath()
    {
        return Path.Combine(GetDefaultConfigDirectory(), "license.key");
    }

    public static string GetPortableConfigDirectory(string baseDirectory)
    {
        // A blank base falls back to the process's current directory, so the result depends on
        // where the process was started.
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            baseDirectory = Directory.GetCurrentDirectory();
        }

        return Path.Combine(baseDirectory, ".sentinel");
    }

    public static string GetPortableConfigFilePath(string baseDirectory)
    {
        return Path.Combine(GetPortableConfigDirectory(baseDirectory), "dns-config.json");
    }

    public static string GetPortableLicenseFilePath(string baseDirectory)
    {
        return Path.Combine(GetPortableConfigDirectory(baseDirectory), "license.key");
    }

    public static string GetLicenseFilePathForConfigFile(string configFilePath)
    {
        var directory = Path.GetDirectoryName(configFilePath);
        // A bare file name has no directory part, so the path falls back to the default location
        // rather than the current directory; the log directory below does the same.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return GetDefaultLicenseFilePath();
        }

        return Path.Combine(directory, "license.key");
    }

    public static string GetLogDirectoryForConfigFile(string configFilePath)
    {
        var directory = Path.GetDirectoryName(configFilePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return GetDefaultLogDirectory();
        }

        return Path.Combine(directory, "Logs");
    }
}
