/*
 * Root of the JSON configuration file. Server settings and the zone list are both created
 * non-null, so a fresh instance works as the default config.
 */
namespace DnsServerSentinel.Configuration.Models;

public class DnsServerConfig
{
    public ServerSettings ServerSettings { get; set; }
    public List<DnsZoneConfig> Zones { get; set; }

    public DnsServerConfig()
    {
        ServerSettings = new ServerSettings();
        Zones = new List<DnsZoneConfig>();
    }
}
