using UnityEngine;

namespace BrateNo
{
    // The waypoint as seen while playing: a tall beam a player can walk
    // towards, the same pin the map drops, and an arrow on the screen's edge
    // when the spot is out of view. All of it is drawn with flat unlit colour
    // in the game's red. The column fades out as you near the spot, where the
    // pin and the distance take over. Reaching the spot clears the waypoint.
    [DefaultExecutionOrder(1001)]
    public sealed class WaypointBeacon : MonoBehaviour
    {
        private const float ArriveRadius = 4f;  // level-metres across: here at last
        private const float FadeFrom = 9f;      // the column fades in over this band…
        private static readonly Color PinRed = new Color(1f, 0.33f, 0.26f);

        // Whole-world geometry, in metres. The column is two stretched quads —
        // a wide soft glow under a tapering beam texture, turned to face the
        // camera every frame. The pin is the map's own icon drawn face-on at
        // the spot, bobbing up and down.
        private const float ColumnHeight = 70f;
        private const float ColumnWidth = 1.8f;
        private const float PinSize = 0.9f;
        private const float PinLift = 1.5f;

        // On-screen sizes and insets, in the HUD's normalised scale.
        private const float EdgeInset = 70f;   // keeps the arrow off the screen's edge
        private const float DiscRadius = 23f;  // the disc under the arrow and the pin

        // One column and one pin material, shared by every beacon, and the
        // beam texture built on demand. Dropped on reload.
        private static Texture2D beam;
        private static Material columnMaterial, pinMaterial;
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            beam = null;
            pinMaterial = null;
            columnMaterial = null;
        }

        private Renderer glow, core, pin;
        private MaterialPropertyBlock block;

        private Vector3 at;
        private float shown;
        private int distanceShown = -1;

        private string distanceText;
        private GUIStyle distanceStyle;

