using UnityEngine;

namespace BrateNo {
	/// <summary>
	/// Ranged behaviour for the archer enemy. Out of melee reach it spends a real draw time, eases its aim
	/// toward the nearest player, freezes that aim partway through the draw and looses an arrow if line of
	/// sight survives; losing sight or range breaks the draw. Up close it switches to a short melee swing.
	/// A post (see SetPost) keeps it from engaging targets behind its outward direction.</summary>
	public sealed class ArcherAI : MonoBehaviour {
		/// <summary>
		/// LockAt and FireAt are fractions of DrawTime: lock at about 1.23 s, release at about 1.89
		/// s.
		/// </summary>
		public const float LockAt = 0.56f;      // after this, the aim no longer follows the target
		public const float FireAt = 0.86f;      // released late at the exact aim frozen at lock
		const float DrawTime = 2.2f;
		const float AimEase = 4f;
		/// <summary>
		/// At most three archers draw at once across all instances; others wait with their cooldown
		/// spent.
		/// </summary>
		const int MaxDrawing = 3;
		public float Attack { get; private set; } = -1f; // attack progress 0..1; -1 while idle

		/// <summary>
		/// Must be decremented exactly once per increment; the counted flag tracks this instance's
		/// share.
		/// </summary>
		static int drawing;
		Enemy owner;
		public float Range = 80f, CloseRange = 7f;
		Vector3 guard;
		float cooldown;
		bool locked, fired, counted;
		public Vector3 AimPoint { get; private set; }
		public bool Melee { get; private set; }

		// Shared by all archers; reset when entering play mode without a domain reload.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() { drawing = 0; }

		public void ResetArcher(Enemy enemy) {
			Interrupt();
			owner = enemy;
			Melee = false;
			guard = Vector3.zero;
			// Random first delay keeps archers spawned together from drawing in unison.
			cooldown = Random.Range(0.8f, DrawTime);
		}

		/// <summary>Posted archers face outward once and only engage targets that are not behind the post.</summary>
		public void SetPost(Vector3 outward, float range) {
			outward.y = 0f;
			// Near-vertical or zero outward vectors leave the archer unposted rather than facing a
			// bad direction.
			guard = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.zero;
			Range = range;
			if (guard != Vector3.zero) transform.rotation = Quaternion.LookRotation(guard);
		}

		void OnDisable() { Interrupt(); }  // spawner recycle must not strand the draw counter

		public void Interrupt() {
			// Clamped at zero so an unmatched decrement can never drive the shared counter
			// negative.
			if (counted) { drawing = Mathf.Max(0, drawing - 1); counted = false; }
			Attack = -1f;
			locked = fired = false;
			// Keeps any longer cooldown already set, but always waits at least 1.5 s after an
			// interruption.
			cooldown = Mathf.Max(cooldown, 1.5f);
		}

