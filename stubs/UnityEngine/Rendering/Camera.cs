// Stand-in for Unity's Camera (with CameraClearFlags and CameraType), written from the game's callers: real
// perspective projection from fieldOfView, aspect, clip planes and the transform; Camera.main is the first enabled
// camera on an active GameObject tagged "MainCamera". Render() draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16,
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();
        private float m_Aspect;
        private bool m_AspectSet;

        public Camera()
        {
            lock (s_Cameras) s_Cameras.Add(this);
        }

        public static Camera main
        {
            get
            {
                lock (s_Cameras)
                {
                    for (int i = 0; i < s_Cameras.Count; i++)
                    {
                        var c = s_Cameras[i];
                        if (c == null)
                        {
                            // Destroyed: forget it.
                            s_Cameras.RemoveAt(i--);
                            continue;
                        }
                        var go = c.gameObject;
                        if ((object)go != null && c.enabled && go.activeInHierarchy && go.CompareTag("MainCamera")) return c;
                    }
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Follows the target (screen or texture) unless set.
        public float aspect
        {
            get
            {
                if (m_AspectSet) return m_Aspect;
                int h = pixelHeight;
                return h > 0 ? (float)pixelWidth / h : 1f;
            }
            set { m_Aspect = value; m_AspectSet = true; }
        }

        public void Render() { }

        // The point in camera space: x right, y up, z the distance in front of the camera.
        private Vector3 ToCameraSpace(Vector3 position)
        {
            var t = transform;
            return Quaternion.Inverse(t.rotation) * (position - t.position);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToCameraSpace(position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = p.x / (p.z * tanHalf * aspect);
            float y = p.y / (p.z * tanHalf);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // OpenGL-style projection from fieldOfView, aspect and the clip planes (GeometryUtility takes its planes from it).
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // World to camera space, where the camera looks down -z (camera scale is ignored).
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
        }
    }
}
