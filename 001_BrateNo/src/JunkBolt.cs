using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BrateNo {

	/// <summary>Flying tat from the junk pile chasing whatever's closest; each bonk spawns a twin for the next nearest target, up to seven junk a cast.</summary>
	public class JunkBolt : MonoBehaviour {
		private static readonly Color Steel = new Color(0.62f, 0.64f, 0.68f);
		private static readonly Color Rust = new Color(0.6f, 0.35f, 0.18f);
		private const int Tyre = 1;
		private static readonly float[] Size = { 0.13f, 0.27f, 0.15f, 0.16f, 0.11f };
		private static readonly List<Enemy> buffer = new List<Enemy>();

		public static event Action<Enemy, int, float> Bonked;

		/// <summary>
		/// Indexed in parallel with Size and with the order of variants built in Create; Tyre must
		/// stay at index 1.
		/// </summary>
		private static readonly Color[] JunkColors = {
			new Color(0.75f, 0.76f, 0.8f), // tin can - silver
			new Color(0.12f, 0.12f, 0.12f), // tyre - black
			new Color(1f, 0.88f, 0.2f), // banana - yellow
			new Color(0.45f, 0.28f, 0.15f), // boot - brown
			new Color(0.3f, 0.7f, 0.35f), // soda bottle - green
		};

		private readonly List<Transform> bits = new List<Transform>(5);
		private readonly List<GameObject> variants = new List<GameObject>();
		/// <summary>
		/// Enemies this bolt has already bonked during the current launch; they are skipped when
		/// picking the next target.
		/// </summary>
		private readonly HashSet<Enemy> hit = new HashSet<Enemy>();
		private int bitsShown;

		/// <summary>Clear the flock; OnEnable has to. Childs never get reset and a wrench's Awake hair bites on this one.</summary>
		private void ResetFlock() {
			for (int i = 0; i < bits.Count; i++) bits[i].gameObject.SetActive(false);
			bitsShown = 0;
		}

		/// <summary>The ScrapPile's flock: the tin around your head by level, bigger and faster and redder-hot as they climb.</summary>
		public void Orbit(int level) {
			int wanted = JunkLooks.Tier(level);
			while (bits.Count < wanted) bits.Add(MakeBit(bits.Count));
			for (int i = 0; i < bits.Count; i++) bits[i].gameObject.SetActive(i < wanted);
			bitsShown = wanted;
		}

		private Transform MakeBit(int k) {

			// Nuts and bolts only: a tin bit would hide under the main tin.
			Transform t = ModelKit.Pivot(transform, k % 2 == 0 ? "Nut" : "Bolt", Vector3.zero);
			if (k % 2 == 0) {
				ModelKit.Part(t, PrimitiveType.Cylinder, Steel, Vector3.zero, new Vector3(0.09f, 0.022f, 0.09f));
				ModelKit.Part(t, PrimitiveType.Cylinder, new Color(0.15f, 0.15f, 0.16f), Vector3.zero, new Vector3(0.045f, 0.024f, 0.045f));
			} else {
				ModelKit.Part(t, PrimitiveType.Cube, k % 4 == 1 ? Rust : Steel, Vector3.zero, new Vector3(0.03f, 0.13f, 0.03f));
				ModelKit.Part(t, PrimitiveType.Cube, Steel, new Vector3(0f, 0.07f, 0f), new Vector3(0.065f, 0.025f, 0.065f));
			}
			foreach (Transform p in t.GetComponentsInChildren<Transform>(true)) p.gameObject.layer = gameObject.layer;
			return t;
		}

		private void FlockLooks(Vector3 c) {
			if (bitsShown == 0) return;
			float time = Time.time;
			float radius = Radius + 0.16f + 0.02f * bitsShown;
			for (int i = 0; i < bitsShown; i++) {
				// The i/bitsShown term spreads the bits evenly around the circle, the per-index
				// speed lets them drift apart, and seed keeps different bolts out of sync.
				float angle = time * (6f + 0.8f * i) + i * Mathf.PI * 2f / bitsShown + seed;
				Vector3 spot = Quaternion.Euler(30f + 27f * i, 70f * i, 0f) * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
				bits[i].SetPositionAndRotation(c + spot, Quaternion.Euler(time * 400f + i * 50f, time * 300f, 0f));
			}
		}

		private void FlockBonk(Vector3 at) {
			if (bitsShown == 0) return;
			Fx.Burst(FxKind.Debris, at, Steel, 2 * bitsShown, 4f, 0.06f, 0.5f);
			Fx.Burst(FxKind.Spark, at, JunkLooks.Tether(bitsShown), 2 + bitsShown, 3f, 0.06f, 0.2f);
			Sfx.Play(SfxId.Clang, 0.15f, 1.8f, 0.06f);
			ResetFlock();
		}

		/// <summary>Fire Rope level, 0 off. Refreshed every cast by EquipmentCombat.</summary>
		public int FireLevel { get; private set; }

		/// <summary>Zap pip level, 0 off. Refreshed every cast by EquipmentCombat; absent on plain junk.</summary>
		public int ZapLevel { get; private set; }

		private int shown;
		private RopeFire fire;
		private Material plainTrail;
		private Transform holdAt;
		private Vector3 holdOffset;
		private float hold;
		private float crackle;
		private float seed;
		private int stinkLevel;
		private const int SigilPoints = 24;
		private Transform sigil;
		private LineRenderer sigilRing;
		private LineRenderer sigilStar;
		private int sigilTier;

		/// <summary>True while a Hex hangs over this meatball, until its next bonk. Refreshed every cast. False on plain wrenches.</summary>
		public bool Hexed { get; private set; }

		/// <summary>
		/// Clamped, so an out-of-range variant index still reads a valid size.
		/// </summary>
		private float Radius => Size[Mathf.Clamp(shown, 0, Size.Length - 1)];

		private void Show(int pick) {
			shown = pick;
			for (int i = 0; i < variants.Count; i++) variants[i].SetActive(i == pick);
		}

		/// <summary>Bets this meatball on Fire: it burns brighter and hotter by level, and a Fused wheel is always a tyre so it keeps rolling. Off level turns the fire back off.</summary>
		public void Burn(int level, bool fused) {
			FireLevel = level;
			if (fused) Show(Tyre);
			if (fire == null) {

				// First Fire Rope of the run: resize the glow and rings to this meatball.
				fire = RopeFire.On(this);
				for (int i = 0; i < variants.Count; i++) {
					Transform vt = variants[i].transform;
					// Divides by the variant's own x scale, with a floor of 0.01, so the glow fits
					// the visible size of each shape whatever its local scale.
					fire.Ball(vt, Size[i] / Mathf.Max(0.01f, Mathf.Abs(vt.localScale.x)), i == Tyre ? 0.7f : 0.55f);
				}
			}
			fire.Set(level, fused);
			int tier = JunkLooks.Tier(level);
			FireRopeLook look = FireRopeLooks.For(level);
			trail.sharedMaterial = Prims.UnlitMat(new Color(look.Outer.r, look.Outer.g, look.Outer.b));
			trail.widthMultiplier = 0.18f * (1f + 0.15f * tier);
		}

		/// <summary>Sets the Zap pip crackle and arcs, and shows the Hex sigil when hexed.</summary>
		public void Crackle(int level, bool hexed) {
			ZapLevel = level;
			crackle = 0f;
			if (hexed) ShowSigil(JunkLooks.Tier(level));
		}

		/// <summary>Parks a second of flying to land on a star. The coin has to come to you, so a captured eye stops drawing junk toward itself.</summary>
		public void HoldOn(Transform star, float seconds, int index) {
			holdAt = star;
			hold = seconds;
			// Only index 0 sits exactly on the star; the rest spread out up to 0.18 so they don't
			// stack.
			holdOffset = index == 0 ? Vector3.zero : Random.insideUnitSphere * 0.18f;
			transform.position = star.position + holdOffset;
		}

		private bool Held(float dt) {
			if (hold <= 0f) return false;
			hold -= dt;
			if (holdAt != null && holdAt.gameObject.activeInHierarchy) transform.position = holdAt.position + holdOffset;
			else hold = 0f;
			transform.Rotate(260f * dt, 180f * dt, 0f);
			return hold > 0f;
		}

		/// <summary>OnEnable runs after every child's Awake, so all branch looks reset here (once, not per cast).</summary>
		private void ResetLooks() {
			FireLevel = ZapLevel = 0;
			if (fire != null) {
				fire.Level = 0;
				fire.Fused = false;
			}
			// The first call stores the trail material from Create; later calls put it back after
			// Fire or Stink have swapped it.
			if (plainTrail == null) plainTrail = trail.sharedMaterial;
			else trail.sharedMaterial = plainTrail;
			trail.widthMultiplier = 0.18f;
			holdAt = null;
			hold = 0f;
			seed = Random.value * 100f;
			ResetStench();
			ResetFlock();
			if (sigil != null) sigil.gameObject.SetActive(false);
		}

		private void LateUpdate() {
			float dt = Time.deltaTime;
			Vector3 c = transform.position;
			if (ZapLevel > 0) CrackleLooks(dt, c);
			if (sigil != null && sigil.gameObject.activeSelf) TurnSigil();
			StenchLooks(c);
			FlockLooks(c);
		}

		private void CrackleLooks(float dt, Vector3 c) {
			crackle -= dt;
			if (crackle > 0f) return;
			int tier = JunkLooks.Tier(ZapLevel);
			// Tier 1 waits about 0.24 s between arcs and tier 5 about 0.06 s; Hexed halves that,
			// and a ±30% jitter keeps the rhythm from looking regular.
			crackle = Mathf.Lerp(0.24f, 0.06f, (tier - 1) / 4f) * (Hexed ? 0.5f : 1f) * Random.Range(0.7f, 1.3f);
			Color arcColor = JunkLooks.Hex(tier, Random.value);
			using (AttackFx.Scope _ = AttackFx.Begin()) {
				ZapArc.Play(c, c + Random.onUnitSphere * (Radius + 0.18f + 0.08f * tier), arcColor, 0.07f, 0.02f + 0.008f * tier);
				if (Hexed || tier >= 3) Fx.Burst(FxKind.Spark, c, arcColor, 1 + tier / 2, 2.5f, 0.06f, 0.15f, Radius);
			}
		}

		private void BonkLooks(Enemy e) {
			Vector3 at = e.Position;
			using (AttackFx.Scope _ = AttackFx.Begin()) {
				if (FireLevel > 0) {
					RopeFire.Burst(at, FireLevel, Fused ? 1.1f : 0.55f);
					if (Fused && JunkLooks.Tier(FireLevel) >= 2) RopeFire.Ring(e.FeetPosition + Vector3.up * 0.1f, FireLevel, 0.7f + 0.15f * JunkLooks.Tier(FireLevel));
				}
				if (ZapLevel > 0) {
					int tier = JunkLooks.Tier(ZapLevel);
					for (int i = 0; i < (Hexed ? 3 : 1) + tier / 2; i++) ZapArc.Play(at, at + Random.onUnitSphere * (0.6f + 0.1f * tier), JunkLooks.Hex(tier, Random.value), 0.1f, 0.03f + 0.01f * tier);
				}
				StenchBonk(at);
				FlockBonk(at);
			}
		}

		private void FizzleLooks() {
			if (FireLevel <= 0) return;
			using (AttackFx.Scope _ = AttackFx.Begin()) RopeFire.Burst(transform.position, FireLevel, 0.5f);
		}

		/// <summary>The Fire of Light's Paint: a gold ring plus a second, opposite star, both flat on the toy until it lands, then on you.</summary>
		private void ShowSigil(int tier) {
			if (sigil == null) {
				sigil = new GameObject("Hex Sigil").transform;
				sigil.SetParent(transform, false);
				sigil.gameObject.layer = gameObject.layer;
				sigilRing = SigilLine("Ring", SigilPoints);
				sigilStar = SigilLine("Star", 5);

				// One build: the ring and the star crossed two ways.
				for (int i = 0; i < SigilPoints; i++) {
					float a = i * Mathf.PI * 2f / SigilPoints;
					sigilRing.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
				}
				for (int i = 0; i < 5; i++) {
					// Steps i*2 mod 5 visit the vertices 0,2,4,1,3; with loop on, this draws a
					// pentagram instead of a pentagon.
					float a = Mathf.PI * 0.5f + i * 2 % 5 * Mathf.PI * 2f / 5f;
					sigilStar.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.92f);
				}
			}
			// Never below 1, so a hex on a bolt with no zap level still shows a tier-1 sigil.
			sigilTier = Mathf.Max(1, tier);
			Color gold = JunkLooks.Hex(sigilTier, 1f);
			sigilRing.sharedMaterial = sigilStar.sharedMaterial = Prims.UnlitMat(gold);
			sigilRing.widthMultiplier = sigilStar.widthMultiplier = 0.025f + 0.006f * sigilTier;
			sigil.gameObject.SetActive(true);
			TurnSigil();
		}

		private LineRenderer SigilLine(string name, int points) {
			GameObject go = new GameObject(name) { layer = gameObject.layer };
			go.transform.SetParent(sigil, false);
			LineRenderer l = go.AddComponent<LineRenderer>();
			l.useWorldSpace = false;
			l.loop = true;
			l.positionCount = points;
			l.numCornerVertices = 1;
			l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			l.receiveShadows = false;
			return l;
		}

		private void TurnSigil() {
			Camera cam = Camera.main;
			if (cam == null) return;
			float time = Time.time;

			// Camera facing spin over the meatball, so it reads perfectly from any angle.
			Transform ct = cam.transform;
			sigil.rotation = Quaternion.LookRotation(ct.forward, ct.up) * Quaternion.Euler(0f, 0f, -time * 220f);
			sigil.localScale = Vector3.one * (Radius + 0.16f + 0.04f * sigilTier) * (1f + 0.08f * Mathf.Sin(time * 18f + seed));

			// The brightest star cycles whole hexes, not just hues, so it jangles.
			if (sigilTier >= 5 && Time.frameCount % 6 == 0) sigilStar.sharedMaterial = Prims.UnlitMat(JunkLooks.Hex(sigilTier, Random.value));
		}

		private void ResetStench() { stinkLevel = 0; }

		/// <summary>Stink operator rating, 0 off. Refreshed every cast by EquipmentCombat.</summary>
		public void Stink(int level) {
			stinkLevel = level;
			// When fire is active the stink level is still stored, but the trail keeps the fire
			// look.
			if (FireLevel > 0) return; // The Flame reads redder than wax and wins the look.
			trail.sharedMaterial = Prims.UnlitMat(JunkLooks.Stink(JunkLooks.Tier(level)));
			trail.widthMultiplier = 0.18f * (1.2f + 0.1f * JunkLooks.Tier(level));
		}

		/// <summary>Flailing limbs that stay on the mesh and shudder free from the top of level 2, plus the pile's stench.</summary>
		private void StenchLooks(Vector3 c) {
			if (stinkLevel <= 0) return;
			int tier = JunkLooks.Tier(stinkLevel);
			StinkFx.Lines(c + Vector3.up * 0.1f, 0.28f + 0.06f * tier, 1 + tier / 2, 0.035f, JunkLooks.Stink(tier), seed);
			StinkFx.Flies(c, Radius + 0.15f + 0.03f * tier, 2 + tier, seed);
		}

		private void StenchBonk(Vector3 at) {
			if (stinkLevel <= 0) return;
			JunkLooks.StinkPuff(at, JunkLooks.Tier(stinkLevel), 1f);
		}

		public static event Action<JunkBolt, Enemy> FusedBonked;
		public static event Action<JunkBolt, Enemy> HexBonked;
		public static event Action<JunkBolt> FusedSpent;
		public static event Action<JunkBolt> HexSpent;

		/// <summary>Bets this meatball on a fresh Heat: a burst of flame on the bonk instead of wax.</summary>
		public void Ignite(bool fused) { Fused = fused; }

		/// <summary>A Hex lands on the next bonk; then the sigil and the ward fade.</summary>
		public void Hex() { Hexed = true; }

		/// <summary>The charges burn out on the first impact, hit or whiff, and say so once.</summary>
		private void Spend() {
			// Each flag is cleared before its event fires, so every Spent event goes out at most
			// once per charge.
			if (Fused) { Fused = false; FusedSpent?.Invoke(this); }
			if (Hexed) { Hexed = false; HexSpent?.Invoke(this); }
		}

		/// <summary>True while a Fused charge rides this meatball, until it is spent.</summary>
		public bool Fused { get; private set; }

		private void Update() {

			// Fixed-rate pools tick at timescale 0 (no Time.deltaTime); a meatball must not sit and spin for free.
			float paused = Time.deltaTime;
			// At a timescale of 0 the bolt does nothing, so its life is not spent and it does not
			// move.
			if (paused <= 0f) return;
			if (Held(paused)) return;

			life -= paused;
			if (life <= 0f) { Spend(); release?.Invoke(this); return; }
			if (target == null || !target.IsAlive) {
				target = NextTarget(transform.position);
				if (target == null) { Fizzle(); return; }
			}

			Vector3 to = target.Position - transform.position;
			float step = speed * paused;
			transform.Rotate(720f * paused, 480f * paused, 0f);
			// Counts a hit once the bolt would reach the target's surface this frame, plus 0.2 of
			// slack, so a fast bolt cannot skip past it.
			if (to.magnitude <= step + target.Radius + 0.2f) {
				transform.position = target.Position;
				Bonk(target);
				// With bounces = 0 there is a single bonk followed by a fizzle; each bounce grants
				// one more enemy.
				if (--bouncesLeft < 0) { Fizzle(); return; }
				target = NextTarget(transform.position);
				if (target == null) { Fizzle(); return; }
				// Speed compounds by 5% per bounce, so it is about 1.34 times faster after six
				// bounces.
				speed *= 1.05f;
			} else {
				transform.position += to.normalized * step;
			}
		}

		private Enemy target;
		private float speed;
		private float damage;
		private float life;
		private int bouncesLeft;
		private PlayerStats stats;
		private Action<JunkBolt> release;
		private Element element;
		private CarrierType carrier;

		private TrailRenderer trail;

		public static JunkBolt Create() {
			GameObject go = new GameObject("Junk");
			go.transform.SetParent(World.Root, false);
			JunkBolt b = go.AddComponent<JunkBolt>();

			Transform t = go.transform;
			GameObject tin = ModelKit.Part(t, PrimitiveType.Cylinder, JunkColors[0], Vector3.zero, new Vector3(0.22f, 0.15f, 0.22f), name: "Tin Can").gameObject;
			GameObject tyre = ModelKit.MeshPart(t, ModelKit.Torus, JunkColors[1], Vector3.zero, new Vector3(0.5f, 1.6f, 0.5f), new Vector3(90f, 0f, 0f), name: "Tyre").gameObject;
			GameObject banana = new GameObject("Banana");
			banana.transform.SetParent(t, false);
			ModelKit.Part(banana.transform, PrimitiveType.Cube, JunkColors[2], new Vector3(-0.1f, 0f, 0f), new Vector3(0.22f, 0.08f, 0.08f), new Vector3(0f, 0f, 25f));
			ModelKit.Part(banana.transform, PrimitiveType.Cube, JunkColors[2], new Vector3(0.1f, 0f, 0f), new Vector3(0.22f, 0.08f, 0.08f), new Vector3(0f, 0f, -25f));
			GameObject boot = new GameObject("Boot");
			boot.transform.SetParent(t, false);
			ModelKit.Part(boot.transform, PrimitiveType.Cube, JunkColors[3], new Vector3(0f, 0.08f, 0f), new Vector3(0.14f, 0.26f, 0.16f));
			ModelKit.Part(boot.transform, PrimitiveType.Cube, JunkColors[3], new Vector3(0f, -0.05f, 0.09f), new Vector3(0.14f, 0.1f, 0.3f));
			GameObject bottle = ModelKit.Part(t, PrimitiveType.Cylinder, JunkColors[4], Vector3.zero, new Vector3(0.12f, 0.2f, 0.12f), name: "Soda Bottle").gameObject;

			b.variants.AddRange(new[] { tin, tyre, banana, boot, bottle });

			b.trail = go.AddComponent<TrailRenderer>();
			b.trail.time = 0.22f;
			b.trail.widthMultiplier = 0.18f;
			b.trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
			b.trail.sharedMaterial = Prims.UnlitMat(TrashWizardKit.MagicGreen);
			b.trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

			// The bolt starts inactive; the pool turns it on, which runs OnEnable before Launch
			// sets it up.
			go.SetActive(false);
			return b;
		}

		public void Launch(Vector3 from, Enemy target, float speed, float damage, int bounces, PlayerStats stats, Action<JunkBolt> release) {
			transform.position = from;
			this.target = target;
			this.speed = speed;
			this.damage = damage;
			this.bouncesLeft = bounces;
			this.stats = stats;
			this.release = release;
			life = 4f;
			// The element context is captured at launch time and set again around every later
			// bonk, because those bonks happen in Update, outside the cast.
			element = ElementContext.Current;
			carrier = ElementContext.Carrier;
			// Must be cleared before retargeting, or a reused bolt would skip enemies it hit in an
			// earlier launch.
			hit.Clear();

			// A pooled bolt must reach past meatballs: charges cleared, looks wiped, shape re-rolled, trail reset.
			Fused = Hexed = false;
			ResetLooks();
			Show(Random.Range(0, variants.Count));
			trail.Clear();
		}

		private void Bonk(Enemy e) {
			// This reads the count before e is added.
			bool firstBonk = hit.Count == 1;
			hit.Add(e);
			if (firstBonk && EquipmentCombat.Has(38)) e.EquipmentRecycleUntil = Time.time + 3f;
			float dealt = stats.RollDamage(damage, out bool crit);
			using (ElementContext.Saved _ = ElementContext.Set(element, carrier)) {
				EquipmentCombat.Deal(e, dealt, crit, Random.insideUnitSphere * 2f, EquipmentDamage.Signature, this);
			}
			Bonked?.Invoke(e, hit.Count - 1, dealt);
			if (Fused) FusedBonked?.Invoke(this, e);
			if (Hexed) HexBonked?.Invoke(this, e);
			Fx.Burst(FxKind.Debris, e.Position, JunkColors[Random.Range(0, JunkColors.Length)], 4, 3f, 0.1f, 0.4f);
			Sfx.Play(SfxId.Clang, 0.3f, Random.Range(0.9f, 1.4f), 0.06f);
			BonkLooks(e);
		}

		private Enemy NextTarget(Vector3 from) {

			// Wide radius: EnemyRegistry stretches the grid when there are few enemies, so coverage stays full.
			EnemyRegistry.Query(from, 8f, buffer);
			Enemy best = null;
			float bestDistance = float.MaxValue;
			foreach (Enemy candidate in buffer) {
				if (!candidate.IsAlive || hit.Contains(candidate)) continue;
				float d = (candidate.Position - from).sqrMagnitude;
				if (d < bestDistance) { best = candidate; bestDistance = d; }
			}
			return best;
		}

		private void Fizzle() {
			Spend();
			FizzleLooks();
			Fx.Burst(FxKind.Puff, transform.position, TrashWizardKit.MagicGreen, 4, 1.5f, 0.3f, 0.4f);
			release?.Invoke(this);
		}
	}
}
