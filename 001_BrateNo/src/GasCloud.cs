using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// A pocket of gas that has gathered over a spot. A fire or shock
	/// hit on an enemy inside it sets it off. The burst then burns or
	/// shocks every enemy within its radius. Left alone, it fades after
	/// <see cref="Life"/> seconds.
	/// </summary>
	public class GasCloud : MonoBehaviour
	{
		/// <summary>Cap on live clouds; at the cap the oldest one goes</summary>
		public const int MaxClouds = 24;

		/// <summary>How long one lives unlit, in seconds</summary>
		public const float Life = 3f;

		/// <summary>Burst damage, as a share of the cloud's power</summary>
		public const float BurstShare = 1f;

		/// <summary>Range of the backdraft chain, and its delay per hop</summary>
		public const float ChainRange = 8f;
		/// <summary>
		/// Delay before each cloud the backdraft reaches goes off, so a chain of bursts ripples
		/// outward one hop at a time.
		/// </summary>
		public const float ChainDelay = 0.12f;

		public const float SelfRange = 2f;
		public const float SelfShare = 0.03f;

		/// <summary>
		/// Fired when a cloud bursts, with its centre, its radius and the
		/// element that set it off
		/// </summary>
		public static event System.Action<Vector3, float, Element> Exploded;

		static ComponentPool<GasCloud> pool;

		// Whether the enemy damage event has been subscribed to yet
		static bool listening;

		/// <summary>Live clouds, in spawn order</summary>
		public static readonly List<GasCloud> Active = new List<GasCloud>();

		/// <summary>A fire burst lights the other clouds in reach</summary>
		public static bool Backdraft;

		// A burst's damage grows with the infestation the cloud was made with
		public static bool ScalesWithInfestation;

		public static bool HurtsPlayer;

		/// <summary>
		/// Clears the static state, which would otherwise carry over
		/// between play sessions when domain reload is off
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Active.Clear();
			pool = null;
			listening = false;
			Backdraft = false;
			ScalesWithInfestation = false;
			HurtsPlayer = false;
		}

		float radius;
		// Radius the cloud was spawned with; merges are capped against it
		float baseRadius;
		float life;
		float power;
		float infestation;
		Element fuseElement;
		bool spent;

		/// <summary>Current radius</summary>
		public float Radius => radius;

		/// <summary>
		/// Is this point inside the cloud. Flat, not spherical: within
		/// the radius across the ground and 2.5 units up or down
		/// </summary>
		public bool Contains(Vector3 p)
		{
			Vector3 d = p - transform.position;
			return Mathf.Abs(d.y) < 2.5f && d.x * d.x + d.z * d.z < radius * radius;
		}

		/// <summary>
		/// Put it down. With merging on, a cloud spawned close to a live
		/// one thickens that one instead of adding another
		/// </summary>
		public static void Spawn(Vector3 at, float radius, float power, float infestation)
		{
			if (!listening)
			{
				Enemy.DamageDealt += OnHit;
				listening = true;
			}

			pool ??= new ComponentPool<GasCloud>(Create);

			if (SigilEffects.CloudsMerge)
			{
				// The first live cloud within half the combined radii grows
				foreach (var c in Active)
				{
					if (c.spent)
						continue;

					float reach = (c.radius + radius) * 0.5f;
					float d = (c.transform.position - at).sqrMagnitude;
					if (d < reach * reach)
					{
						// Grows by 35% of the newcomer's radius, capped at twice the larger of the
						// newcomer and the cloud's spawn radius: a cloud of 4 absorbing one of 4 goes
						// to 5.4, and repeated merges stop at 8.
						c.radius = Mathf.Max(c.radius, Mathf.Min(c.radius + radius * 0.35f, Mathf.Max(c.baseRadius, radius) * 2f));
						// A merge refreshes the old cloud's timer rather than stacking lifetimes.
						c.life = Life;
						c.power = Mathf.Max(c.power, power);
						return;
					}
				}
			}

			// At the cap, take the oldest - the list is in spawn order
			// and removal brings a cloud to the end - so a long fight
			// never carries more cloud than this
			if (Active.Count >= MaxClouds)
				Active[0].End();

			var c2 = pool.Get();
			c2.transform.position = at + Vector3.up * 0.6f;
			c2.radius = radius;
			c2.baseRadius = radius;
			c2.life = Life;
			c2.power = power;
			c2.infestation = Mathf.Clamp01(infestation);
			c2.spent = false;
			// Unlit; a reused cloud must not keep a fuse left over from its previous life.
			c2.fuse = -1f;
			// A pooled cloud could still be listed if it was never disabled; removing first keeps
			// it in the list once and keeps the list in spawn order.
			Active.Remove(c2); // a re-spawn re-enters at the end
			Active.Add(c2);
		}

		static GasCloud Create()
		{
			var go = new GameObject("Gas Cloud");
			go.transform.SetParent(World.Root, false);
			// Created inactive; the pool is expected to activate it on Get.
			go.SetActive(false);
			return go.AddComponent<GasCloud>();
		}

		void OnDisable() => Active.Remove(this);

		void End()
		{
			if (pool != null)
				pool.Release(this);
		}

		// A fire or shock hit on an enemy inside a cloud lights it
		static void OnHit(Enemy e, float amount, Element element, CarrierType carrier)
		{
			if (Active.Count == 0 || (element != Element.Fire && element != Element.Shock))
				return;

			var s = e.Position;
			for (int i = 0; i < Active.Count; i++)
			{
				var c = Active[i];
				// Clouds already lit keep their first fuse and element; a later hit neither
				// restarts nor changes it.
				if (c.spent || c.fuse >= 0f || !c.Contains(s))
					continue;

				// Lit with no delay, so it bursts on its next Update.
				c.Light(element, 0f);
			}
		}

		/// <summary>
		/// A spark catches it: the cloud bursts after the given delay.
		/// A cloud that is already lit or spent ignores it
		/// </summary>
		public void Light(Element element, float delay)
		{
			if (spent || fuse >= 0f)
				return;

			fuse = delay;
			fuseElement = element;
		}

		// Counts down to the burst; negative while the cloud is unlit
		float fuse = -1f;

		void Update()
		{
			float dt = Time.deltaTime;
			// Paused frames neither burn fuses nor age clouds.
			if (dt <= 0f) return;

			if (fuse >= 0f)
			{
				fuse -= dt;
				// The burst takes over from fading, so a lit cloud whose life runs out during its
				// fuse still goes off.
				if (fuse < 0f)
				{
					Burst();
					return;
				}
			}

			life -= dt;
			if (life <= 0f && fuse < 0f)
			{
				End();
				return;
			}

			if (SigilEffects.CloudsSpread)
				radius += radius * 0.3f / Life * dt;

			// One puff every eighth frame, staggered per cloud
			if ((Time.frameCount + GetHashCode() & 7) == 0)
				Fx.Burst(FxKind.Puff, transform.position + Random.insideUnitSphere * radius * 0.5f, new Color(0.6f, 0.8f, 0.3f, 0.35f), 1, 0.3f, radius * 0.8f, 0.9f, radius * 0.3f);
		}

		void Burst()
		{
			// Marked first, so a backdraft coming back to this cloud skips it.
			spent = true;
			var where = transform.position;
			// With scaling on, infestation in 0..1 raises damage up to double: power 10 at
			// infestation 0.5 deals 15.
			float dmg = power * BurstShare * (ScalesWithInfestation ? 1f + infestation : 1f);

			var nearby = AreaHits.Rent();
			EnemyRegistry.Query(where, radius, nearby, true);

			// Damage dealt inside this block is made quietly, which keeps this burst from
			// relighting clouds through OnHit.
			using (ElementContext.Quiet())
				foreach (var e in nearby)
				{
					if (!e.IsAlive)
						continue;

					if (fuseElement == Element.Fire)
						e.Ignite(dmg, 3f);
					else
						e.Charge(dmg, 4f);

					e.TakeDamage(dmg, false, (e.Position - where).normalized * 4f);
				}

			AreaHits.Return(nearby);
			var p = Player.Instance;
			if (HurtsPlayer && p != null && (p.Position - where).sqrMagnitude < SelfRange * SelfRange)
				p.Health.TakeDamage(p.Health.Max * SelfShare, null);
			Exploded?.Invoke(where, radius, fuseElement);

			var c = fuseElement == Element.Fire ? StatusTuning.BurnColor : StatusTuning.ShockColor;
			Fx.Burst(FxKind.Spark, where, c, 16, 6f, 0.2f, 0.4f, radius * 0.4f);
			Fx.Ring(where + Vector3.down * 0.5f, c, radius, 22, 0.4f);
			Sfx.Play(fuseElement == Element.Fire ? SfxId.StingFire : SfxId.StingShock, 0.35f, 0.7f, 0.06f);

			// Backdraft: a fire cloud lights the other clouds within
			// reach, each after a short delay
			if (Backdraft && fuseElement == Element.Fire)
				foreach (var o in Active)
				{
					// Lit or spent clouds are skipped inside Light itself; only this cloud and
					// spent ones are filtered here.
					if (o == this || o.spent)
						continue;

					var d = o.transform.position - where;
					if (d.sqrMagnitude < ChainRange * ChainRange)
						o.Light(Element.Fire, ChainDelay);
				}

			// Released only after the chain loop, since releasing disables the cloud and removes
			// it from Active.
			End();
		}
	}
}
