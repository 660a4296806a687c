// Stand-in for Unity's Unity.Networking.Transport.NetworkSettingsExt (pipeline stage parameters), written from
// 003's callers (UtpTransport.cs). 002's UdpTransport sizes its fragments and resends by itself, so the values
// are only accepted.
namespace Unity.Networking.Transport
{
    public static class NetworkSettingsExt
    {
        public static ref NetworkSettings WithFragmentationStageParameters(ref this NetworkSettings settings, int payloadCapacity = 4096)
        {
            return ref settings;
        }

        public static ref NetworkSettings WithReliableStageParameters(ref this NetworkSettings settings, int windowSize = 32, int minimumResendTime = 64, int maximumResendTime = 200)
        {
            return ref settings;
        }
    }
}
