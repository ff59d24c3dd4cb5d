/*
 * Immutable outcome of a license check, built only through the three factories so Status and the
 * flags stay consistent. Free and Invalid both report IsValid false and carry no payload; they
 * differ only in Status and message.
 */
namespace DnsServerSentinel.Configuration.Models;

public class LicenseValidationResult
{
    public bool IsValid { get; }
    public bool IsPro { get; }
    public string Status { get; }
    public string Message { get; }
    public LicensePayload Payload { get; }

    private LicenseValidationResult(bool isValid, bool isPro, string status, string message, LicensePayload payload)
    {
        IsValid = isValid;
        IsPro = isPro;
        Status = status;
        Message = message;
        Payload = payload;
    }

    public static LicenseValidationResult Free(string message = "Free edition")
    {
        return new LicenseValidationResult(false, false, "Free", message, null);
    }

    public static LicenseValidationResult Invalid(string message)
    {
        return new LicenseValidationResult(false, false, "Invalid", message, null);
    }

    public static LicenseValidationResult Valid(LicensePayload payload)
    {
        // Pro if the edition is Pro or any feature is pro, both compared case-insensitively. For
        // example, Edition "Free" with Features ["PRO"] gives IsPro true and Status "Pro";
        // otherwise Status copies Edition unchanged.
        var isPro = string.Equals(payload.Edition, "Pro", StringComparison.OrdinalIgnoreCase)
                    || payload.Features.Exists(x => string.Equals(x, "pro", StringComparison.OrdinalIgnoreCase));

        return new LicenseValidationResult(true, isPro, isPro ? "Pro" : payload.Edition, "License is valid.", payload);
    }
}
