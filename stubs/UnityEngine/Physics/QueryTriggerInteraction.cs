// Stand-in for Unity's QueryTriggerInteraction, written from the game's callers: whether queries hit trigger colliders.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }
}
