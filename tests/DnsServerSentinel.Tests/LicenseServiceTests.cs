/*
 * Exercises loading, installing and removing license files in a per-test temp folder, and checks
 * the status, flags and message LicenseService reports. Failing keys are either malformed text or
 * come from ForeignSignedKey. That method produces a correctly shaped key for the current machine
 * but signs it with a freshly generated RSA key, so the signature check must reject it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// Job 11 and 19: the license check stays in force; no test holds a key that passes it.
/// </summary>
public class LicenseServiceTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so this service is never shared between
    /// tests.
    /// </summary>
    private readonly LicenseService _service = new();

    /// <summary>
    /// A well-formed key for this machine, signed with a throwaway key instead of the issuer's.
    /// </summary>
    private static string ForeignSignedKey(bool tamper)
    {
        var payload = new LicensePayload { Edition = "Pro", MachineId = MachineIdProvider.GetMachineId() };
        // The camelCase JSON payload is signed as raw UTF-8 bytes with SHA-256 and PKCS#1 v1.5
        // padding. The tampered variant changes the edition after signing, so the payload no
        // longer matches the signature.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        using var rsa = RSA.Create(2048);
        var signature = rsa.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (tamper)
        {
            payloadBytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payloadBytes).Replace("\"Pro\"", "\"Ent\""));
        }

        // A key is the base64 payload, a dot, then the base64 signature. Foreign keys get the
        // signature message rather than the format message, which shows that the CRLF after the
        // dot is accepted.
        return Convert.ToBase64String(payloadBytes) + ".\r\n" + Convert.ToBase64String(signature);
    }

    [Theory]
    [InlineData("absent")]
    [InlineData("blank")]
    public void Missing_or_blank_license_file_is_the_free_edition(string state)
    {
        using var temp = new TempDirectory();
        var path = temp.File("license.key");
        if (state == "blank")
        {
            File.WriteAllText(path, "  \r\n");
        }

        var result = _service.LoadAndValidate(path);

        // A whitespace-only file counts as no license and gives the same result as a missing file.
        Assert.Equal(("Free", false, false), (result.Status, result.IsValid, result.IsPro));
        Assert.Equal("No license installed.", result.Message);
    }

    [Theory]
    [InlineData(" \n ", "License key is empty. Paste the key you received.")]
    [InlineData("QUJD", "License key format is invalid. Paste the whole key you received.")]
    [InlineData("QUJD.QUJD.QUJD", "License key format is invalid. Paste the whole key you received.")]
    [InlineData("not-base64.QUJD", "License key format is invalid. Paste the whole key you received.")]
    [InlineData("foreign", "License key signature is invalid. Paste the key exactly as you received it.")]
    [InlineData("tampered", "License key signature is invalid. Paste the key exactly as you received it.")]
    public void Keys_that_do_not_verify_are_invalid_and_not_installed(string key, string message)
    {
        using var temp = new TempDirectory();
        var path = Path.Combine(temp.Path, "sub", "license.key");

        // The target sits in a 'sub' folder that does not exist. The file must still be absent
        // afterwards, so a rejected key writes nothing.
        var result = _service.Install(path, key switch
        {
            "foreign" => ForeignSignedKey(false),
            "tampered" => ForeignSignedKey(true),
            _ => key
        });

        Assert.Equal(("Invalid", false, false), (result.Status, result.IsValid, result.IsPro));
        Assert.Equal(message, result.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Installed_file_with_a_foreign_key_is_invalid_and_an_invalid_install_keeps_it()
    {
        using var temp = new TempDirectory();
        var path = temp.File("license.key");
        var foreign = ForeignSignedKey(false);
        File.WriteAllText(path, foreign);

        // A failed install must leave the existing file byte for byte unchanged, and loading that
        // file must still reject its signature.
        var install = _service.Install(path, "QUJD.QUJD");
        var loaded = _service.LoadAndValidate(path);

        Assert.False(install.IsValid);
        Assert.Equal(foreign, File.ReadAllText(path));
        Assert.Equal("Invalid", loaded.Status);
        Assert.Equal("License key signature is invalid. Paste the key exactly as you received it.", loaded.Message);
    }

    [Fact]
    public void Remove_deletes_the_license_file()
    {
        using var temp = new TempDirectory();
        var path = temp.File("license.key");
        File.WriteAllText(path, "QUJD.QUJD");

        _service.Remove(path);

        Assert.False(File.Exists(path));
        // After removal, the path reads as the free edition, like a license that was never
        // installed.
        Assert.Equal("Free", _service.LoadAndValidate(path).Status);
    }
}
