using System.Windows;

namespace DnsServerSentinel.Admin
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
