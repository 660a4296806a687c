// Stand-in for Unity's Unity.Networking.Transport.FragmentationPipelineStage; only named with typeof in
// CreatePipeline (UtpTransport.cs). 002's UdpTransport splits large reliable messages itself.
namespace Unity.Networking.Transport
{
    public struct FragmentationPipelineStage
    {
    }
}
