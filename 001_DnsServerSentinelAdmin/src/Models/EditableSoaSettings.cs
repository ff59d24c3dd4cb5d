namespace DnsServerSentinel.Admin.Models;

/// <summary>
/// The zone's SOA values as the name-server window edits them; defaults as SoaSettings, so empty
/// names produce no SOA record.
/// </summary>
public class EditableSoaSettings
{
    public string PrimaryNameServer { get; set; } = string.Empty;
    public string ResponsibleMailbox { get; set; } = string.Empty;
    public uint Serial { get; set; } = 1;
    public int Refresh { get; set; } = 3600;
    public int Retry { get; set; } = 600;
    public int Expire { get; set; } = 86400;
    public int MinimumTtl { get; set; } = 60;
    public int Ttl { get; set; } = 60;
}
