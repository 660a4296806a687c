// Stand-in for Unity's MeshFilter, written from the game's callers: holds the mesh its MeshRenderer draws.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
