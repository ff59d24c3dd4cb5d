/*
 * Gives each test a unique GUID-named folder under the system temp path and deletes it on dispose.
 */
namespace DnsServerSentinel.Tests;

/// <summary>
/// A folder of its own per test, removed afterwards.
/// </summary>
internal sealed class TempDirectory : IDisposable
{
    public TempDirectory()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dns-sentinel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException during deletion is swallowed, so cleanup never fails a test, though the
        // folder may then remain.
        try
        {
            Directory.Delete(Path, true);
        }
        catch (IOException)
        {
        }
    }
}
