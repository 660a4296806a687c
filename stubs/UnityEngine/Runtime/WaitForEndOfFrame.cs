// Stand-in for Unity's WaitForEndOfFrame, written from the game's callers: resumes after OnGUI, at the end of the frame.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame() { }
    }
}
