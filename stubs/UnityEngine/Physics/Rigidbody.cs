// Stand-in for Unity's Rigidbody, written from the game's callers: only named as the type of
// Collider.attachedRigidbody, which is always null here (the game creates no bodies and nothing is simulated).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
    }
}
