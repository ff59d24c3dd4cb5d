/*
 * Start-of-authority values for one zone. ConfigMapper emits an SOA record only when
 * PrimaryNameServer or ResponsibleMailbox is non-blank, clamps negative timers to zero and
 * replaces a Ttl of zero or less with 60.
 */
namespace DnsServerSentinel.Configuration.Models;

public class SoaSettings
{
    public string PrimaryNameServer { get; set; }
    public string ResponsibleMailbox { get; set; }
    public uint Serial { get; set; }
    public int Refresh { get; set; }
    public int Retry { get; set; }
    public int Expire { get; set; }
    public int MinimumTtl { get; set; }
    public int Ttl { get; set; }

    public SoaSettings()
    {
        PrimaryNameServer = string.Empty;
        ResponsibleMailbox = string.Empty;
        Serial = 1;
        Refresh = 3600;
        Retry = 600;
        Expire = 86400;
        MinimumTtl = 60;
        Ttl = 60;
    }
}
