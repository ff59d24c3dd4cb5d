/*
 * Derives a stable machine identifier by hashing the Windows MachineGuid, or the machine name on
 * other systems or when the registry read fails. The source is trimmed and upper-cased before
 * SHA-256, so case differences do not change the 64-character uppercase hex result.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace DnsServerSentinel.Configuration.Services;

public static class MachineIdProvider
{
    public static string GetMachineId()
    {
        var source = TryReadWindowsMachineGuid() ?? Environment.MachineName ?? "unknown-machine";
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(source.Trim().ToUpperInvariant()));
        return Convert.ToHexString(hash);
    }

    private static string TryReadWindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
