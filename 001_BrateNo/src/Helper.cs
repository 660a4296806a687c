/*
 * Draws a camera-facing overlay mesh along LineRenderer cords and around tracked ball transforms.
 * In each LateUpdate, while Level is above zero and a main camera exists, the overlay clears its
 * painter's buffers and hands it the camera frame. It then walks the strands: a cord is laid as a
 * polyline and passed to the subclass's LayCord, and a ball gets a smoothed velocity before
 * LayBall. Everything the painter added to its vertex, colour, UV and triangle lists is uploaded
 * into one dynamic mesh and drawn on the object's layer. The painter's Light, Spot and Band read
 * arrays that Lay fills, so Lay must run first for each cord.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrateNo
{
	/// <summary>
	/// Subclasses register strands through AddCord and AddBall, and supply the painter and material
	/// that every frame draws with.
	/// </summary>
	public abstract class RopeOverlay : MonoBehaviour
	{
		public int Level;
		public bool Fused;

		/// <summary>
		/// A per-instance random value in [0,1]; Frame turns it into the painter's integer key.
		/// </summary>
		protected float seed;

		/// <summary>
		/// Each strand holds either a Line (cord) or a Ball; AddCord and AddBall each fill only one
		/// of the two, and Build tests Line first.
		/// </summary>
		protected sealed class Strand
		{
			public LineRenderer Line;
			public bool Whole;

			public Transform Ball;
			public float Radius;
			/// <summary>
			/// Zero means no width has been captured yet. Cord stores the first widthMultiplier it
			/// sees, and later widths are measured against it as a fade.
			/// </summary>
			public float BaseWidth;

			public float Shed;
			public float Shed2;
			public float Shed3;

			/// <summary>
			/// Last, Vel and HasLast are the ball's previous position, smoothed velocity, and
			/// whether Last is valid for the next frame.
			/// </summary>
			public Vector3 Last;
			public Vector3 Vel;
			public bool HasLast;

			public float Scale = 1f;
		}

		protected readonly List<Strand> strands = new List<Strand>(3);

		// Restarted by Catch().
		protected float age = 99f;

		protected abstract RopeOverlayPainter Painter { get; }
		protected abstract Material Mat { get; }

		private Mesh mesh;

		/// <summary>
		/// A null line is ignored, so the strand count can be lower than the number of calls.
		/// </summary>
		protected void AddCord(LineRenderer line, bool whole, float scale)
		{
			if (line != null) strands.Add(new Strand { Line = line, Whole = whole, Scale = scale });
		}

		protected void AddBall(Transform ball, float radius, float scale)
		{
			if (ball != null) strands.Add(new Strand { Ball = ball, Radius = radius, Scale = scale });
		}

		/// <summary>
		/// A level of zero or below only stops drawing, since LateUpdate checks Level; it does not
		/// call Catch.
		/// </summary>
		public void Set(int level, bool fused = false)
		{
			Level = level;
			Fused = fused;
			if (level > 0) Catch();
		}

		/// <summary>
		/// Clearing HasLast makes ball velocities restart from zero. Zeroing BaseWidth makes the
		/// next Cord recapture the width that fades are measured against.
		/// </summary>
		public void Catch()
		{
			age = 0f;
			foreach (Strand s in strands)
			{
				s.HasLast = false;
				s.BaseWidth = 0f;
			}
		}

		protected virtual void Awake()
		{
			seed = UnityEngine.Random.value;
		}

		protected abstract void Look();
		protected abstract void LayCord(Strand s, float fade, float dt);
		protected abstract void LayBall(Strand s, Vector3 c, float r, float dt);

		protected virtual void Extras(float dt) { }

		/// <summary>
		/// The pixel array must hold exactly Wide × rows × Row texels; for example, rows = 4 gives
		/// a 64×128 texture. U repeats so cord patterns can tile along their length, and V clamps
		/// so rows do not wrap. Apply(false, true) uploads the texture without mipmaps and drops
		/// the CPU-side copy.
		/// </summary>
		protected static Texture2D MakeAtlas(string name, Color32[] px, int rows)
		{
			var tex = new Texture2D(RopeOverlayPainter.Wide, rows * RopeOverlayPainter.Row, TextureFormat.RGBA32, false)
			{ name = name, filterMode = FilterMode.Bilinear, wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp };
			tex.SetPixels32(px);
			tex.Apply(false, true);
			return tex;
		}

		protected static Material MakeMaterial(string name, Texture2D atlas, int queue)
		{
			Shader shader = Shader.Find("Sprites/Default");
			// If the Sprites/Default shader cannot be found, a new material is built from the one
			// Prims.UnlitMat returns.
			var mat = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
			mat.name = name;
			mat.mainTexture = atlas;
			mat.renderQueue = queue;
			return mat;
		}

		private void OnDestroy()
		{
			if (mesh != null) Destroy(mesh);
		}

		private void LateUpdate()
		{
			// The early returns skip the age update as well, so age only advances on frames that
			// draw.
			if (Level <= 0 || strands.Count == 0) return;

			// No camera, no overlay.
			Camera cam = Camera.main;
			if (cam == null) return;

			age += Time.deltaTime;
			// On layer 31 the whole build runs inside the scope returned by AttackFx.Begin(),
			// which is disposed as soon as Build returns.
			if (gameObject.layer == 31)
				using (AttackFx.Begin()) Build(cam);
			else Build(cam);
		}

		private void Build(Camera cam)
		{
			RopeOverlayPainter painter = Painter;
			Transform camT = cam.transform;
			// Clear must come before Frame and the strand loop, because the painter's lists
			// collect the geometry of every strand for this frame.
			painter.Clear();
			painter.Frame(camT.position, camT.right, camT.up, camT.forward, Time.time, seed);
			Look();

			float dt = Time.deltaTime;
			foreach (Strand s in strands)
			{
				if (s.Line != null)
				{
					// Hidden or inactive cords are skipped.
					if (s.Line.enabled && s.Line.gameObject.activeInHierarchy) Cord(s, dt);
				}
				else if (s.Ball != null) Ball(s, dt);
			}
			Extras(dt);

			// With nothing laid, nothing is drawn this frame, although the mesh keeps last frame's
			// data.
			if (painter.Verts.Count == 0) return;
			if (mesh == null) { mesh = new Mesh { name = GetType().Name }; mesh.MarkDynamic(); }
			mesh.Clear();
			mesh.SetVertices(painter.Verts);
			mesh.SetColors(painter.Colors);
			mesh.SetUVs(0, painter.Uvs);
			// The painter writes world-space positions, so the mesh is drawn with an identity
			// matrix. SetTriangles recalculates the bounds, and DrawMesh is told not to cast or
			// receive shadows.
			mesh.SetTriangles(painter.Tris, 0, true);
			Graphics.DrawMesh(mesh, Matrix4x4.identity, Mat, gameObject.layer, null, 0, null, false, false);
		}

		/// <summary>
		/// One array shared by every overlay. It has MaxPoints + 1 slots so a looped line can
		/// append its first point after 40 read points.
		/// </summary>
		private static readonly Vector3[] scratch = new Vector3[RopeOverlayPainter.MaxPoints + 1];

		private void Cord(Strand s, float dt)
		{
			LineRenderer line = s.Line;
			int n = Mathf.Min(line.positionCount, RopeOverlayPainter.MaxPoints);
			if (n < 2) return;
			line.GetPositions(scratch);
			// For a looped line of 40 points, n becomes 41, which is still within what Lay
			// accepts.
			if (line.loop) scratch[n++] = scratch[0];

			float w = line.widthMultiplier;
			if (s.BaseWidth <= 0f) s.BaseWidth = Mathf.Max(0.001f, w);
			// Example: if the base width is 0.1 and the current width is 0.05, fade is 0.5. A cord
			// is skipped below 2% of its base width, and a width above the base clamps fade to 1.
			float fade = Mathf.Clamp01(w / s.BaseWidth);
			if (fade < 0.02f || !Painter.Lay(scratch, n, w)) return;

			LayCord(s, fade, dt);
		}

		private void Ball(Strand s, float dt)
		{
			Transform b = s.Ball;
			// The radius follows the absolute x of the world scale. A hidden or tiny ball clears
			// HasLast, so its velocity starts from zero when it returns.
			float r = s.Radius * Mathf.Abs(b.lossyScale.x);
			if (!b.gameObject.activeInHierarchy || r < 0.02f) { s.HasLast = false; return; }

			// World velocity from the ball's own movement.
			Vector3 p = b.position;
			if (!s.HasLast) s.Vel = Vector3.zero;
			else if (dt > 0f)
				s.Vel = Vector3.Lerp(s.Vel, Vector3.ClampMagnitude((p - s.Last) / dt, 40f), 1f - Mathf.Exp(-dt * 14f));
			s.Last = p;
			s.HasLast = true;

			LayBall(s, p, r, dt);
		}

		protected static float Smooth(float a, float b, float x) { return RopeOverlayPainter.Smooth(a, b, x); }
	}

	// The geometry and drawing half of RopeOverlay.
	public abstract class RopeOverlayPainter
	{
		// Each atlas row is 32 pixels tall and 64 wide.
		public const int Row = 32;
		public const int Wide = 64;
		/// <summary>
		/// The most points read from a LineRenderer; the per-point arrays carry one extra slot for
		/// a loop's closing point.
		/// </summary>
		public const int MaxPoints = 40;

		/// <summary>
		/// Used both as a distance in metres in Light's start ramp and as the minimum live value
		/// that Spot accepts.
		/// </summary>
		public const float HandClear = 0.3f;

		protected int n;
		protected float half;
		protected float length;
		protected Vector3 eye, camRight, camUp, camForward;
		protected float time;
		protected int key;

		/// <summary>
		/// These lists collect geometry for all strands in a frame until the next Clear; new
		/// geometry is added with Pair and Stitch.
		/// </summary>
		public readonly List<Vector3> Verts = new List<Vector3>(1024);
		public readonly List<Color32> Colors = new List<Color32>(1024);
		public readonly List<Vector2> Uvs = new List<Vector2>(1024);
		public readonly List<int> Tris = new List<int>(2048);
		protected readonly Vector3[] pts = new Vector3[MaxPoints + 1];
		protected readonly Vector3[] across = new Vector3[MaxPoints + 1];
		protected readonly Vector3[] upward = new Vector3[MaxPoints + 1];
		protected readonly float[] along = new float[MaxPoints + 1];
		protected readonly float[] live = new float[MaxPoints + 1];
		protected readonly float[] alpha = new float[MaxPoints + 1];

		// The live strength integrated along the cord, set by Light().
		public float Lit { get; protected set; }

		/// <summary>
		/// The atlas height in rows, which V uses to normalise the v coordinate.
		/// </summary>
		protected abstract int Rows { get; }

		public static Color32 Col(Color c, float a) { return new Color(c.r, c.g, c.b, Mathf.Clamp01(a)); }

		public void Clear()
		{
			Verts.Clear();
			Colors.Clear();
			Uvs.Clear();
			Tris.Clear();
		}

		public void Frame(Vector3 eye, Vector3 right, Vector3 up, Vector3 forward, float time, float seed)
		{
			this.eye = eye;
			camRight = right;
			camUp = up;
			camForward = forward;
			this.time = time;
			// For example, seed 0.5 gives key 4986.
			key = Mathf.FloorToInt(seed * 9973f);
		}

		// False when the polyline is unusable (callers skip it).
		public bool Lay(Vector3[] points, int count, float width)
		{
			n = Mathf.Min(count, MaxPoints + 1);
			if (n < 2) return false;
			Array.Copy(points, pts, n);
			half = width * 0.5f;
			along[0] = 0f;
			// along holds the cumulative distance. Points (0,0,0), (1,0,0) and (1,2,0) give along
			// values of 0, 1 and 3, and a length of 3; a cord shorter than 0.05 is rejected.
			for (int i = 1; i < n; i++) along[i] = along[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
			length = along[n - 1];
			if (length < 0.05f) return false;

			// Facing: across the width toward the camera, and an up held to the camera's up.
			for (int i = 0; i < n; i++)
			{
				// Crossing the local tangent (one-sided at the ends) with the direction to the eye
				// gives a vector perpendicular to both, so the width faces the camera. A
				// degenerate result falls back to the camera's up.
				Vector3 f = Vector3.Cross(pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)], eye - pts[i]);
				f = f.sqrMagnitude > 1e-10f ? f.normalized : camUp;
				// across keeps the same side as the previous point so the strip does not twist.
				// upward is instead flipped toward the camera's up.
				across[i] = (i > 0 && Vector3.Dot(f, across[i - 1]) < 0f) ? -f : f;
				upward[i] = Vector3.Dot(f, camUp) < 0f ? -f : f;
			}
			return true;
		}

		protected void Light(float front, bool whole, float fade)
		{
			Lit = 0f;
			for (int i = 0; i < n; i++)
			{
				// Smooth's edges are reversed, so points before the front read 1 and points after
				// it read 0. With front 0.5, t = 0.4 gives 1, t = 0.5 gives 0.5 and t = 0.6 gives
				// 0. The end ramp works in metres from the first point, not as a fraction.
				float a = front >= 1f ? 1f : Smooth(front + 0.05f, front - 0.05f, along[i] / length);
				if (!whole) a *= Smooth(0.04f, HandClear, along[i]);
				live[i] = a * fade;
				if (i > 0) Lit += (along[i] - along[i - 1]) * (live[i] + live[i - 1]) * 0.5f; // trapezoid
			}
		}

		// A point on the cord and which way is up there.
		// False where the cord is dark.
		public bool Spot(float r1, float r2, out Vector3 at, out Vector3 up)
		{
			// r1 picks a segment and r2 a point inside it. With n = 5 and r1 = 0.6, s = 2, giving
			// a point between pts[2] and pts[3].
			int s = Mathf.Clamp((int)(r1 * (n - 1)), 0, n - 2);
			if (n < 2 || live[s] < HandClear) { at = up = default; return false; }
			at = Vector3.Lerp(pts[s], pts[s + 1], r2);
			up = upward[s];
			return true;
		}

		protected void Band(float width, int row, float uPerMetre, float uShift, Color color, float[] a)
		{
			int start = Verts.Count;
			for (int i = 0; i < n; i++)
			{
				Vector3 d = across[i] * (width * 0.5f);
				Color32 c = Col(color, color.a * a[i]);
				// u grows with distance, so the repeating texture tiles every 1/uPerMetre metres;
				// a must hold n values.
				Pair(pts[i] - d, pts[i] + d, along[i] * uPerMetre + uShift, row, c, c);
			}
			Stitch(start, n);
		}

		protected void Ribbon(Vector3[] p, float[] a, int count, float width, int row, Color color)
		{
			if (count < 2) return;
			int start = Verts.Count;
			Vector3 held = camUp;
			for (int i = 0; i < count; i++)
			{
				// This computes its own facing for any point list, holding the last good direction
				// as the fallback. u advances 0.5 per point rather than by distance, and a null a
				// means full alpha.
				Vector3 f = Vector3.Cross(p[Mathf.Min(i + 1, count - 1)] - p[Mathf.Max(i - 1, 0)], eye - p[i]);
				f = f.sqrMagnitude > 1e-12f ? f.normalized : held;
				if (i > 0 && Vector3.Dot(f, held) < 0f) f = -f;
				held = f;
				Color32 c = Col(color, color.a * (a != null ? a[i] : 1f));
				Pair(p[i] - f * (width * 0.5f), p[i] + f * (width * 0.5f), i * 0.5f, row, c, c);
			}
			Stitch(start, count);
		}

		// A quad facing the camera, turned by angle.
		protected void Sprite(Vector3 c, float w, float h, float angle, int row, Color32 col, bool flip = false)
		{
			float cs = Mathf.Cos(angle), sn = Mathf.Sin(angle);
			Vector3 across = (camRight * cs + camUp * sn) * (w * 0.5f);
			Vector3 up = (camUp * cs - camRight * sn) * (h * 0.5f);
			// U is inset to 0.02–0.98 so bilinear sampling stays off the wrapping edge; flip
			// mirrors it.
			float lo = flip ? 0.98f : 0.02f, hi = flip ? 0.02f : 0.98f;
			int start = Verts.Count;
			Pair(c - across - up, c - across + up, lo, row, col, col);
			Pair(c + across - up, c + across + up, hi, row, col, col);
			Stitch(start, 2);
		}

		// A straight pair along a direction in space, facing the camera as well as may be.
		protected void Beam(Vector3 from, Vector3 dir, float length, float width, int row, Color32 col)
		{
			Vector3 side = Vector3.Cross(dir, eye - from);
			side = side.sqrMagnitude > 1e-12f ? side.normalized * (width * 0.5f) : camUp * (width * 0.5f);
			Vector3 to = from + dir * length;
			int start = Verts.Count;
			Pair(from - side, from + side, 0.02f, row, col, col);
			Pair(to - side, to + side, 0.98f, row, col, col);
			Stitch(start, 2);
		}

		/// <summary>
		/// a takes the row's bottom v and b its top v; Stitch relies on this even/odd order.
		/// </summary>
		protected void Pair(Vector3 a, Vector3 b, float u, int row, Color32 ca, Color32 cb)
		{
			Verts.Add(a); Verts.Add(b);
			Uvs.Add(new Vector2(u, V(row, 0f))); Uvs.Add(new Vector2(u, V(row, 1f)));
			Colors.Add(ca); Colors.Add(cb);
		}

		protected void Stitch(int start, int count)
		{
			// With start 0 and count 3, this adds (0,1,2), (1,3,2), (2,3,4) and (3,5,4).
			for (int i = 0; i < count - 1; i++)
			{
				int a = start + i * 2;
				Tris.Add(a); Tris.Add(a + 1); Tris.Add(a + 2);
				Tris.Add(a + 1); Tris.Add(a + 3); Tris.Add(a + 2);
			}
		}

		// v across one row, inset half a pixel from its edges.
		public float V(int row, float v) { return (row * Row + 0.5f + v * (Row - 1)) / (Rows * Row); }

		public static float Smooth(float a, float b, float x)
		{
			// When a is greater than b, the curve falls from 1 to 0.
			float t = Mathf.Clamp01((x - a) / (b - a));
			return t * t * (3f - 2f * t);
		}
		protected static float Sq(float x) { return x * x; }

		/// <summary>
		/// Counts whole ticks; for example, t = 1.25 at rate 4 gives 5.
		/// </summary>
		protected static int Step(float t, float rate) { return Mathf.FloorToInt(t * rate); }

		public static float Hash(int a, int b, int c)
		{
			// Integer overflow wraps, as in unchecked C#. The unsigned result divided by 2^32 lies
			// in [0,1) and is the same for the same three inputs.
			int h = a * 374761393 + b * 668265263 + c * 1442695041;
			h = (h ^ (int)((uint)h >> 13)) * 1274126177;
			return (uint)(h ^ (int)((uint)h >> 16)) / 4294967296f;
		}

		protected static float Noise(float x, int k)
		{
			int i = Mathf.FloorToInt(x);
			float f = x - i;
			f = f * f * (3f - 2f * f);
			// Smoothly blends the hashes at the integer points on either side of x, with k
			// selecting an independent stream.
			return Mathf.Lerp(Hash(i, k, 11), Hash(i + 1, k, 11), f);
		}

		protected float Surges(float at, float speed, float gap, float sharp = 10f)
		{
			// A cosine travelling along at, with period gap (at least 0.1). The negative half is
			// cut to zero and the positive half sharpened: with sharp 10, c = 0.9 gives about
			// 0.35.
			float c = Mathf.Cos((at - time * speed) / Mathf.Max(0.1f, gap) * Mathf.PI * 2f);
			return c > 0f ? Mathf.Pow(c, sharp) : 0f;
		}

		protected static Color32 White(float a) { return new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f)); }
		protected static Color32 Grey(float shade, float a)
		{
			byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(shade) * 255f);
			return new Color32(g, g, g, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
		}

		// A two-lobe cross-section: a visible core and a wide dimmer fringe. Returns the line mask.
		protected static float Line(float v, float core, float fringe, float fringeShow)
		{
			// Two bell curves centred on v = 0.5, summed and clamped; at the centre the result is
			// 1.
			return Mathf.Clamp01(Mathf.Exp(-Sq((v - 0.5f) / core)) + fringeShow * Mathf.Exp(-Sq((v - 0.5f) / fringe)));
		}

		// A soft dot falling off to its own corners: 1 at the centre, 0 at the cell edge and beyond.
		protected static float Dot(float u, float v)
		{
			// Distance from the centre, doubled, so 0.5 away reaches 0. For example, u = 0.75, v =
			// 0.5 gives 0.5^1.8, about 0.29.
			return Mathf.Pow(1f - Mathf.Min(1f, new Vector2(u - 0.5f, v - 0.5f).magnitude * 2f), 1.8f);
		}
	}
}
