// Stand-in for Unity's relay extension methods on NetworkSettings and NetworkDriver, written from 003's callers
// (UtpTransport.cs).
namespace Unity.Networking.Transport.Relay
{
    public static class RelayExt
    {
        public static ref NetworkSettings WithRelayParameters(ref this NetworkSettings settings, ref RelayServerData serverData, int relayConnectionTimeMS = 9000)
        {
            settings.Relay = serverData;
            settings.HasRelay = true;
            return ref settings;
        }

        public static RelayConnectionStatus GetRelayConnectionStatus(this NetworkDriver driver) => driver.RelayStatus;
    }
}
