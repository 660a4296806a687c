// Stand-in for Unity's YieldInstruction: the base of what a coroutine may yield to the player loop.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