		public void Tick(float dt) {
			if (owner == null) return;
			var target = PlayerTargets.Nearest(owner.transform.position);
			if (!target.Valid) return;

			Vector3 origin = owner.transform.position + Vector3.up * (owner.HalfHeight * 0.6f);
			Vector3 delta = target.Position - origin;
			Vector3 flat = new Vector3(delta.x, 0f, delta.z);
			float distance = flat.magnitude;
			Vector3 forward = distance > 0.01f ? flat / distance : owner.transform.forward;
			Vector3 aim = target.Position;
			float incline = Mathf.Atan2(-delta.y, Mathf.Max(0.1f, distance)) * Mathf.Rad2Deg;
			// Lean is 0 at 22 degrees down or shallower and 1 at 42 or steeper; 32 degrees gives
			// 0.5.
			lean = Mathf.Clamp01((incline - 22f) / 20f);
			// Steeper shots start the sight probe farther out, up to 0.8 + 2.2 = 3 units, so the
			// archer's own ledge doesn't block them.
			sightReach = 0.8f + lean * DrawTime;

			// Hysteresis: melee starts under 5.2 units but only ends past 8, so the mode doesn't
			// flicker at the boundary.
			bool melee = distance < (Melee ? 8f : 5.2f) && Mathf.Abs(delta.y) < 3.5f;
			if (melee != Melee) { Interrupt(); Melee = melee; cooldown = Melee ? 0.35f : 1f; }

			if (Melee) {
				if (distance > 0.01f) owner.transform.rotation = Quaternion.RotateTowards(
					owner.transform.rotation, Quaternion.LookRotation(forward), 420f * dt);
				if (Attack < 0f) {
					cooldown -= dt;
					// A swing starts only within 3.4 units, but hits at up to 3.7, allowing for
					// the target moving during the swing.
					if (cooldown <= 0f && distance < 3.4f) {
						Attack = 0f; fired = false;
						PlayNear(SfxId.Whoosh, 0.25f, 0.7f);
					}
				} else {
					// A swing lasts 0.9 s; the hit lands at 0.58 of it, about 0.52 s in.
					Attack += dt / 0.9f;
					if (!fired && Attack >= 0.58f) {
						fired = true;
						if (distance < 3.7f && Mathf.Abs(delta.y) < 3f) target.Hurt(owner.Damage * 0.9f, owner);
						PlayNear(SfxId.Clang, 0.4f, 1.1f);
					}
					if (Attack >= 1f) {
						Attack = -1f; fired = false; cooldown = 0.55f;
					}
				}
				return;
			}

			bool facing = guard == Vector3.zero || distance < CloseRange
				|| Vector3.Dot(forward, guard) > -0.1f;   // past the post's side plane
			bool poised = distance < Range && Mathf.Abs(delta.y) < 50f && facing;

			if (!locked) {
				Vector3 turn = poised ? forward
					: guard != Vector3.zero ? guard : owner.transform.forward;
				float rate = Attack >= 0f ? 90f : 150f;   // a drawn bow turns more slowly
				if (turn.sqrMagnitude > 0.001f) owner.transform.rotation = Quaternion.RotateTowards(
					owner.transform.rotation, Quaternion.LookRotation(turn), rate * dt);
			}

			if (Attack < 0f) {
				cooldown -= dt;
				if (cooldown > 0f || !poised || drawing >= MaxDrawing) return;
				// A blocked shot retries after a short 0.25 s, rather than the full cooldown.
				if (!HasSight(origin + forward * sightReach, target.Position)) { cooldown = 0.25f; return; }
				// Plummet only triggers when the target is well below, and with a small per-frame
				// chance.
				if (lean > 0.5f && Random.value < 0.001f) {
					owner.BeginPlummet(forward);
					return;
				}
				Begin(target);
				return;
			}

			Attack += dt / DrawTime;

			if (!locked) {
				// Exponential easing is frame-rate independent: each second closes about 98
				// percent of the gap at AimEase 4.
				AimPoint = Vector3.Lerp(AimPoint, aim, 1f - Mathf.Exp(-AimEase * dt));
				if (!poised || !HasSight(origin + forward * sightReach, target.Position)) {
					Interrupt(); cooldown = 1.2f; return;
				}
				// After lock the aim stays frozen, so a target that moves late in the draw can
				// dodge the shot.
				if (Attack >= LockAt) {
					locked = true;
					Fx.Burst(FxKind.Spark, Origin(), new Color(1f, 0.32f, 0.22f), 4, 1.5f, 0.1f, 0.2f, 0.05f);
					PlayNear(SfxId.Ding, 0.28f, 1.9f);
				}
			}

			if (!fired && Attack >= FireAt) {
				fired = true;
				Loose();
			}

			if (Attack >= 1f) {
				Interrupt();
				cooldown = Random.Range(2.8f, 4.2f);
			}
		}

		void Begin(PlayerTarget player) {
			Attack = 0f; locked = fired = false;
			AimPoint = player.Position;
			if (!counted) { counted = true; drawing++; }
			PlayNear(SfxId.Skitter, 0.3f, 0.6f);
		}

		Vector3 Origin() {
			Vector3 eye = owner.transform.position + Vector3.up * (owner.HalfHeight * 0.6f);
			// shooting down a slope: release out past the body and a little higher
			if (lean > 0.05f) return eye + owner.transform.forward * sightReach + Vector3.up * 0.3f;
			// tower archers shoot from their marked hand when it is near the body
			if (owner.Species is TowerArcher tower && owner.Body != null) {
				var muzzle = tower.Muzzle(owner.Body);
				// The hand position is used only within 3 units of the eye, guarding against a
				// misplaced muzzle.
				if ((muzzle - eye).sqrMagnitude < 9f) return muzzle;
			}
			return eye + owner.transform.forward * 0.8f;
		}

		float sightReach = 0.8f;    // how far out the occlusion probe starts, past body mass

		float lean;             // how steeply the target lies below

		void Loose() {
			Vector3 origin = Origin();
			Vector3 direction = AimPoint - origin;
			// Guards against a zero direction when the frozen aim coincides with the release
			// point.
			if (direction.sqrMagnitude < 0.01f) direction = owner.transform.forward;
			ArrowProjectile.Fire(owner, origin, direction, owner.Damage);
			PlayNear(SfxId.Whoosh, 0.45f, 1.9f);
			PlayNear(SfxId.Chain, 0.18f, DrawTime);
			Fx.Burst(FxKind.Spark, origin, new Color(0.3f, 1f, 0.95f), 6, 3f, 0.14f, 0.25f, 0.1f);
		}

		// Anything other than a player between the two points blocks the shot; triggers are ignored.
		static bool HasSight(Vector3 from, Vector3 to) =>
			!Physics.Linecast(from, to, out var hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
			|| hit.collider.GetComponentInParent<Player>() != null;

		void PlayNear(SfxId id, float volume, float pitch) {
			var player = Player.Instance;
			if (player == null) return;
			float distance = Vector3.Distance(player.Position, owner.transform.position);
			// Sounds beyond 70 units are dropped; volume fades to 35 percent at the edge.
			if (distance > 70f) return;
			Sfx.Play(id, volume * Mathf.Lerp(1f, 0.35f, distance / 70f),
				pitch * Random.Range(0.95f, 1.05f), 0.04f);
		}
	}
}
