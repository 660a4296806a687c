/*
 * Runs pooled enemy arrows. Fire takes one from a lazily built pool, sets its velocity and
 * six-second flight time, and reports the shot to CoopWorld. Each Update moves the arrow one
 * frame's segment: a valid player near that segment is hurt and the arrow goes back to the pool,
 * and otherwise a linecast into non-player geometry sticks it there for six seconds. OnEnable and
 * OnDisable keep count and Live in step with active arrows, and Fire checks count against
 * MaxArrows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {
	/// <summary>
	/// Arrow loosed by archers: flies in a straight line, hurts the first player it passes close to and
	/// sticks in solid geometry for a few seconds before going back to the pool. Every shot is also
	/// reported to the co-op world.</summary>
	public sealed class ArrowProjectile : MonoBehaviour {
		const int MaxArrows = 24;                 // live at once, bounding the archer swarm
		static readonly Color Shaft = new Color(0.62f, 0.46f, 0.32f);
		static readonly Color Teal = new Color(0.21f, 0.95f, 0.92f);
		static ComponentPool<ArrowProjectile> pool;
		/// <summary>
		/// Rises in OnEnable and falls in OnDisable, so it counts enabled arrows rather than pooled
		/// ones.
		/// </summary>
		static int count;
		public static readonly List<ArrowProjectile> Live = new List<ArrowProjectile>();

		Vector3 velocity;
		float remaining, damage, stuckTime;
		bool stuck;
		Enemy owner;
		/// <summary>
		/// Shooter's Life at firing; a hit is credited to owner only while it still matches, so a
		/// recycled enemy gets no credit.
		/// </summary>
		int lifeId;
		TrailRenderer trail;
		public Vector3 Velocity => stuck ? Vector3.zero : velocity;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() { pool = null; count = 0; Live.Clear(); }

		public static void Fire(Enemy source, Vector3 position, Vector3 direction, float damage, float speed = 27f) {
			if (count >= MaxArrows) return;   // refuse the shot once the cap is reached
			pool ??= new ComponentPool<ArrowProjectile>(Create);
			var arrow = pool.Get();
			arrow.owner = source;
			// A null source leaves lifeId 0 and owner null, so its hits are never credited.
			arrow.lifeId = source != null ? source.Life : 0;
			arrow.damage = damage;
			// At the default 27 units per second and 60 fps, an arrow covers 0.45 units a frame.
			arrow.velocity = direction.normalized * speed;
			arrow.remaining = 6f;
			arrow.stuck = false;
			arrow.transform.position = position;
			arrow.transform.rotation = Quaternion.LookRotation(direction);
			if (arrow.trail != null) {
				// Clear drops trail points from the pooled arrow's previous flight so no streak is
				// drawn from its old spot.
				arrow.trail.Clear();
				arrow.trail.emitting = true;
			}
			CoopWorld.Shot(CoopWorld.ShotKind.Arrow, position, arrow.velocity, arrow.remaining);
		}

		static ArrowProjectile Create() {
			var parent = StageDirector.Current != null ? StageDirector.Current.transform : World.Root;
			var root = new GameObject("Archer arrow");
			root.transform.SetParent(parent, false);
			// Built along +z, matching Fire's Quaternion.LookRotation(direction)
			Part(root.transform, new Vector3(0f, 0f, 0f), new Vector3(0.07f, 0.07f, 1f), Shaft, false);
			Part(root.transform, new Vector3(0f, 0f, 0.56f), new Vector3(0.17f, 0.17f, 0.22f), Teal, true);
			Part(root.transform, new Vector3(0f, 0f, 0.7f), new Vector3(0.08f, 0.08f, 0.12f), Teal, true);
			Part(root.transform, new Vector3(0f, 0f, -0.42f), new Vector3(0.26f, 0.03f, 0.2f), Teal, true);
			Part(root.transform, new Vector3(0f, 0f, -0.42f), new Vector3(0.03f, 0.26f, 0.2f), Teal, true);
			var arrow = root.AddComponent<ArrowProjectile>();
			arrow.trail = root.AddComponent<TrailRenderer>();
			arrow.trail.sharedMaterial = Prims.GlowMat(Teal);
			arrow.trail.time = 0.35f;
			arrow.trail.startWidth = 0.14f;
			arrow.trail.endWidth = 0f;
			arrow.trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			arrow.trail.receiveShadows = false;
			// Left inactive, so it joins count and Live only once enabled.
			root.SetActive(false);
			return arrow;
		}

		static void Part(Transform parent, Vector3 at, Vector3 size, Color c, bool glow) {
			var part = Prims.Make(PrimitiveType.Cube, c, parent, "Arrow part", false, glow);
			part.transform.localPosition = at;
			part.transform.localScale = size;
		}

		void OnEnable() { count++; Live.Add(this); }
		void OnDisable() { count = Mathf.Max(0, count - 1); owner = null; Live.Remove(this); }

		void Update() {
			var world = GameManager.Instance;
			if (world == null || !world.WorldActive) return;
			float time = Time.deltaTime;
			if (time <= 0f) return;             // paused
			if (stuck) {
				stuckTime -= time;
				if (stuckTime <= 0f) pool.Release(this);
				return;
			}
			// An arrow that hits nothing is released after six seconds of flight.
			if ((remaining -= time) <= 0f) { pool.Release(this); return; }
			var from = transform.position;
			var to = from + velocity * time;
			// Players are tested before geometry, so a player near this step's segment is hit even
			// if a wall also lies on it.
			foreach (var player in PlayerTargets.All) {
				if (!player.Valid) continue;
				// The 0.5 padding widens each player's hit radius, so near misses still land.
				float radius = player.HitRadius + 0.5f;
				if (SegmentDistance(from, to, player.Position) >= radius) continue;
				// credit the shooter only if it is still the same living enemy
				player.Hurt(damage, owner != null && owner.IsAlive && owner.Life == lifeId ? owner : null);
				Fx.Burst(FxKind.Spark, player.Position, Teal, 7, 5f, 0.18f, 0.3f, 0.2f);
				Sfx.Play(SfxId.Thwack, 0.5f, Random.Range(1.2f, 1.4f), 0.05f);
				pool.Release(this);
				return;
			}
			if (Physics.Linecast(from, to, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
				&& hit.collider.GetComponentInParent<Player>() == null) {
				Stick(hit.point, hit.normal);
				return;
			}
			transform.position = to;
		}

		void Stick(Vector3 point, Vector3 normal) {
			stuck = true;
			stuckTime = 6f;
			// Backs off 0.28 along the flight path so the shaft sits in the surface; velocity is
			// kept, and Velocity reads zero through stuck.
			transform.position = point - velocity.normalized * 0.28f;
			if (trail != null) trail.emitting = false;
			if (Player.Instance != null) {
				// 1600 is 40 squared: impact effects and sound play only within 40 units of the
				// local player.
				if ((point - Player.Instance.Position).sqrMagnitude < 1600f) {
					Fx.Burst(FxKind.Spark, point + normal * 0.1f, Teal,
						5, 4f, 0.14f, 0.25f, 0.1f);
					Fx.Burst(FxKind.Debris, point + normal * 0.1f, new Color(0.45f, 0.43f, 0.4f), 4, 3f, 0.1f, 0.5f, 0.1f);
					Sfx.Play(SfxId.Thwack, 0.22f, Random.Range(0.9f, 1.1f), 0.08f);
				}
			}
		}

		/// <summary>
		/// Projects point onto the segment with t clamped to 0..1: from (0,0,0) to (0,0,1) and
		/// point (0,1,2) give t = 2, clamped to 1, distance √2 ≈ 1.41; a zero-length segment
		/// measures from from.
		/// </summary>
		static float SegmentDistance(Vector3 from, Vector3 to, Vector3 point) {
			var segment = to - from;
			float lengthSq = segment.sqrMagnitude;
			float t = lengthSq > 0.0001f ? Mathf.Clamp01(Vector3.Dot(point - from, segment) / lengthSq) : 0f;
			return Vector3.Distance(point, from + segment * t);
		}
	}
}
