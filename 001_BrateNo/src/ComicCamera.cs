using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The comic panels' own camera: a copy of the main camera's lens, posed for a panel's framing
    /// around the hero (or the panel's subject), with a slight swing that alternates by the panel's
    /// sequence number so consecutive panels don't share an angle. It stays disabled; the shot
    /// enables it only while it renders.
    /// </summary>
    public static class ComicCamera
    {
        static Camera cam;

        public static Camera Pose(Camera main, Transform hero, ComicFraming framing, Vector3? subject, float height, int seq)
        {
            if (main == null) return null;
            if (cam == null)
            {
                var go = new GameObject("Comic Camera");
                Object.DontDestroyOnLoad(go);
                cam = go.AddComponent<Camera>();
                cam.enabled = false;
            }
            cam.fieldOfView = main.fieldOfView;
            cam.nearClipPlane = main.nearClipPlane;
            cam.farClipPlane = main.farClipPlane;
            cam.cullingMask = main.cullingMask;
            cam.clearFlags = main.clearFlags;
            cam.backgroundColor = main.backgroundColor;

            if (hero == null)
            {
                cam.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
                return cam;
            }

            Vector3 feet = hero.position;
            Vector3 facing = hero.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f) facing = Vector3.forward;
            facing.Normalize();
            // Even panels swing left, odd ones right: 12° to 28° off the hero's line.
            float swing = (seq % 2 == 0 ? -1f : 1f) * (12f + (seq * 7 % 17));
            Vector3 look = feet + Vector3.up * 1.2f;
            Vector3 from;
            switch (framing)
            {
                case ComicFraming.CloseUp:
                    from = feet + Quaternion.Euler(0f, swing, 0f) * facing * 2.6f + Vector3.up * 1.7f;
                    look = feet + Vector3.up * 1.5f;
                    break;
                case ComicFraming.Crowd:
                    from = feet + Quaternion.Euler(0f, 180f + swing, 0f) * facing * 9f + Vector3.up * 6f;
                    break;
                case ComicFraming.Wide:
                    from = feet + Quaternion.Euler(0f, 180f + swing, 0f) * facing * 16f + Vector3.up * 9f;
                    break;
                case ComicFraming.Heroic:
                    // Low and close in front, looking up at the hero.
                    from = feet + Quaternion.Euler(0f, swing, 0f) * facing * 3.6f + Vector3.up * 0.4f;
                    look = feet + Vector3.up * 2f;
                    break;
                case ComicFraming.Subject when subject.HasValue:
                {
                    // Over the hero's shoulder, the subject filling the far half of the frame.
                    Vector3 target = subject.Value + Vector3.up * (height * 0.5f);
                    Vector3 away = feet - subject.Value;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.01f) away = -facing;
                    away.Normalize();
                    float back = 3f + height * 0.6f;
                    from = feet + Quaternion.Euler(0f, swing * 0.5f, 0f) * away * back + Vector3.up * (1.6f + height * 0.3f);
                    look = Vector3.Lerp(look, target, 0.65f);
                    break;
                }
                default:
                    from = feet + Quaternion.Euler(0f, 180f + swing, 0f) * facing * 5.5f + Vector3.up * 2.6f;
                    break;
            }
            cam.transform.position = from;
            cam.transform.rotation = Quaternion.LookRotation(look - from, Vector3.up);
            return cam;
        }
    }
}
