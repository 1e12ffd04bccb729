// Stand-in for Xamarin.Essentials.Connectivity: reports this machine's network interfaces
// (the loopback counts, since the servers the app talks to here are on it).
using System.Linq;
using System.Net.NetworkInformation;

namespace Xamarin.Essentials
{
  public enum NetworkAccess
  {
    Unknown,
    None,
    Local,
    ConstrainedInternet,
    Internet
  }

  public static class Connectivity
  {
    public static NetworkAccess NetworkAccess =>
      NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus != OperationalStatus.Down)
        ? NetworkAccess.Internet
        : NetworkAccess.None;
  }
}
