/*
 * One zone record as entered; the constructor defaults Type to A and Ttl to 60, and ConfigMapper
 * later expands Name and Value against the zone name.
 */
namespace DnsServerSentinel.Configuration.Models;

public class DnsRecordConfig
{
    public string Name { get; set; }
    public string Type { get; set; }
    public string Value { get; set; }
    public int Ttl { get; set; }

    public DnsRecordConfig()
    {
        Name = string.Empty;
        Type = "A";
        Value = string.Empty;
        Ttl = 60;
    }
}
