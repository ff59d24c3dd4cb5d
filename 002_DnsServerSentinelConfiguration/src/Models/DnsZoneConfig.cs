/*
 * One zone as configured. Soa stays null unless set, and ConfigMapper turns a filled Soa and each
 * NameServers entry into apex SOA and NS records placed before Records.
 */
namespace DnsServerSentinel.Configuration.Models;

public class DnsZoneConfig
{
    public string Name { get; set; }
    public SoaSettings Soa { get; set; }
    public List<string> NameServers { get; set; }
    public List<DnsRecordConfig> Records { get; set; }

    public DnsZoneConfig()
    {
        Name = string.Empty;
        NameServers = new List<string>();
        Records = new List<DnsRecordConfig>();
    }
}
