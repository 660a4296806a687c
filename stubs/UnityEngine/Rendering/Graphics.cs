// Stand-in for Unity's Graphics, written from the game's callers: nothing is drawn.
namespace UnityEngine
{
    public sealed class Graphics
    {
        private Graphics() { }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true,
            bool useLightProbes = true)
        {
        }
    }
}
