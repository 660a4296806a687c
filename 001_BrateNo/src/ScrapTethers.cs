using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {

	/// <summary>Every wrench saws a live beam from the staff tip to itself and never lets go. Zaps and Hexes flare them, and the biggest sticks say hello in gold just before they bonk.</summary>
	public sealed class ScrapTethers : MonoBehaviour {
		/// <summary>
		/// Nine points per beam: the two ends stay pinned to the staff tip and the blade, and the
		/// seven inside points carry sag, wave and jitter.
		/// </summary>
		private const int Points = 9;
		/// <summary>
		/// Shared scratch buffer for every tether in every instance; Lay fills it and Show copies
		/// it out right away, so it must never be held across calls.
		/// </summary>
		private static readonly Vector3[] pts = new Vector3[Points];

		private readonly List<LineRenderer> lines = new List<LineRenderer>();
		private readonly List<LineRenderer> cores = new List<LineRenderer>();
		private readonly List<Transform> roots = new List<Transform>(16);

		public TrashWizardKit Kit;
		private Material material;
		private float flare;

		/// <summary>Tells every beam their zap or hex level so they can crackle and glow along.</summary>
		public void Flare(float k) {

			// Not Set: a fresh cast should flare, never wait out a half-spent old one.
			flare = Mathf.Max(flare, k);
		}

		private void OnDestroy() {
			if (material != null) Destroy(material);
		}

		private void LateUpdate() {
			float dt = Time.deltaTime;
			// A flare of 1 fades in about a third of a second, because it drops by 3 per second.
			flare = Mathf.MoveTowards(flare, 0f, dt * 3f);
			int level = Kit != null ? Kit.FlockLevel : 0;
			// Without a flock level or a host there are no blades, so wanted stays 0 and every
			// pooled line below gets hidden.
			OrbitWeapon scraps = level > 0 && FusionHost.Instance != null ? FusionHost.Instance.Blades : null;
			CharacterRig rig = Kit != null ? Kit.ModelRig : null;
			int wanted = 0;
			if (scraps != null && rig != null && rig.StaffTip != null) {
				scraps.GetBladeRoots(roots);
				int tier = JunkLooks.Tier(level);
				Vector3 tip = rig.StaffTip.position;

				// Starting with the strongest junker: wider, brighter, and a hotter white core.
				float width = (0.022f + 0.008f * tier) * (1f + 0.6f * flare);
				Color chain = JunkLooks.Tether(tier);
				Color near = new Color(chain.r, chain.g, chain.b, Mathf.Clamp01(0.75f + 0.25f * flare));
				// The far end grows more opaque as the tier rises, from 0.35 up to 0.85 at tier 5.
				Color far = new Color(chain.r, chain.g, chain.b, 0.35f + 0.1f * tier);
				float time = Time.time;
				for (int i = 0; i < roots.Count; i++) {
					Lay(tip, roots[i].position, time, i, tier);
					Show(Line(lines, i, "Tether"), width, near, far);
					if (tier >= 5) {

						// The white core's tether: thinner, near-white, and it keeps fizzing while the chain tints.
						Color hot = Color.Lerp(chain, Color.white, 0.7f);
						Show(Line(cores, i, "Tether Core"), width * 0.4f, hot, new Color(hot.r, hot.g, hot.b, 0.4f));
					}
					wanted++;
				}
			}
			// Pooled lines are never destroyed, only disabled, so beams left over from a frame
			// with more blades disappear here.
			for (int i = wanted; i < lines.Count; i++) lines[i].enabled = false;
			// Below tier 5 every core is hidden, including those from a frame that had been at
			// tier 5.
			for (int i = JunkLooks.Tier(level) >= 5 ? wanted : 0; i < cores.Count; i++) cores[i].enabled = false;
		}

		/// <summary>Chain sag plus arc and fizz that grow with the tint, so the stronger ones look busier.</summary>
		private static void Lay(Vector3 a, Vector3 b, float t, int i, int tier) {
			Vector3 span = b - a;
			float length = span.magnitude;
			Vector3 across = Vector3.Cross(span, Vector3.up);
			// A span that is nearly vertical gives a cross product close to zero, so a fixed axis
			// takes over to keep normalizing from producing garbage.
			across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
			float fuzz = 0.015f + 0.006f * tier;
			for (int p = 0; p < Points; p++) {
				float f = p / (float)(Points - 1);
				float sag = Mathf.Sin(Mathf.PI * f);
				// Sag is 8% of the span length at the midpoint, where sin(pi*f) = 1, and zero at
				// both ends.
				Vector3 at = a + span * f + Vector3.down * (0.08f * length * sag);
				at += across * (Mathf.Sin(f * 9f - t * 10f + i * 1.3f) * 0.05f * sag);
				// The jitter skips the endpoints, so the beam always meets the staff tip and the
				// blade exactly.
				if (p > 0 && p < Points - 1) at += Random.insideUnitSphere * fuzz;
				pts[p] = at;
			}
		}

		private void Show(LineRenderer l, float width, Color near, Color far) {
			l.enabled = true;
			l.SetPositions(pts);
			l.widthMultiplier = width;
			l.startColor = near;
			l.endColor = far;
		}

		private LineRenderer Line(List<LineRenderer> pool, int i, string name) {
			// Grows the pool lazily up to index i, so Line can be asked for any index in the order
			// the loop runs.
			while (pool.Count <= i) {
				GameObject go = new GameObject(name) { layer = gameObject.layer };
				go.transform.SetParent(transform, false);
				LineRenderer l = go.AddComponent<LineRenderer>();
				l.useWorldSpace = true;
				l.positionCount = Points;
				l.textureMode = LineTextureMode.Stretch;
				l.numCapVertices = 2;
				l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				l.receiveShadows = false;
				l.sharedMaterial = Mat;
				pool.Add(l);
			}
			return pool[i];
		}

		private Material Mat {
			get {
				if (material != null) return material;
				Shader sprite = Shader.Find("Sprites/Default");
				// If Sprites/Default cannot be found, this falls back to a copy of the unlit
				// material.
				material = sprite != null ? new Material(sprite) : new Material(Prims.UnlitMat(Color.white));
				material.name = "Scrap Tether";
				material.mainTexture = BladeShapes.Beam;
				return material;
			}
		}
	}
}
