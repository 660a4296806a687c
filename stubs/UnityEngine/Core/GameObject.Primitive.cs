// Stand-in for Unity's GameObject.CreatePrimitive: a MeshFilter with the primitive's mesh, a MeshRenderer with the
// default material, and the matching collider (Cube: BoxCollider; Sphere: SphereCollider; Capsule and Cylinder:
// CapsuleCollider; Plane and Quad: MeshCollider on the mesh). Meshes and material come from Rendering/PrimitiveMeshes.
using System;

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
            // TEMP until Physics/ lands its collider types: by name.
            string collider;
            switch (type)
            {
                case PrimitiveType.Cube: collider = "UnityEngine.BoxCollider"; break;
                case PrimitiveType.Sphere: collider = "UnityEngine.SphereCollider"; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: collider = "UnityEngine.CapsuleCollider"; break;
                default: collider = "UnityEngine.MeshCollider"; break;
            }
            Type colliderType = typeof(GameObject).Assembly.GetType(collider);
            if (colliderType != null)
            {
                Component c = go.AddComponent(colliderType);
                if (collider == "UnityEngine.MeshCollider") colliderType.GetProperty("sharedMesh")?.SetValue(c, mesh);
            }
            return go;
        }
    }
}
