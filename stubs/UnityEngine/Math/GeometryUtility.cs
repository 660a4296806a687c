// Stand-in for Unity's UnityEngine.GeometryUtility, written from the game's callers: view frustum planes
// (left, right, bottom, top, near, far; normals point inside) and a box-against-planes test.
using System;

namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) =>
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            Plane[] planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 r0 = worldToProjectionMatrix.GetRow(0);
            Vector4 r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2);
            Vector4 r3 = worldToProjectionMatrix.GetRow(3);
            planes[0] = FromRow(r3 + r0);
            planes[1] = FromRow(r3 - r0);
            planes[2] = FromRow(r3 + r1);
            planes[3] = FromRow(r3 - r1);
            planes[4] = FromRow(r3 + r2);
            planes[5] = FromRow(r3 - r2);
        }

        static Plane FromRow(Vector4 row)
        {
            Vector3 n = new Vector3(row.x, row.y, row.z);
            float len = n.magnitude;
            if (len < 1e-20f) return new Plane(Vector3.up, 0f);
            Plane p = new Plane();
            p.normal = n / len;
            p.distance = row.w / len;
            return p;
        }

        // False when the box lies wholly outside one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + planes[i].distance + reach < 0f) return false;
            }
            return true;
        }
    }
}
