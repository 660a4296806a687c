/*
 * Draws a soft dark patch on the ground under each of three segments: the body and the two wings.
 * The constructor builds three child quads that share one lazily built mesh and one radial-falloff
 * texture, each with its own material whose alpha carries the darkness. Each frame, Update takes
 * the segment endpoints and a strength, switches the root on or off, and places each blob with a
 * downward raycast. Hide switches the root off.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo {
	// One printed blob per body part, each with its own centre and direction, laid on the ground below it.
	public sealed class DragonShadow {
		const float MaxDarkness = 0.50f;          // flat strength before height and fog fade it
		static Mesh quad;
		static Texture2D soft;

		public DragonShadow(Transform parent) {
			root = new GameObject("Dragon shadow");
			root.transform.SetParent(parent, false);
			var shader = Shader.Find("Sprites/Default");
			string[] names = { "Body", "Wing L", "Wing R" };
			// blobs has three slots, so names must keep exactly three entries.
			for (int i = 0; i < blobs.Length; i++) {
				var g = new GameObject(names[i]);
				g.transform.SetParent(root.transform, false);
				g.AddComponent<MeshFilter>().sharedMesh = Quad;
				var r = g.AddComponent<MeshRenderer>();
				var m = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.black));
				m.name = "Dragon shadow";
				m.mainTexture = Soft;
				// Blobs start fully transparent, so nothing shows before the first Place.
				m.color = Color.clear;
				r.sharedMaterial = m; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
				mats[i] = m; blobs[i] = g.transform;
			}
			root.SetActive(false);
		}

		public void Update(Vector3 head, Vector3 tail, Vector3 rootL, Vector3 tipL, Vector3 rootR, Vector3 tipR, float strength) {
			// Strength at or below 0.003 deactivates the whole shadow rather than drawing
			// near-invisible blobs.
			bool on = strength > 0.003f;
			if (root.activeSelf != on) root.SetActive(on);
			if (!on) return;
			// The body blob is 15 units wide and each wing blob is 22.
			Place(0, head, tail, 15f, strength);
			Place(1, rootL, tipL, 22f, strength);
			Place(2, rootR, tipR, 22f, strength);
		}

		public void Hide() { if (root.activeSelf) root.SetActive(false); }

		static Mesh Quad {
			get {
				if (quad != null) return quad;
				quad = new Mesh { name = "Dragon shadow quad" };
				// A plain one-by-one square, lying flat.
				quad.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f) };
				quad.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
				quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
				quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
				quad.bounds = new Bounds(Vector3.zero, new Vector3(1, 0.1f, 1));
				return quad;
			}
		}

		static Texture2D Soft {
			get {
				if (soft != null) return soft;
				soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Dragon shadow" };
				for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
					// d is the distance from the texture centre in units of the 32-pixel radius,
					// so the falloff argument is 0 at half radius and 1 at the rim.
					float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64, 64) * 0.5f) / 32f;
					soft.SetPixel(x, y, new Color(1, 1, 1, 1 - ProcAnim.Smooth01((d - 0.5f) / 0.5f)));
				}
				soft.Apply();
				return soft;
			}
		}

		readonly GameObject root;
		readonly Transform[] blobs = new Transform[3];
		readonly Material[] mats = new Material[3];

		void Place(int i, Vector3 a, Vector3 b, float width, float strength) {
			// The ray starts 5 units above the segment midpoint so ground slightly above it still
			// hits; the Ignore Raycast layer and triggers are skipped, and no hit within 400 units
			// blanks the blob.
			if (!Physics.Raycast((a + b) * 0.5f + Vector3.up * 5f, Vector3.down, out var hit, 400f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) { mats[i].color = Color.clear; return; }
			float height = Mathf.Max(0, (a.y + b.y) * 0.5f - hit.point.y);
			// Height fade: full up to 25 units above the ground, 0.5 at 80 units (1 - 55/110), and
			// zero from 135 units up; with strength 1 that is 0.25 alpha at 80 units.
			float a2 = strength * MaxDarkness * Mathf.Clamp01(1f - (height - 25f) / 110f);
			var cam = Camera.main;
			if (cam != null && RenderSettings.fog) {
				float t = RenderSettings.fogDensity * Vector3.Distance(cam.transform.position, hit.point);
				// This Gaussian fade uses only fog density and camera distance, whatever the fog
				// mode.
				a2 *= Mathf.Exp(-t * t);
			}
			// Higher segments cast wider blobs, from 1× on the ground to 1.5× at 120 units; at 60
			// units this gives 1.25.
			float wide = Mathf.Lerp(1, 1.5f, Mathf.Clamp01(height / 120f));
			// The segment's direction, projected onto the ground it falls on.
			var d = Vector3.ProjectOnPlane(b - a, hit.normal);
			float m = d.magnitude;
			var t2 = blobs[i];
			// The 0.3 lift keeps the quad just above the surface instead of inside it.
			t2.position = hit.point + hit.normal * 0.3f;
			// A near-vertical segment has no usable ground direction, so the blob faces world
			// forward projected onto the surface.
			t2.rotation = Quaternion.LookRotation(m > 0.01f ? d / m : Vector3.ProjectOnPlane(Vector3.forward, hit.normal).normalized, hit.normal);
			// Length is the projected segment plus 6 units of padding scaled by the widening; Y
			// scale has no effect on the flat quad.
			t2.localScale = new Vector3(width * wide, 1, m + 6f * wide);
			// The texture is white, so this colour tints it black and its alpha sets the darkness.
			mats[i].color = new Color(0, 0, 0, a2);
		}
	}
}
