// Stand-in for Unity's GameObject.CreatePrimitive: a MeshFilter with the primitive's mesh, a MeshRenderer with the
// default material, and the matching collider (Cube: BoxCollider; Sphere: SphereCollider; Capsule and Cylinder:
// CapsuleCollider; Plane and Quad: MeshCollider on the mesh). Meshes and material come from Rendering/PrimitiveMeshes.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
