using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace BrateNo.Tests
{
    /// <summary>
    /// A test that opens game network sockets (co-op transports bind every interface) runs only where loopback is the
    /// only network that is up, as inside `unshare -n` (the README's test command); elsewhere it is skipped.
    /// </summary>
    public sealed class LoopbackOnlyFactAttribute : FactAttribute
    {
        public LoopbackOnlyFactAttribute()
        {
            bool other = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            if (other) Skip = "needs a loopback-only network namespace: run the README's test command";
        }
    }
}
