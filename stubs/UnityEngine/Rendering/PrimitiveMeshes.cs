// Stand-in: the meshes and default material that GameObject.CreatePrimitive uses. Not Unity API.
// Owner: the rendering area (Rendering/). The object model (Core/) calls these.
namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        // Cube 1x1x1, Sphere diameter 1, Capsule height 2, Cylinder height 2, Plane 10x10, Quad 1x1.
        internal static Mesh Get(PrimitiveType type) { return null; }
        // A non-null material on the default "Lit" shader.
        internal static Material DefaultMaterial => null;
    }
}
