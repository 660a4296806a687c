// Stand-in for Unity's Unity.Jobs.JobHandle, written from 003's callers (UtpTransport.cs). The stand-in's transport
// does its work at once, so there is never a job to wait for.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
    }
}
