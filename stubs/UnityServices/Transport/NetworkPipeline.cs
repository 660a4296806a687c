// Stand-in for Unity's Unity.Networking.Transport.NetworkPipeline, written from 003's callers (UtpTransport.cs):
// an opaque handle returned by NetworkDriver.CreatePipeline.
namespace Unity.Networking.Transport
{
    public struct NetworkPipeline
    {
        /// <summary>True when the pipeline has a ReliableSequencedPipelineStage.</summary>
        internal bool Reliable;
    }
}
