using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// A SEAL: anchors, one per gallery. Each stands a pillar of death that feeds the dark.
	///
	/// The order:
	///  - every unbroken Anchor is awake, its tether drawn out from the seal;
	///  - near the player, it rings a shockwave that rolls across the gallery: TELL → ROLL. On the
	///    ground in it you're hit; a jump clears it. The cadence shortens as the order is worked;
	///  - when it breaks, its dark falls and its dead RISE from its stretch.
	/// </summary>
	public sealed class SeverEvent : SealEvent
	{
		/// <summary>One pillar of death.</summary>
		public sealed class Anchor
		{
			[Tooltip("For the objective line (\"by the pit\").")] public string name;
			[Tooltip("Where it stands (floor).")] public Vector3 point;
			[Tooltip("The tether's way from the seal to it, along the gallery ceilings (the last point is its heart).")] public Vector3[] tether;
			[Tooltip("Its stretch of gallery (floor): where its dark falls and its dead rise.")] public Vector3[] stretch;
			[Tooltip("The torches it keeps lit.")] public List<Light> lights = new List<Light>();

			internal Transform heart;
			internal Renderer heartRenderer;
			internal Light glow;
			internal LineRenderer tetherLine;
			internal LineRenderer wave;
			internal GroundRing waveGround;
			internal float tetherShown;
			internal float tetherLength, stretchLength;
			internal float pulseClock;
			internal int pulseStep; // 0 outgoing → 1 telling → 2 rolling
			internal bool hitThisPulse;
			internal bool dark;
		}

		public Anchor[] anchors;
		[Tooltip("An anchor's health, before threat and difficulty.")] public float anchorHealth = 1500f;
		public float anchorDamage = 8f;

		[Tooltip("Seconds from one shockwave to the next, by how many anchors are already broken.")]
		public float[] pulseEvery = { 6f, 4.5f, 3f };
		[Tooltip("How far a shockwave rolls (m), by how many anchors are already broken.")]
		public float[] pulseRadius = { 14f, 17f, 20f };
		[Tooltip("Seconds the ring is drawn on the floor before the wave rolls.")] public float pulseTell = 0.8f;
		[Tooltip("Seconds the wave takes to roll out to its radius.")] public float pulseRoll = 1.2f;
		[Tooltip("How thick the rolling wave is (m). On the ground in it, you're hit; jump it or dash through it.")]
		public float pulseBand = 1.2f;
		[Tooltip("A shockwave hits for this × the anchor's damage.")] public float pulseDamage = 2f;
		[Tooltip("Anchors further than this from the player hold their shockwaves.")] public float pulseRange = 45f;

		[Tooltip("Bodies that rise from an anchor's stretch when it breaks.")] public int burst = 10;
		[Tooltip("Bodies a second rising in the stretches already dark (× the horde multiplier).")]
		public float darkTrickle = 0.8f;
		[Tooltip("How fast the tethers race out from the seal (m/s).")] public float tetherSpeed = 120f;

		private static readonly Color DormantHeart = new Color(0.35f, 0.05f, 0.04f);
		private static readonly Color AwakeHeart = new Color(1f, 0.16f, 0.08f);
		private static readonly Color TetherColor = new Color(0.9f, 0.08f, 0.05f);
		private static readonly Color TellColor = new Color(0.55f, 0.08f, 0.05f);
		private static readonly Color WaveColor = new Color(1f, 0.32f, 0.16f);
		private static readonly Color BoneColor = new Color(0.82f, 0.78f, 0.66f);
		private static readonly Color Lapse = new Color(0.7f, 0.85f, 1f);

		/// The wave is this many segments round; the floor is sampled at the same ones.
		private const int WaveSegments = 48;

		private float trickleDebt;

		/// <summary>
		/// Anchors past the length of required are never woken or counted, and the reverse; every
		/// per-index loop keeps to this bound.
		/// </summary>
		private int Count => Mathf.Min(anchors.Length, required.Length);
		private EnemyDefinition definition;
		private EnemyDefinition Definition
		{
			get
			{
				// Built once, lazily, so later changes to anchorHealth or anchorDamage don't reach
				// bodies that already stand. Zero speed and zero spawn weight keep it where it's
				// placed and out of random spawns.
				definition ??= new EnemyDefinition
				{
					name = "Bone Anchor", model = EnemyModel.OrbitingEyes, health = anchorHealth,
					speed = 0f, damage = anchorDamage, xp = 40f, spawnWeight = 0f,
				};
				return definition;
			}
		}

		/// <summary>
		/// Counts only the first Count entries of done.
		/// </summary>
		private int Slain { get { var n = 0; for (int i = 0; i < Count; i++) if (done[i]) n++; return n; } }

		public override string Title => "SEVER THE ANCHORS";
		public override string Step => $"ANCHORS {Slain} / {Count}";
		public override float Progress01
		{
			get
			{
				var v = (float)Slain;
				var i = Nearest(out _);
				var e = i >= 0 ? required[i] : null;
				// Adds the nearest living anchor's lost health as a fraction. Example: 2 of 3
				// slain, nearest at 40% health gives (2 + 0.6) / 3 ≈ 0.87. MaxHealth is floored at
				// 1 to avoid dividing by zero.
				if (e != null && e.IsAlive) v += 1f - Mathf.Clamp01(e.Health / Mathf.Max(1f, e.MaxHealth));
				return v / Mathf.Max(1, Count);
			}
		}
		public override string Detail
		{
			get
			{
				var away = AwayLeft;
				if (away >= 0) return $"RETURN TO {arenaName}  ·  {Mathf.CeilToInt(away)}s";
				var i = Nearest(out var d);
				if (i < 0) return "the bones fall silent...";
				var a = anchors[i];
				// The ring is drawn on the floor and the player is inside its reach: this is the instant.
				if (a.pulseStep == 1 && d < Radius + 3f) return "SHOCKWAVE: JUMP IT!";
				return $"the anchor {a.name}  ·  {Mathf.RoundToInt(d)} m";
			}
		}
		protected override string ActiveLine
		{
			get
			{
				var i = Nearest(out var d);
				return i >= 0 ? $"sever the anchors ({Slain} / {Count}) · the nearest is {anchors[i].name}, {Mathf.RoundToInt(d)} m" : "the anchors are severed";
			}
		}
		protected override string PausedLine => $"the anchors sleep again ({Slain} / {Count} severed). Go back down to wake them";
		protected override string LapseLine => "the anchors sleep";

		/// <summary>
		/// Radius and cadence are picked by how many anchors are broken, holding at the last entry
		/// once Slain passes the array. Example: pulseEvery {6, 4.5, 3} with 5 slain gives 3.
		/// </summary>
		private float Every => pulseEvery[Mathf.Min(Slain, pulseEvery.Length - 1)];
		private float Radius => pulseRadius[Mathf.Min(Slain, pulseRadius.Length - 1)];

		/// The nearest unbroken anchor to the player (its distance from the floor point, in meters).
		private int Nearest(out float distance)
		{
			distance = float.MaxValue;
			var p = Player.Instance;
			if (p == null) return -1;
			var best = -1;
			for (int i = 0; i < Count; i++)
			{
				if (done[i]) continue;
				var d = Flat(anchors[i].point, p.Position);
				if (d < distance) { distance = d; best = i; }
			}
			return best;
		}

		/// Distance on the floor plane — the pulse is a ring on the ground and the player is jumping.
		private static float Flat(Vector3 a, Vector3 b)
		{
			var dx = a.x - b.x; var dz = a.z - b.z;
			return Mathf.Sqrt((dx * dx) + (dz * dz));
		}

		// --- Standing up and waking up -------------------------------------------------------------------

		protected override void OnAttach()
		{
			// Each heart is handed to the level's lights (LevelLights.Collect): it's a lit pillar,
			// not one of the level's torches.
			var levelLights = Director.GetComponent<LevelLights>();

			foreach (var a in anchors)
			{
				var heart = Prims.Make(PrimitiveType.Sphere, DormantHeart, Director.transform, "Bone Anchor Heart", false, true);
				heart.transform.position = a.point + Vector3.up * 0.9f;
				heart.transform.localScale = Vector3.one * 0.9f;
				a.heartRenderer = heart.GetComponent<Renderer>();
				a.heartRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // it's a glow
				a.heart = heart.transform;
				// A red glow around it, as a CHILD of the heart: it follows the heart wherever it is.
				a.glow = new GameObject("Heart Glow").AddComponent<Light>();
				// Parented without keeping world position, so the glow sits at the heart's center.
				a.glow.transform.SetParent(a.heart, false);
				a.glow.type = LightType.Point;
				a.glow.color = AwakeHeart;
				a.glow.shadows = LightShadows.None;
				Glow(a, false);
				// Collect happens after Glow sets the dormant look, so it receives the heart as it
				// is.
				levelLights?.Collect(a.heart);
				a.tetherLine = Line(Director.transform, "Anchor Tether", TetherColor, 0.12f, false);
				a.wave = Line(Director.transform, "Anchor Shockwave", WaveColor, 0.4f, true);
				a.wave.positionCount = WaveSegments + 1;
				a.tetherLength = Length(a.tether);
				a.stretchLength = Length(a.stretch);
			}

		}

		private static LineRenderer Line(Transform parent, string name, Color color, float width, bool flat)
		{
			var g = new GameObject(name);
			g.transform.SetParent(parent, false);
			// Rotated so TransformZ alignment faces the ring's width upward, lying flat on the
			// floor.
			if (flat) g.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // a flat ring, not a corkscrew in space
			var line = g.AddComponent<LineRenderer>();
			line.useWorldSpace = true;
			if (flat) line.alignment = LineAlignment.TransformZ;
			line.sharedMaterial = Prims.GlowMat(color);
			line.startWidth = line.endWidth = width;
			line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			line.receiveShadows = false;
			line.enabled = false;
			return line;
		}

		/// The heart's glow: awake = bright red and wide, dormant = dim and close.
		private static void Glow(Anchor a, bool awake)
		{
			if (a.heartRenderer != null) a.heartRenderer.sharedMaterial = Prims.GlowMat(awake ? AwakeHeart : DormantHeart);
			if (a.glow == null) return;
			a.glow.range = awake ? 9f : 6f;
			a.glow.intensity = awake ? 2.6f : 0.7f;
		}

		private static float Length(Vector3[] path)
		{
			var n = 0f;
			for (int i = 1; i < path.Length; i++) n += Vector3.Distance(path[i - 1], path[i]);
			return n;
		}

		/// A point `s` meters along a path (the growing tether).
		private static Vector3 Along(Vector3[] path, float s)
		{
			for (int i = 1; i < path.Length; i++)
			{
				var seg = Vector3.Distance(path[i - 1], path[i]);
				// A zero-length segment yields its start point instead of dividing by zero; s past
				// the end of the path returns the last point.
				if (s <= seg) return Vector3.Lerp(path[i - 1], path[i], seg > 0f ? s / seg : 0f);
				s -= seg;
			}
			return path[path.Length - 1];
		}

		/// <summary>
		/// Shared between all anchors: a tether with more than 32 points is cut short at 32.
		/// </summary>
		private static readonly Vector3[] buffer = new Vector3[32];

		/// The path's first meters as the line renderer's points.
		private static void DrawPartial(LineRenderer line, Vector3[] path, float length)
		{
			var n = 0;
			buffer[n++] = path[0];
			// Takes whole segments while length allows, then ends on an interpolated point partway
			// along the next one.
			for (int i = 1; i < path.Length && n < buffer.Length; i++)
			{
				var seg = Vector3.Distance(path[i - 1], path[i]);
				if (length >= seg) { buffer[n++] = path[i]; length -= seg; continue; }
				buffer[n++] = Vector3.Lerp(path[i - 1], path[i], seg > 0f ? length / seg : 0f);
				break;
			}
			line.positionCount = n;
			for (int i = 0; i < n; i++) line.SetPosition(i, buffer[i]);
		}

		/// A thick ring around the anchor, at its radius — each segment POSED ON THE GROUND the
		/// player stands on (GroundRing), so it doesn't dig into the floor nor float over a step.
		private static void DrawRing(LineRenderer line, GroundRing ground, Vector3 center, float radius, Color color, float width)
		{
			line.enabled = true;
			line.sharedMaterial = Prims.GlowMat(color);
			line.startWidth = line.endWidth = width;
			for (int i = 0; i <= WaveSegments; i++)
			{
				var a = (i / (float)WaveSegments) * Mathf.PI * 2f;
				// Each point sits on the surveyed floor; without a survey, at the center's height.
				var y = ground != null ? ground.Height(i, radius) : center.y;
				// Raised 0.15 m so the band isn't hidden in the floor.
				line.SetPosition(i, new Vector3(center.x + (Mathf.Cos(a) * radius), y + 0.15f, center.z + (Mathf.Sin(a) * radius)));
			}
		}

		// --- The order -----------------------------------------------------------------------------------

		protected override void OnBegin()
		{
			CoopWorld.Banner(Director, Title, "Three anchors hold the Seal of Bone. Follow the tethers.", true);
			Stingers.PlayAt(StingerId.Rumble, ringCenter, 1f, 60f, 1f);
			Stingers.Play(StingerId.Moan, 0.8f, 0.8f);
			ThirdPersonCamera.Shake(0.35f);
			Wake();
		}

		protected override void OnTick(float dt)
		{
			for (int i = 0; i < Count; i++)
			{
				// Severing runs from the tick: done[i] is set elsewhere, and the dark flag makes
				// Sever run once per anchor. It must come before the Slain check so the last
				// anchor gets its dark and callout before Complete.
				if (done[i] && !anchors[i].dark) Sever(i);
			}
			if (Slain >= Count) { Complete(); return; }

			// Every unbroken anchor RESPAWNS if it is gone — a kill belongs to the player, and the seal
			// only ends when every anchor is severed.
			for (int i = 0; i < Count; i++)
			{
				if (done[i]) continue;
				var a = anchors[i];
				// A despawned or missing body is put back each tick; only done[i] stops this,
				// which is what makes the seal end only by severing.
				if (required[i] == null || !required[i].IsAlive) SpawnAnchor(i);
				// The tether is DRAWN, not posed: it grows out along its path instead of snapping
				// into place.
				if (a.tetherLine.enabled && a.tetherShown < a.tetherLength)
				{
					a.tetherShown = Mathf.Min(a.tetherLength, a.tetherShown + tetherSpeed * dt);
					DrawPartial(a.tetherLine, a.tether, a.tetherShown);
				}
				// The shockwave cycle.
				Pulse(i, a, dt);
				// The heart beats, and beats harder and faster as it is about to roll its wave.
				if (a.heart != null) a.heart.localScale = Vector3.one * 0.9f * (1f + ((a.pulseStep == 1 ? 0.3f : 0.12f) * Mathf.Sin(Time.time * (a.pulseStep == 1 ? 18f : 4f))));
			}

			DarkTrickle(dt);
		}

		/// Every unbroken Anchor is awake: its heart burns, its tether is drawn, and its body stands.
		private void Wake()
		{
			for (int i = 0; i < Count; i++)
			{
				if (done[i]) continue;
				var a = anchors[i];
				Glow(a, true);
				a.tetherShown = 0f;
				a.tetherLine.enabled = true;
				a.pulseStep = 0;
				// A random head start of up to 2 s, so anchors in sight of each other don't pulse
				// together.
				a.pulseClock = Random.Range(0f, 2f); // they don't all roll together
				SpawnAnchor(i);
			}
		}

		/// Respawns anchor i if it is gone and not yet severed.
		private void SpawnAnchor(int i)
		{
			if (done[i] || required[i] != null && required[i].IsAlive) return;
			var body = SpawnMarked(i, Definition, anchors[i].point, false);
			if (body != null) body.Anchored = true; // a stationary indicator
		}

		/// The shockwaves: each awake anchor rings the floor, and then its ring WIDENS ACROSS IT, and on the
		/// ground in it you're hit — a jump clears it. Telegraph the land, then the wave: the whole trick.
		private void Pulse(int i, Anchor a, float dt)
		{
			var e = required[i];
			var p = Player.Instance;
			if (e == null || !e.IsAlive || p == null) { a.wave.enabled = false; return; }
			var target = p.Position;
			var offset = Flat(a.point, target);
			// Height of the player's feet above the anchor's floor point, taking the position as 1
			// m above the feet; it also keeps anchors on other floors (6 m or more apart) from
			// pulsing at the player.
			var height = target.y - 1f - a.point.y;
			var near = offset < pulseRange && Mathf.Abs(height) < 6f;
			a.pulseClock += dt;
			switch (a.pulseStep)
			{
				case 0: // OUTGOING: no wave on the ground
					a.wave.enabled = false;
					// Each cycle lasts Every in total: the outgoing wait takes what TELL and ROLL
					// leave, floored at 0.2 s. Example: Every 3, tell 0.8, roll 1.2 gives a 1 s
					// wait; a player out of reach holds the anchor here, so the next wave only
					// starts once they come near.
					if (!(near && a.pulseClock >= Mathf.Max(0.2f, Every - pulseTell - pulseRoll))) break;
					a.pulseStep = 1; a.pulseClock = 0f;
					Stingers.PlayAt(StingerId.Clank, a.point, 0.8f, 40f, 1.7f);
					Fx.Burst(FxKind.Debris, a.point + Vector3.up * 0.6f, BoneColor, 12, 3f, 0.15f, 0.6f, 0.8f);
					break;
				case 1: // TELL: a thick ring around there, so a jump over it can be judged
					// Posed onto the floor around ITS point, surveyed once for the widest radius so far.
					if (a.waveGround == null || a.waveGround.Reach < Radius)
						a.waveGround = (a.waveGround ?? new GroundRing()).Survey(a.point, Radius, WaveSegments, 3f);
					DrawRing(a.wave, a.waveGround, a.point, Radius, TellColor, Mathf.Repeat(Time.time, 0.2f) < 0.1f ? 0.35f : 0.2f);
					if (a.pulseClock < pulseTell) break;
					a.pulseStep = 2; a.pulseClock = 0f; a.hitThisPulse = false;
					Stingers.PlayAt(StingerId.Boom, a.point, 0.7f, 45f, 1.4f);
					if (near) ThirdPersonCamera.Shake(0.2f);
					break;
				default: // ROLLS: expands out to the Radius; on the ground in its band, you're hit
					// The wave grows linearly from 0 to Radius over pulseRoll seconds; pulseRoll
					// is floored at 0.05 s so a zero setting can't divide by zero. Example: Radius
					// 17, pulseRoll 1.2, 0.6 s in gives r = 8.5 m.
					var r = Radius * Mathf.Clamp01(a.pulseClock / Mathf.Max(0.05f, pulseRoll));
					DrawRing(a.wave, a.waveGround, a.point, r, WaveColor, 0.45f);
					// On the ground when the band is over you: airborne over it (a jump), you're missed.
					if (!a.hitThisPulse && near && height < 0.9f && !p.Health.IsDead && Mathf.Abs(offset - r) < pulseBand * 0.5f + p.HitRadius)
					{
						a.hitThisPulse = true;
						p.Health.TakeDamage(e.Damage * pulseDamage, e);
					}
					if (a.pulseClock < pulseRoll) break;
					a.pulseStep = 0; a.pulseClock = 0f;
					a.wave.enabled = false;
					Fx.Ring(a.point + (Vector3.up * 0.3f), WaveColor, Radius, 40, 0.5f);
					break;
			}
		}

		/// An anchor is broken: its dark falls in its stretch, and its dead rise from it.
		private void Sever(int i)
		{
			var a = anchors[i];
			a.dark = true;
			// Destroying the heart also destroys its child glow.
			if (a.heart != null) Object.Destroy(a.heart.gameObject); // the pillar is rubble
			a.heart = null;
			a.tetherLine.enabled = false;
			a.wave.enabled = false;
			Director.StartCoroutine(PutOut(a));
			Rise(a);
			var left = Slain;
			Callout(left < Count ? $"ANCHOR SEVERED ({left} / {Count}): THE DARK COMES" : "THE LAST ANCHOR FALLS", AwakeHeart, 2.2f);
			Stingers.Play(StingerId.Shriek, 0.8f, 0.8f);
		}

		/// Its torches go out a moment apart, nearest first — and PERMANENTLY where LevelLights
		/// stands.
		private IEnumerator PutOut(Anchor a)
		{
			var levelLights = Director.GetComponent<LevelLights>();
			var lights = new List<Light>(a.lights);
			// Works on a copy, so destroyed torches are dropped and the sort leaves the anchor's
			// list unchanged.
			lights.RemoveAll(l => l == null);
			var from = a.point;
			// NEAREST FIRST: the dark spreads outward from the anchor.
			lights.Sort((x, y) => ((x.transform.position - from).sqrMagnitude).CompareTo((y.transform.position - from).sqrMagnitude));
			for (int k = 0; k < lights.Count; k++)
			{
				var l = lights[k];
				if (l == null) continue;
				// LevelLights keeps the torch off for good; without it the torch is only disabled.
				if (levelLights != null) levelLights.SnuffForGood(l);
				else l.enabled = false;
				// A snuff sound on every third torch rather than every one.
				if (k % 3 == 0) Stingers.PlayAt(StingerId.Snuff, l.transform.position, 0.7f, 25f, Random.Range(0.8f, 1.2f));
				yield return new WaitForSeconds(0.05f);
			}
		}

		/// Bodies rise around the anchor and along the nearby part of its stretch, in turn.
		private void Rise(Anchor a)
		{
			if (Spawner == null) return;
			var placed = 0;
			// At most burst × 6 tries, so an unplaceable stretch can't loop forever; fewer than
			// burst bodies may rise. If no species is available, the rising stops but its sound
			// and shake are skipped with it.
			for (int k = 0; placed < burst && k < burst * 6; k++)
			{
				Vector3 raw;
				if (k % 2 == 0)
				{
					// Around the anchor itself: every other try.
					var around = Random.insideUnitCircle.normalized * Random.Range(5f, 14f);
					raw = a.point + new Vector3(around.x, 0f, around.y);
				}
				else
				{
					raw = Along(a.stretch, Random.value * a.stretchLength);
					// Stretch tries more than 30 m from the anchor are thrown away but still count
					// as tries.
					if (Flat(raw, a.point) > 30f) continue; // only the part of the stretch this anchor feeds
				}

				if (!TryPlace(raw, 2f, out var point)) continue;
				var def = Spawner.PickSpecies();
				if (def == null) return;
				Spawner.Spawn(def, point, Spawner.RollElite());
				Fx.Burst(FxKind.Debris, point + (Vector3.up * 0.3f), BoneColor, 14, 6f, 0.2f, 1f, 0.4f);
				placed++;
			}

			Stingers.PlayAt(StingerId.Burst, a.point, 1f, 40f, 0.8f);
			ThirdPersonCamera.Shake(0.4f);
		}

		/// The stretches already dark keep feeding, a steady second or two apart.
		private void DarkTrickle(float dt)
		{
			if (Spawner == null) return;
			var anyDark = false;
			foreach (var z in anchors) anyDark |= z.dark;
			var player = Player.Instance;
			if (!anyDark || player == null) return;

			// Spawn credit builds at darkTrickle × HordeMult per second, capped at 3, so a long
			// wait at the population limit can't release a flood afterwards. Example: 0.8 × 1.5
			// gives one body about every 0.83 s.
			trickleDebt = Mathf.Min(trickleDebt + (darkTrickle * Spawner.HordeMult * dt), 3f);
			if (trickleDebt < 1f || EnemyRegistry.All.Count >= Spawner.CurrentPopulationLimit) return;
			// One credit is spent per tick even when all six tries fail, so a failed try drops its
			// body.
			trickleDebt -= 1f;

			for (int k = 0; k < 6; k++)
			{
				var z = anchors[Random.Range(0, anchors.Length)];
				if (!z.dark) continue;
				var raw = Along(z.stretch, Random.value * z.stretchLength);
				var d = Flat(raw, player.Position);
				// Bodies appear only 14–50 m from the player on the floor plane: not in their
				// face, not too far off to matter.
				if (d < 14f || d > 50f) continue;
				if (!TryPlace(raw, 3f, out var point)) continue;
				var def = Spawner.PickSpecies();
				if (def != null) Spawner.Spawn(def, point, Spawner.RollElite());
				return;
			}
		}

		/// The anchors sleep: every unbroken one loses its body, its glow, its tether and its wave
		/// (severed anchors stay severed). Waking them puts it all back.
		protected override void OnPause()
		{
			for (int i = 0; i < Count; i++)
			{
				if (done[i]) continue;
				var a = anchors[i];
				var e = required[i];
				if (e != null && e.IsAlive) e.Despawn();
				// Clearing the slot makes Wake and the tick respawn a fresh body on resume.
				required[i] = null;
				Glow(a, false);
				if (a.heart != null) a.heart.localScale = Vector3.one * 0.9f;
				a.tetherLine.enabled = false;
				a.wave.enabled = false;
				// pulseClock is left as it is; Wake sets it to a fresh random offset.
				a.pulseStep = 0;
			}

			trickleDebt = 0f;
			Callout("THE ANCHORS SLEEP", Lapse, 2f);
		}

		protected override void OnResume()
		{
			Callout("THE ANCHORS WAKE", AwakeHeart, 2f);
			Stingers.Play(StingerId.Moan, 0.7f, 0.85f);
			Wake();
		}

		protected override void OnEnd()
		{
			foreach (var a in anchors)
			{
				if (a.heart != null) Object.Destroy(a.heart.gameObject);
				a.heart = null;
				if (a.tetherLine != null) Object.Destroy(a.tetherLine.gameObject);
				if (a.wave != null) Object.Destroy(a.wave.gameObject);
			}
		}

		public override void CheatSkip()
		{
			if (Status != State.Active) return;
			var i = Nearest(out _);
			var e = i >= 0 ? required[i] : null;
			if (e != null && e.IsAlive) e.TakeDamage(1000000000f, false, Vector3.zero, EquipmentDamage.Other);
		}
	}
}
