// Stand-in for Unity's MeshRenderer, written from the game's callers: draws (here: bounds only) the MeshFilter's mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        internal override bool GetLocalBounds(out Bounds local, out bool worldSpace)
        {
            worldSpace = false;
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) { local = default; return false; }
            local = mesh.bounds;
            return true;
        }
    }
}
