// Stand-in for Unity's CollisionFlags, written from the game's callers: where CharacterController.Move touched.
namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }
}
