// Stand-in for Unity's Unity.Networking.Transport.ReliableSequencedPipelineStage; only named with typeof in
// CreatePipeline (UtpTransport.cs). A pipeline with it sends with 002's reliable, ordered delivery.
namespace Unity.Networking.Transport
{
    public struct ReliableSequencedPipelineStage
    {
    }
}