        private void LateUpdate()
        {
            var gm      = GameManager.Instance;
            var player  = Player.Instance;
            var cam     = Camera.main;
            var waypoint = MapHUD.Waypoint;

            if (gm == null || player == null || cam == null || gm.State == GameState.Transition)
            {
                Show(false);
                return;
            }

            // The player reached it: the waypoint is cleared with a click.
            if (waypoint.HasValue)
            {
                at = waypoint.Value;
                if (gm.IsPlaying && SameLevel(player.Position, at)
                    && Across(player.Position, at) <= ArriveRadius)
                {
                    MapHUD.ClearWaypoint();
                    Sfx.Play(SfxId.Click, 0.7f, 1.45f, 0.06f);
                    waypoint = null;
                }
            }

            // Easing, rather than a flag, so it fades in and out without popping.
            shown = Mathf.MoveTowards(shown, waypoint.HasValue ? 1f : 0f,
                Time.unscaledDeltaTime * (waypoint.HasValue ? 4f : 2.5f));
            // The beacon stays up while shown eases out after arrival, so the fade-out uses the
            // last at; at is never reset, which is why it is only read while shown is above zero.
            if (shown <= 0f) { Show(false); return; }
            Show(true);

            // reach is measured from the camera and sizes the geometry; span is measured from the
            // player and drives the fades and the lettered distance.
            float reach = Across(cam.transform.position, at);
            float span  = Across(player.Position, at);
            bool sameLevel = SameLevel(player.Position, at);

            // The column, fully with you across the level but gone by the time
            // you stand in it.
            float warm = sameLevel
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4.5f, FadeFrom, span))
                : 1f;

            // The pin keeps its own, shorter fade.
            float pinWarm = sameLevel
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 6f, span))
                : 1f;

            float now = Time.time;

            // Turned towards the camera about the vertical axis, so the beam
            // is seen face-on from every approach.
            Vector3 fwd = cam.transform.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves no horizontal forward, and LookRotation of a
            // near-zero vector has no usable direction, so a fixed one stands in.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            var face = Quaternion.LookRotation(fwd);

            // Quads are unit-sized, so a world scale is a shape in metres.
            // The column thickens with the camera's distance, so from far off
            // it stays as legible as close up instead of shrinking to a hair.
            float width = ColumnWidth * Mathf.Max(1f, reach / 60f);
            float pulse = 0.88f + 0.12f * Mathf.Sin(now * 2.2f);

            glow.transform.SetPositionAndRotation(at + Vector3.up * ColumnHeight * 0.5f, face);
            glow.transform.localScale = new Vector3(width * 2.4f, ColumnHeight, 1f);
            // The core sits lower and shorter than the glow, so it ends inside the glow's soft top
            // rather than past it.
            core.transform.SetPositionAndRotation(at + Vector3.up * ColumnHeight * 0.45f, face);
            core.transform.localScale = new Vector3(width * 0.7f, ColumnHeight * 0.9f, 1f);

            // Colours above 1 are allowed here; only alpha is clamped in Tint.
            Tint(glow, PinRed * 1.3f, 0.55f * pulse * warm * shown);
            Tint(core, Color.Lerp(PinRed, Color.white, 0.55f) * PinLift, 0.75f * pulse * warm * shown);

            // The pin grows past 18 m from the camera: at 36 m it is 0.9 × 2 = 1.8 m across.
            float size = PinSize * Mathf.Max(1f, reach / 18f);
            // Taking the camera's full rotation keeps the pin face-on to the view, unlike the
            // column, which only turns about the vertical.
            pin.transform.SetPositionAndRotation(PinAt(size, now), cam.transform.rotation);
            pin.transform.localScale = new Vector3(size, size, 1f);
            Tint(pin, PinRed, pinWarm * shown);
        }

        private Vector3 PinAt(float size, float t)
        {
            // The pin's base floats PinLift above the spot, bobbing 0.2 m either way, and half its
            // size is added so it grows upward, never sinking into the ground.
            return at + Vector3.up * (PinLift + 0.2f * Mathf.Sin(t * 2.6f) + size * 0.5f);
        }

        private void OnGUI()
        {
            // Only Repaint draws; layout and input events would run this work again for nothing.
            if (Event.current.type != EventType.Repaint || shown <= 0.01f) return;

            var gm     = GameManager.Instance;
            var player = Player.Instance;
            var cam    = Camera.main;
            if (gm == null || player == null || cam == null || !gm.IsPlaying
                || MapHUD.Showing || GameInput.StatsHeld || BuildMoments.Cinematic)
            {
                return;
            }

            GUI.depth = 4;
            float w = UIKit.Begin(), h = 1080f;
            EnsureStyle();

            float span = Across(player.Position, at);
            int metres = Mathf.RoundToInt(span);
            // The text is rebuilt only when the rounded metre changes, so a string is not
            // allocated every frame.
            if (metres != distanceShown)
            {
                distanceShown = metres;
                distanceText = metres + " m";
            }

            // ---- where the beacon is, on screen -----------------------------
            float size = PinSize * Mathf.Max(1f, Across(cam.transform.position, at) / 18f);
            var world = PinAt(size, Time.time);
            var pos   = cam.WorldToScreenPoint(world);
            // Screen y runs up from the bottom while GUI y runs down, hence the flip; dividing by
            // UIKit.Scale puts it into the same units as w and the 1080 height.
            float u   = pos.x / UIKit.Scale, v = (Screen.height - pos.y) / UIKit.Scale;
            var inset = new Rect(EdgeInset, EdgeInset, w - 2f * EdgeInset, h - 2f * EdgeInset);

            // pos.z above zero excludes points behind the camera, whose projection can still land
            // inside the rect.
            if (pos.z > 0f && inset.Contains(new Vector2(u, v)))
            {
                // In view: the distance is lettered just above the pin.
                float warm = SameLevel(player.Position, at)
                    ? Mathf.InverseLerp(5f, FadeFrom, span) : 1f;
                warm *= shown;
                if (warm <= 0.01f) return;

                // Pixels per world metre at unit depth, taken from the vertical field of view;
                // dividing half the pin's size by the depth gives its half-height on screen.
                float screenPx = Screen.height
                    / (2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                float pixels = size * 0.5f / Mathf.Max(0.1f, pos.z) * screenPx / UIKit.Scale;

                // Just above the pin, so the number never covers the drop.
                Lettering(new Rect(u - 80f, v - pixels - 30f, 160f, 30f), distanceText, warm);
                return;
            }

            // ---- off screen: the comic arrow flying at the spot -------------
            // Where the camera should turn to see it, translated into screen
            // space: a target behind it swings the arrow round and back down the
            // nearer edge.
            var local = cam.transform.InverseTransformPoint(world);
            var dir   = new Vector2(local.x, -local.y);
            // Behind the camera the vertical component is forced downward and grows with how far
            // behind it is, so the arrow swings to the lower half of the screen.
            if (local.z < 0f) dir.y = Mathf.Abs(dir.y) - local.z * 0.5f;
            if (dir.sqrMagnitude < 1e-6f) dir = new Vector2(0f, 1f);
            dir.Normalize();

            var centre = new Vector2(w * 0.5f, h * 0.5f);
            // k is the scale that brings the direction to the first edge of the inset rect it
            // meets, so rim lies on that rect's border. A zero component is left out of the
            // choice.
            float k = Mathf.Min(
                Mathf.Abs(dir.x) > 1e-4f ? inset.width * 0.5f / Mathf.Abs(dir.x) : float.MaxValue,
                Mathf.Abs(dir.y) > 1e-4f ? inset.height * 0.5f / Mathf.Abs(dir.y) : float.MaxValue);
            var rim = centre + dir * k;

            // Unless the minimap mode is 2, the top-right corner is kept clear:
            // the arrow gives way along whichever edge it is heading for.
            if (GameSettings.MinimapMode != 2 && rim.x > w - 310f && rim.y < 450f)
            {
                // Comparing the two k terms decides which edge the direction hits first: a mostly
                // sideways direction slides down the right edge to y 450, otherwise it slides left
                // along the top to x w − 310.
                if (Mathf.Abs(dir.x) * inset.height * 0.5f > Mathf.Abs(dir.y) * inset.width * 0.5f)
                    rim.y = 450f;
                else
                    rim.x = w - 310f;
            }

            float fade    = shown;
            float breathe = 1f + 0.05f * Mathf.Sin(Time.unscaledTime * 4f);
            // Angle measured from straight up on screen, clockwise positive, since GUI y points
            // down.
            float turn    = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;

            // Drawn flat and unshadowed, a little outside the disc, pointing
            // at the spot.
            Icon(MapIcon.Arrow, rim + dir * 32f, 20f, ComicTheme.A(PinRed, fade), turn);

            // The pin's own disc, outlined, with the pin above it.
            ComicTheme.InkDisc(rim, DiscRadius * breathe, ComicTheme.A(ComicTheme.Paper, fade), 3f);
            Icon(MapIcon.Pin, rim + new Vector2(0f, -3f), 34f * breathe, ComicTheme.A(PinRed, fade));

            // The distance, below the disc unless the arrow points down.
            float label = dir.y > 0.6f
                ? rim.y - DiscRadius - 32f
                : rim.y + DiscRadius + 2f;
            Lettering(new Rect(rim.x - 80f, label, 160f, 30f), distanceText, fade);
        }

        // Horizontal distance, ignoring height.
        private static float Across(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        private static bool SameLevel(Vector3 a, Vector3 b)
        {
            var map = LevelMap.Current;
            return map == null || map.LevelOf(a) == map.LevelOf(b);
        }

        private void Lettering(Rect r, string text, float alpha)
        {
            UIKit.OutlinedBack(r, text, distanceStyle, 0f,
                ComicTheme.A(ComicTheme.Ink, alpha), 2.5f);
            UIKit.OutlinedFront(r, text, distanceStyle,
                ComicTheme.A(ComicTheme.Paper, alpha),
                default);
        }

        private static void Icon(MapIcon icon, Vector2 centre, float size, Color tint, float angle = 0f)
        {
            var r = new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size);
            var save = GUI.color;
            var matrix = GUI.matrix;
            GUI.color = tint;
            // The rotation is applied about the icon's centre and the saved matrix and colour are
            // put back, so later GUI drawing is unaffected.
            if (angle != 0f) GUI.matrix = matrix * CollectorCards.Turn(angle, centre);
            GUI.DrawTexture(r, MapIcons.Get(icon));
            GUI.matrix = matrix;
            GUI.color = save;
        }

        private void EnsureStyle()
        {
            if (distanceStyle != null) return;
            ComicTheme.EnsureStyles();
            distanceStyle = new GUIStyle(ComicTheme.Badge) { fontSize = 22 };
        }

        // ---- Geometry -------------------------------------------------------

        private void Show(bool on)
        {
            if (on && glow == null) Build();
            // Toggling all three from the glow's state relies on the parts always being switched
            // together.
            if (glow == null || glow.gameObject.activeSelf == on) return;
            glow.gameObject.SetActive(on);
            core.gameObject.SetActive(on);
            pin.gameObject.SetActive(on);
        }

        private void Build()
        {
            // Unlit, transparent materials, shared across beacons.
            if (columnMaterial == null) columnMaterial = Unlit("Waypoint Column", Beam, 3000);
            if (pinMaterial    == null) pinMaterial    = Unlit("Waypoint Pin", MapIcons.Get(MapIcon.Pin), 3001);

            // Nothing casts or receives a shadow.
            glow = Part("Waypoint Column Glow", columnMaterial);
            core = Part("Waypoint Column Core", columnMaterial);
            pin  = Part("Waypoint Pin", pinMaterial);
        }

        // One quad for each part, turned by LateUpdate every frame.
        private Renderer Part(string name, Material m)
        {
            // The quad is parented to this beacon, so the parts are destroyed and disabled with
            // it.
            var go = Prims.Make(PrimitiveType.Quad, Color.white, transform, name,
                false, false);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // Built inactive so nothing shows before the first frame knows
            // there is a waypoint.
            go.SetActive(false);
            return r;
        }

        private void Tint(Renderer r, Color c, float alpha)
        {
            // One block serves all three renderers; SetPropertyBlock takes its values at the call,
            // so reusing it after is fine.
            if (block == null) block = new MaterialPropertyBlock();
            c.a = Mathf.Clamp01(alpha);
            block.SetColor(ColorId, c);
            r.SetPropertyBlock(block);
        }

        // Sprites/Default where it is found, else Prims' own unlit material.
        private static Material Unlit(string name, Texture texture, int queue)
        {
            var shader = Shader.Find("Sprites/Default");
            var mat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            mat.name = name;
            mat.mainTexture = texture;
            mat.renderQueue = queue;
            return mat;
        }

        // ---- The beam texture: a tapering vertical ray ------------------------

        private static Texture2D Beam
        {
            get
            {
                if (beam != null) return beam;

                beam = new Texture2D(32, 128, TextureFormat.RGBA32, false) { name = "Waypoint Beam" };
                beam.wrapMode = TextureWrapMode.Clamp;
                // HideAndDontSave keeps the texture out of the scene and unloads; ResetStatics
                // drops the reference on reload.
                beam.hideFlags = HideFlags.HideAndDontSave;

                var px = new Color32[32 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        float across = (x + 0.5f) / 32f;
                        float up     = (y + 0.5f) / 128f;

                        // A hot core and a soft skirt, across the beam.
                        float d = 1f - Mathf.Abs(across * 2f - 1f);
                        float wide = 0.55f * Mathf.Pow(d, 2f) + 0.45f * Mathf.Pow(d, 10f);

                        // Tapering to nothing at the top, and out of the bottom
                        // edge so the quad's own edge never shows.
                        float rise = Mathf.SmoothStep(0f, 1f, up / 0.02f) * Mathf.Pow(1f - up, PinSize);

                        float a = Mathf.Clamp01(wide * rise);
                        px[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                }
                beam.SetPixels32(px);
                beam.Apply();
                return beam;
            }
        }
    }
}
