using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// The Birthday Clown. The basic attack ties balloons to monsters. Loose balloons lie
	/// around as mines, and each one bursts in a small area blast. At the party tier a burst
	/// may release a party animal that fights on its own.
	/// <para>
	/// The signature lifts the clown off under a jumbo balloon grown from the bunch in their
	/// hand. The clown drops mines behind while aloft, and an awakened signature lands with a
	/// blast. The party favors' fire, electric, holy and pin levels dress the bunch and every
	/// pop.
	/// </para>
	/// </summary>
	public class BirthdayClownKit : CharacterKit
	{
		public static readonly Color Magenta = new Color(1f, 0.35f, 0.8f);
		public static readonly Color[] BalloonColors =
		{
			new Color(1f, 0.25f, 0.3f),
			new Color(0.25f, 0.55f, 1f),
			new Color(1f, 0.85f, 0.2f),
			new Color(0.35f, 0.9f, 0.4f),
			new Color(1f, 0.45f, 0.85f),
			new Color(0.65f, 0.4f, 1f),
		};

		private static readonly Color LiftDust = new Color(0.6f, 0.56f, 0.5f, 0.7f);

		private int Helium => Rank("helium");
		private int Party => Rank("party");
		private int Fuse => Rank("fuse");

		/// <summary>Cap on lying mines: grows with the party rank, plus any bonus.</summary>
		public int MaxMines => 25 + 10 * Party + MaxMinesBonus;
		/// <summary>Extra share of the mine cap from fusion mods.</summary>
		public int MaxMinesBonus;
		public List<ClownBalloon> Mines => mines;
		public List<ClownBalloon> Attached => attached;
		public List<BalloonAnimal> Animals => animals;
		public event System.Action<ClownBalloon, Vector3, float, bool> PoppedAt;
		/// <summary>Does a popping mine hurt its carrier? Reset with the fusion mods.</summary>
		public bool MinesHurtPlayer;
		/// <summary>Share of its carrier's max health a popping mine takes when its blast reaches them.</summary>
		public const float MineSelfShare = 0.025f;
		/// <summary>Chance a popping balloon turns out to be a party animal.</summary>
		public const float AnimalChance = 0.3f;
		public override void ResetFusionMods()
		{
			PopRadiusScale = MinePopRadiusScale = MineDamageScale = 1f;
			MaxMinesBonus = 0;
			MinesHurtPlayer = false;
		}
		/// <summary>Promotes the newest regular party animal to an elite.</summary>
		public override bool PromoteCarrier()
		{
			for (int i = animals.Count - 1; i >= 0; i--)
			{
				if (animals[i] != null && !animals[i].Elite)
				{
					animals[i].MakeElite();
					return true;
				}
			}
			return false;
		}
		/// <summary>Blast size: grows with the helium rank and the area stat.</summary>
		public float PopRadius => 2.1f * (1f + 0.1f * Helium) * Stats.Get(StatType.Area);
		/// <summary>Mines' blast size scale (Wild).</summary>
		public float PopRadiusScale = 1f, MinePopRadiusScale = 1f, MineDamageScale = 1f;
		/// <summary>Peak damage at the centre: grows with level, shrinks a little with
		/// the party rank so the whole kit stays sane.</summary>
		public float PopDamage => (14f + 2.4f * (Player.Experience.Level - 1)) * (1f + 0.25f * Helium) * (1f - 0.1f * Party);
		/// <summary>How long a tie stays up.</summary>
		public float Hold => 3f * (1f + 0.5f * Fuse);
		/// <summary>Pop multiplier for balloons tied to a monster.</summary>
		public float AttachedPopBonus => 1f + 0.6f * Fuse;
		/// <summary>Rank of the ribbon upgrade.</summary>
		public int Ribbon => Rank("ribbon");
		/// <summary>Slow a tied target gets when a balloon lands, scaled by the fuse rank.</summary>
		public float SlowAmount => 0.35f + 0.15f * Fuse;
		/// <summary>Tier: balloons can bang out a party animal that fights on its own.</summary>
		public bool PartyAnimal => Rank("animal") > 0;
		/// <summary>Damage the animals deal per hit, growing with level.</summary>
		public float AnimalDamage => 8f + 1.5f * (Player.Experience.Level - 1);

		public override float AbilityCooldown => 6f;

		/// <summary>Mines lying around against the mine cap.</summary>
		public override string MeterLabel => "BALLOONS";
		public override float MeterValue => (float)mines.Count / MaxMines;
		public override string MeterText =>
			mines.Count > 0 ? $"{mines.Count} floating" + (animals.Count > 0 ? $"   {animals.Count} animals" : "") :
			attached.Count > 0 ? $"{attached.Count} tied on" : "Party's just starting";
		public override Color MeterColor => Magenta;

		protected override void Awake()
		{
			base.Awake();
			pool = new ComponentPool<ClownBalloon>(ClownBalloon.Create);
			SetUpLooks();
		}

		/// <summary>Is this creature already wearing one of their balloons?</summary>
		public bool HasBalloon(Enemy e)
		{
			foreach (ClownBalloon b in attached)
				if (b.Host.Enemy == e && b.Host.Valid) return true;
			return false;
		}

		/// <summary>Ties a balloon to a monster.</summary>
		public ClownBalloon Tie(Vector3 from, Enemy target)
		{
			ClownBalloon b = pool.Get();
			b.Tie(this, from, target, BalloonColors[Random.Range(0, BalloonColors.Length)]);
			attached.Add(b);
			return b;
		}

		/// <summary>A tied balloon slipped free and is now lying around as a mine.</summary>
		public void BecomeMine(ClownBalloon b)
		{
			attached.Remove(b);
			// At the cap the oldest mine (index 0) pops at 0.6 strength before this one joins, so
			// the count stays at MaxMines. That pop runs through Popped, which takes it out of the
			// list first.
			if (mines.Count >= MaxMines) mines[0].Pop(0.6f, true);
			mines.Add(b);
		}

		/// <summary>Drops a mine: no target, just floating. When given a start point, the
		/// balloon drops from there.</summary>
		public void DropMine(Vector3 at, Vector3? from = null)
		{
			ClownBalloon b = pool.Get();
			b.Float(this, at, BalloonColors[Random.Range(0, BalloonColors.Length)]);
			if (from.HasValue) b.DropFrom(from.Value);
			DressDropped(b);
			// Same cap rule as BecomeMine: mines is oldest first, so index 0 is the one forced
			// off. With the base cap of 25 and party rank 1, the 36th mine pops the first.
			if (mines.Count >= MaxMines) mines[0].Pop(0.6f, true);
			mines.Add(b);
		}

		/// <summary>Called by a balloon when it finishes popping: the area blast hurts whatever
		/// is near, the balloon returns to the pool, and at the party tier a new party animal
		/// can pop out of the shower.</summary>
		/// <param name="strength">The balloon's pop strength; below 1 it also shrinks the blast</param>
		public void Popped(ClownBalloon b, Vector3 at, float strength)
		{
			attached.Remove(b);
			// Mines carry their own blast size and damage scales.
			int where = mines.IndexOf(b);
			bool mine = where >= 0;
			if (mine) mines.RemoveAt(where);
			// The blast area scales with strength, not the radius, so a 0.6 pop reaches about 0.77
			// of the radius. Strength above 1 adds damage but never widens the blast.
			float radius = PopRadius * Mathf.Sqrt(Mathf.Min(1f, strength))
				* PopRadiusScale * (mine ? MinePopRadiusScale : 1f);
			using (Attunement.Begin(mine ? CarrierType.Mine : CarrierType.Signature))
				AreaHits.Damage(Stats, at, radius, PopDamage * strength * (mine ? MineDamageScale * b.TapeScale : 1f),
					7f, null, false, EquipmentDamage.Other, this, Element.None, CarrierType.None);
			if (mine && MinesHurtPlayer && (Player.Position - at).sqrMagnitude < radius * radius)
				Health.TakeDamage(Health.Max * MineSelfShare, null);
			for (int i = 0; i < 3; i++)
				Fx.Burst(FxKind.Debris, at, BalloonColors[Random.Range(0, BalloonColors.Length)], 5, 5f, 0.07f, 0.8f, 0.1f);
			Fx.Burst(FxKind.Spark, at, b.Color, 8, 5f, 0.15f, 0.25f, 0.1f);
			Sfx.Play(SfxId.Pop, 0.45f, Random.Range(0.9f, 1.3f));
			PopLooks(b, at, radius);
			// Listeners run before the balloon goes back to the pool or is retaped, so b still
			// holds the state it had at the pop.
			PoppedAt?.Invoke(b, at, strength, mine);
			// A mine can come back only if the cap has room and Retape agrees. The index is
			// clamped because the list may have shrunk while the pop ran. Any balloon not kept
			// must go back to the pool exactly once.
			if (mine && mines.Count < MaxMines && b.Retape())
				mines.Insert(Mathf.Min(where, mines.Count), b);
			else
				pool.Release(b);

			// b may already be back in the pool here, but only its colour is read, for the animal
			// and the popup.
			if (PartyAnimal && Random.value < AnimalChance)
			{
				// Destroyed animals leave null entries. They are swept before the cap check so
				// dead ones don't take up the 8 + bonus slots.
				animals.RemoveAll(a => a == null);
				if (animals.Count < 8 + SigilEffects.CarrierCapBonus)
				{
					Vector3 feet = at;
					// The animal stands on the ground under the pop if there is any. Otherwise it
					// spawns at the height of the pop itself.
					if (World.TryGround(at, at.y, out float ground)) feet.y = ground;
					animals.Add(BalloonAnimal.Spawn(this, feet, b.Color));
					DamagePopups.Spawn(at + Vector3.up, "PARTY ANIMAL!", b.Color, 1f);
					Sfx.Play(SfxId.Squeak, 0.4f, 1.4f);
				}
			}
		}

		protected override void Update()
		{
			base.Update();
			float dt = Time.deltaTime;
			// A paused or zero-length frame skips everything, so no timers move and no mines are
			// planted while time is stopped.
			if (dt <= 0f) return;
			animals.RemoveAll(a => a == null);
			if (Rig != null) Rig.Intensity = MeterValue;
			UpdateLooks(dt);
			UpdateFloat(dt);
			if (carried.Count > 0) CarryMines();
		}

		/// <summary>Picks up mines laid before this flight that lie within reach of the carrier.</summary>
		private void GatherMines()
		{
			// Carry room is three mines per stack of equipment 44, less what is already held. Two
			// stacks holding one mine leaves room for 5.
			int room = 3 * EquipmentCombat.Stacks(44) - carried.Count;
			Vector3 me = transform.position;
			for (int i = 0; i < mines.Count && room > 0; i++)
			{
				ClownBalloon m = mines[i];
				// Only mines laid before this flight began are picked up, so mines dropped while
				// aloft stay where they fell.
				if (m.Carried || m.MinedAt >= floatStartedAt) continue;
				Vector3 off = m.Anchor - me;
				// Reach is measured flat on x and z within 3 units, since 9 is 3 squared. Height
				// is ignored.
				if (off.x * off.x + off.z * off.z > 9f) continue;
				m.Carry(carried.Count);
				// The serial is stored with the balloon so a pooled balloon that was reused later
				// can be told apart from the one picked up.
				carried.Add((m, m.Serial));
				room--;
				EquipmentCombat.Inventory.Pulse(44);
				Sfx.Play(SfxId.Squeak, 0.25f, 1.9f);
			}
		}

		/// <summary>Plants the carried mines in a ring around the carrier once back on the ground.</summary>
		private void CarryMines()
		{
			for (int i = carried.Count - 1; i >= 0; i--)
			{
				(ClownBalloon m, int serial) = carried[i];
				// An entry is dropped if its balloon was destroyed, reused (serial changed), is no
				// longer a mine or is inactive. Only the rest get planted.
				if (m == null || m.Serial != serial || !m.IsMine || !m.gameObject.activeSelf) carried.RemoveAt(i);
			}
			// Planting waits until the flight is over and the controller is grounded. Until then,
			// carried mines stay carried across frames.
			if (carried.Count == 0 || Floating || !Controller.IsGrounded) return;
			Vector3 centre = transform.position;
			float start = Random.value * 360f;
			for (int i = 0; i < carried.Count; i++)
			{
				// The mines sit evenly on a 2-unit ring from a random start angle. Four mines land
				// 90° apart.
				Vector3 spot = centre + Quaternion.Euler(0f, start + i * 360f / carried.Count, 0f) * Vector3.forward * 2f;
				// A spot outside the world bounds falls back to the centre, so no mine is planted
				// off the arena.
				carried[i].b.Plant(World.InBounds(spot, 2f) ? spot : centre);
			}
			carried.Clear();
			Fx.Ring(centre + Vector3.down * 0.8f, Magenta, 2f, 20, 0.35f);
		}

		// --- the signature: the jumbo balloon lift and the bunch ---------------------

		private const float LiftGrace = 0.8f;
		private ComponentPool<ClownBalloon> pool;
		private readonly List<ClownBalloon> attached = new List<ClownBalloon>();
		private readonly List<ClownBalloon> mines = new List<ClownBalloon>();
		private readonly List<BalloonAnimal> animals = new List<BalloonAnimal>();
		private readonly List<(ClownBalloon b, int serial)> carried = new List<(ClownBalloon, int)>();
		private BalloonFlight flight;
		private LiftBalloon jumbo;
		private float regrowClock, floatStartedAt, dropTimer, landingClock;
		private int drops;
		private bool landing;
		private int jumboSlot = -1, regrowSlot = -1;
		// The looks: a horn with a flame, the wig, and a bunch of balloons in the bunch
		// slot with a floating halo over it as the upgrades stack.
		private readonly List<Transform> bunchBalls = new List<Transform>();          // balloon knots in the bunch
		private readonly List<Renderer> bunchBodies = new List<Renderer>();
		private readonly List<Material> bunchMaterials = new List<Material>();        // what the plain balloons are made of
		private SpringBone[] bunchSprings;            // idle sway, blended down by lean
		private Vector2[] bunchOut;                   // each strand's sideways: its own direction
		private float splay;
		private readonly List<Color> bunchColors = new List<Color>();
		private const float SplayLean = 26f;          // how far the strands reach back
		private Transform hornTip, bunchHalo, bunchGlow;
		private Renderer bunchHaloRenderer, bunchGlowRenderer;
		private RopeFire hornFire;
		private PartyFavorsWeapon favorsWeapon;
		private int fireTier, zapTier, holyTier, pinTier, bunchLook = -1;
		private float sparkleTimer, bunchArcTimer;
		private const int MaxShells = 24;
		private readonly List<Shell> shells = new List<Shell>(MaxShells);   // crossettes in the trail (global cap: 24)
		private float haloShown, haloFlare;

		/// <summary>How far ribbon copies reach for (a close one leaves the ribbon where the carrier is).</summary>
		public const float RibbonReach = 3f;
		/// <summary>A whole ribbon end is this far from its balloon.</summary>
		public const float RibbonRing = 2f;
		/// <summary>Balloons a ribbon end carries.</summary>
		public const int RibbonPerCopy = 3;

		/// <summary>Is the carrier aloft under the jumbo balloon?</summary>
		public bool Floating => flight != null;
		protected override bool RechargeHeld => Floating;

		private int MineDrops => 3 + (AbilityLevel - 1);
		private float AloftSeconds => BalloonFlight.AloftFor(AbilityLevel);

		protected override bool TryActivate()
		{
			// Using the ability again while aloft tops up the flight and resets the drop count, so
			// a new round of MineDrops falls. It doesn't start a second flight.
			if (flight != null)
			{
				flight.TopUp(AloftSeconds);
				if (jumbo != null) jumbo.TopUp(AnimalChance);
				drops = 0;
				dropTimer = 0.2f;
				Health.GrantInvulnerability(0.4f);
				Sfx.Play(SfxId.BalloonFill, 0.4f, 1.2f, 0.06f);
				Popup("MORE HELIUM!", Magenta, 1f);
				return true;
			}
			// The dash ends first so the flight starts from the plain movement velocity.
			Controller.EndDash();
			flight = new BalloonFlight(Controller.Velocity, Controller.AimDirection, AloftSeconds);
			Controller.Carry = flight.Velocity;
			// GatherMines compares mine times against this, so it must be set before the first
			// Update of the flight.
			floatStartedAt = Time.time;
			dropTimer = 0.15f;
			drops = 0;
			landing = false;
			Health.GrantInvulnerability(LiftGrace);
			StartJumbo();
			if (Anim != null) Anim.Bounce(-0.8f);
			Sfx.Play(SfxId.BalloonFill, 0.55f, 1f, 0.06f);
			Popup("UP, UP AND AWAY!", Magenta, 1.1f);
			return true;
		}

		private void UpdateFloat(float dt)
		{
			Regrow(dt);
			Splay(dt);
			// Once the flight is gone, the only work left is the awakened landing while landing is
			// set.
			if (flight == null) { if (landing) Touchdown(dt); return; }
			// Death or a jump during play lets go at once, before the flight steps again this
			// frame.
			if (Health.IsDead ||
				(IsPlaying && GameInput.JumpPressed))
			{ LetGo(); return; }

			// Mines drop once the lift is past its first stage.
			bool startingUp = flight.Off;
			// A grounded carrier reports zero clearance, which skips the raycast.
			flight.Step(dt, Controller.IsGrounded ? 0f : FeetAboveGround(), Controller.WishDirection, 4.6f * AbilityReach);
			if (flight.Phase == BalloonFlight.Stage.Done) { if (Anim != null && Controller.IsGrounded) Anim.Stomp(AnimalChance); LetGo(); return; }
			Controller.Carry = flight.Velocity;
			if (!startingUp && flight.Off) LiftOff();
			if (AbilityMastered) Health.GrantInvulnerability(0.15f);
			// No mines drop while still lifting. Later drops are spaced at most 0.4 s apart, or
			// closer so all MineDrops fit in the aloft time.
			if (flight.Phase != BalloonFlight.Stage.Filling)
			{
				dropTimer -= dt;
				if (dropTimer <= 0f && drops < MineDrops)
				{
					dropTimer = Mathf.Min(0.4f, flight.AloftTime / MineDrops);
					drops++;
					Vector3 dropAt = transform.position + Vector3.down * 0.7f - flight.Heading * 0.25f;
					// Dropped a little behind the carrier.
					DropMine(dropAt, dropAt);
					Sfx.Play(SfxId.Squeak, 0.18f, Random.Range(1.7f, 2f));
				}
			}
			if (EquipmentCombat.Has(44)) GatherMines();
			if (jumbo != null) jumbo.Lead = flight.Velocity;
			if (flight.Phase == BalloonFlight.Stage.Leaking && jumbo != null) jumbo.Leak();
			if (Anim != null)
			{
				Anim.hangRight = false;
				Anim.hang = flight.Phase == BalloonFlight.Stage.Filling ? ProcAnim.SmoothRange(0f, 0.45f, flight.Fill) : 1f;
				// hang along the jumbo's string
				if (jumbo != null) Anim.HangPull = jumbo.StringDir;
			}
		}

		/// <summary>Ground clearance for the lift and sinking checks. Infinite when nothing
		/// is under the carrier within reach.</summary>
		private float FeetAboveGround()
		{
			// The mask leaves out Unity's built-in Ignore Raycast layer.
			// Triggers are ignored too. Anything more than 12 units below counts as nothing
			// underneath.
			if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, 12f,
				Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
				return Mathf.Max(0f, Controller.FeetY - hit.point.y);
			return float.PositiveInfinity;
		}

		/// <summary>The carrier has just left the ground: a bounce, a honk and a dust ring.</summary>
		private void LiftOff()
		{
			if (Anim != null)
			{
				Anim.Bounce(1.5f);
				Anim.HangKick(1f);
				Anim.Throw(true, -125f, 0.25f);
			}
			Sfx.Play(SfxId.Honk, 0.5f, 1.25f, 0.06f);
			Sfx.Play(SfxId.Whoosh, 0.25f, 1.5f, 0.06f);
			Fx.Ring(transform.position + Vector3.down * 0.85f, LiftDust, 1.1f, 16, 0.3f);
		}

		private void LetGo()
		{
			if (flight == null) return;
			// The velocity is taken before flight is cleared, because a released jumbo drifts off
			// with it.
			Vector3 carried = flight.Velocity;
			flight = null;
			if (AbilityMastered) ReportGuard(Time.time - floatStartedAt);
			Controller.Carry = null;
			if (Anim != null) { Anim.hang = 0f; Anim.Throw(false, -150f, 0.15f); }
			if (jumbo != null)
			{
				// Awakened: the jumbo pops; otherwise it drifts off with the flight's speed.
				if (AbilityAwakened) jumbo.Pop();
				else jumbo.Release(carried);
				jumbo = null;
			}
			StartRegrow();
			// Only an awakened signature sets up the landing blast. Touchdown then runs from
			// UpdateFloat.
			landing = AbilityAwakened;
			landingClock = 0f;
		}

		/// <summary>The signature: a jumbo balloon swells up from the bunch and carries the clown.</summary>
		private void StartJumbo()
		{
			// A regrow still running is snapped to full size first, so two slots are never out of
			// the bunch at once.
			FinishRegrow();
			Transform hand = Rig != null ? Rig.Point("Bunch") : null;
			if (hand == null) hand = transform;
			Color bunchColor = BalloonColors[Random.Range(0, BalloonColors.Length)];
			// The jumbo is built FROM a balloon in their hand: its colour and material, and
			// the slot it left regrows later.
			Vector3 bunchAt = hand.position + Vector3.up * 0.9f;
			Material dressed = null;
			jumboSlot = -1;
			if (bunchBalls.Count > 0)
			{
				jumboSlot = Random.Range(0, bunchBalls.Count);
				bunchColor = bunchColors[jumboSlot];
				// A dressed balloon brings its material into the jumbo.
				if (zapTier > 0 || holyTier > 0) dressed = bunchBodies[jumboSlot].sharedMaterial;
				bunchAt = bunchBalls[jumboSlot].parent.position;
				// The chosen bunch slot is hidden while its balloon is the jumbo. StartRegrow or
				// OnDisable shows it again.
				Slot(jumboSlot).gameObject.SetActive(false);
			}
			jumbo = LiftBalloon.Inflate(World.Root, hand, bunchColor, bunchAt, 0.42f, dressed);
		}
		// The slot a bunch balloon hangs from: knot -> balloon -> slot.
		private Transform Slot(int i) { return bunchBalls[i].parent.parent; }

		/// <summary>The bunch's strands splay out sideways while the jumbo hangs and fold
		/// back when it is gone: each to its own direction.</summary>
		private void Splay(float dt)
		{
			float want = jumbo != null ? 1f : 0f;
			// Once fully folded back with no jumbo, the springs are left alone.
			if (want == 0f && splay < 0.001f) return;
			splay = ProcAnim.Damp(splay, want, want > splay ? 6f : 3f, dt);
			if (want == 0f && splay < 0.001f) splay = 0f;
			// The spring and sideways tables are built lazily on first use, sized to the bunch as
			// it was when the looks were set up.
			if (bunchSprings == null)
			{
				bunchSprings = new SpringBone[bunchBalls.Count];
				bunchOut = new Vector2[bunchBalls.Count];
				for (int i = 0; i < bunchBalls.Count; i++)
				{
					SpringBone s = Slot(i).GetComponent<SpringBone>();
					bunchSprings[i] = s;
					Vector3 up = (s != null ? s.RestRotation : Slot(i).localRotation) * Vector3.up;
					Vector2 o = new(up.x, up.z);
					// A strand pointing nearly straight up has no usable sideways direction, so it
					// falls back to 72° steps around the circle (five strands per full turn).
					if (o.sqrMagnitude < 1e-4f)
						o = new Vector2(Mathf.Sin(i * 72f * Mathf.Deg2Rad), Mathf.Cos(i * 72f * Mathf.Deg2Rad));
					o.Normalize();
					bunchOut[i] = new Vector2(o.y, -o.x); // the strand's off-axis sideways
				}
			}
			for (int i = 0; i < bunchSprings.Length; i++)
				if (bunchSprings[i] != null)
					bunchSprings[i].Lean = bunchOut[i] * (SplayLean * splay);
		}

		/// <summary>The balloon that became the jumbo grows back in its bunch slot.</summary>
		private void StartRegrow()
		{
			// No slot was taken when the bunch was empty, so there is nothing to regrow.
			if (jumboSlot < 0) return;                       // the balloon they left with
			FinishRegrow();
			regrowSlot = jumboSlot; jumboSlot = -1;          // the slot waits for its own balloon
			regrowClock = 0f;
			Slot(regrowSlot).gameObject.SetActive(true);
			// The slot comes back at almost zero scale. Regrow then grows it; it never reaches
			// exactly zero.
			bunchBalls[regrowSlot].parent.localScale = Vector3.one * 0.01f;
		}

		private void Regrow(float dt)
		{
			if (regrowSlot < 0) return;
			regrowClock += dt;
			const float Growth = 0.45f;
			// t stays below zero for the first 0.27 s (0.6 × 0.45), and the ease reaches 1 at 0.72
			// s. Until then scale is clamped to 0.01.
			float t = regrowClock / Growth - 0.6f;           // waits a little before swelling
			bunchBalls[regrowSlot].parent.localScale =
				Vector3.one * Mathf.Max(0.01f, ProcAnim.EaseOutBack(Mathf.Clamp01(t), 1.6f));
			if (t >= 1f) { regrowSlot = -1; Sfx.Play(SfxId.Squeak, 0.15f, 2.1f); }
		}

		private void FinishRegrow()
		{
			if (regrowSlot < 0) return;
			bunchBalls[regrowSlot].parent.localScale = Vector3.one;
			regrowSlot = -1;
		}

		private void OnDisable()
		{
			// Releasing on death must not leave the body drifting on a carry.
			if (Controller != null) Controller.Carry = null;
			flight = null;
			landing = false;
			if (jumbo != null) { jumbo.Remove(); jumbo = null; }
			// The bound check guards against a slot index left from before the bunch was set up.
			if (jumboSlot >= 0 && jumboSlot < bunchBalls.Count) Slot(jumboSlot).gameObject.SetActive(true);
			jumboSlot = -1;
			FinishRegrow();
		}

		/// <summary>The awakened landing: an area blast where the clown comes down.</summary>
		private void Touchdown(float dt)
		{
			landingClock += dt;
			// The blast waits for the ground, but fires after 2.5 s anyway so a long fall can't
			// hold it off forever.
			if (!Controller.IsGrounded && landingClock < 2.5f) return;  // waits until grounded, capped
			landing = false;
			Vector3 at = transform.position + Vector3.down * 0.9f;
			float radius = 3.2f * Stats.Get(StatType.Area) * AbilitySize;
			DamageArea(at, radius, PopDamage * 1.2f * AbilityPower, 10f, true, Element.None, CarrierType.None);
			for (int i = 0; i < 4; i++)
				Fx.Burst(FxKind.Debris, at + Vector3.up * 0.4f, BalloonColors[i % BalloonColors.Length], 8, 6f, 0.07f, 0.9f, 0.5f);
			Fx.Ring(at + Vector3.up * 0.1f, Magenta, radius, 28, 0.45f);
			Sfx.Play(SfxId.Pop, 0.8f, 0.8f);
			Sfx.Play(SfxId.Honk, 0.4f, 0.9f);
		}

		// --- the looks ------------------------------------------------------------------
		// Fire: the horn's flame, sparklers in the bunch, fireworks on dressed pops.
		// Electricity: neon balloons and arcs across the bunch, sparking pops.
		// Holiness: pearl balloons and a halo over the bunch, holy pops.
		// Pins: a pulse of the orbiting blades on each new tier.

		public Vector3 HornTip => hornTip != null ? hornTip.position : transform.position;
		public Vector3 WigTop => Rig != null && Rig.Head != null ? Rig.Head.position : transform.position + Vector3.up * 0.75f;
		/// <summary>The hand the bunch is held in.</summary>
		public Vector3 BunchHand => Rig != null ? Rig.PointPosition("Bunch") : transform.position;
		/// <summary>The middle of the balloons, so sparks and arcs aim at the bunch's centre
		/// instead of its held end.</summary>
		public Vector3 BunchMiddle
		{
			get
			{
				// With no bunch, one unit above the hand stands in for the middle.
				if (bunchBalls.Count == 0) return BunchHand + Vector3.up;
				Vector3 sum = Vector3.zero;
				for (int i = 0; i < bunchBalls.Count; i++) sum += bunchBalls[i].position;
				return sum / bunchBalls.Count;
			}
		}
		private Vector3 Feet => transform.position + Vector3.down * 0.9f;

		private void SetUpLooks()
		{
			// Every balloon knot in the bunch: what the tiers dress and spark from.
			Transform hand = Rig != null ? Rig.Point("Bunch") : null;
			if (hand != null)
				for (int i = 0; i < hand.childCount; i++)
				{
					// Each bunch child holds Balloon/Balloon. The inner node's Renderer is kept as
					// the knot, and children missing it are skipped.
					Transform b = hand.GetChild(i).Find("Balloon");
					Transform knot = b != null ? b.Find("Balloon") : null;
					Renderer rend = knot != null ? knot.GetComponent<Renderer>() : null;
					if (rend == null) continue;
					bunchBalls.Add(knot); bunchBodies.Add(rend); bunchMaterials.Add(rend.sharedMaterial);
					// Bunch colours go through the palette in order, so slot i always takes colour
					// i mod 6.
					bunchColors.Add(BalloonColors[bunchColors.Count % BalloonColors.Length]);
				}
			// a flame at the horn's bell in the right hand
			if (Rig != null && Rig.HandR != null)
			{
				hornTip = ModelKit.Pivot(Rig.HandR, "Horn Bell", new Vector3(0f, 0.04f, 0.24f));
				hornFire = RopeFire.On(this).Ball(hornTip, 0.05f, 0.45f);
			}
			bunchHalo = KitchenHalo.Ring(transform, "Bunch Halo", out bunchHaloRenderer);
			bunchGlow = KitchenHalo.Glow(transform, "Bunch Glow", out bunchGlowRenderer);
			bunchHalo.gameObject.SetActive(false);
			bunchGlow.gameObject.SetActive(false);
		}

		private PartyFavorsWeapon Favors
		{
			get
			{
				// The weapon is looked up once and cached. While the player has none, the lookup
				// runs again each call.
				if (favorsWeapon == null && Player != null && Player.Weapons != null)
					favorsWeapon = Player.Weapons.Get(typeof(PartyFavorsWeapon)) as PartyFavorsWeapon;
				return favorsWeapon;
			}
		}

		private void UpdateLooks(float dt)
		{
			PartyFavorsWeapon w = Favors;
			int fire = w != null ? w.FireLevel : 0, zap = w != null ? w.ZapLevel : 0, holy = w != null ? w.HolyLevel : 0,
				pin = w != null ? w.PinLevel : 0;
			// The horn's flame follows the fire level.
			if (hornFire != null && hornFire.Level != fire) hornFire.Set(fire, false);
			int t = PartyLooks.Tier(fire);
			// Tier changes are stored both ways, but the fanfare plays only when a tier goes up.
			if (t != fireTier) { bool up = t > fireTier; fireTier = t; if (up) FireTierUp(fire, t); }
			t = PartyLooks.Tier(zap);
			if (t != zapTier) { bool up = t > zapTier; zapTier = t; if (up) ZapTierUp(t); }
			t = PartyLooks.Tier(holy);
			if (t != holyTier) { bool up = t > holyTier; holyTier = t; if (up) HolyTierUp(t); }
			t = PartyLooks.Tier(pin);
			if (t != pinTier) { bool up = t > pinTier; pinTier = t; if (up) PinTierUp(t); }
			DressBunch();
			if (fireTier > 0) Sparklers(dt);
			if (zapTier > 0) BunchStatic(dt);
			if (shells.Count > 0) Crossettes();
		}

		private void DressBunch()
		{
			// Tiers are folded into one key so the materials are only rebuilt when a tier changes.
			// The zap tier is weighted by 8 to keep the key unique, which assumes holy tiers stay
			// below 8.
			int look = zapTier * 8 + holyTier;  // both families can lead the bunch (all neon tiers outrank all holy ones)
			if (look == bunchLook) return;
			bunchLook = look;
			for (int i = 0; i < bunchBodies.Count; i++)
				if (bunchBodies[i] != null)
					bunchBodies[i].sharedMaterial = zapTier > 0 ? Prims.GlowMat(PartyLooks.Neon(bunchColors[i], zapTier)) :
						holyTier > 0 ? Prims.GlowMat(PartyLooks.Pearl(bunchColors[i], holyTier)) : bunchMaterials[i];
		}

		private void Sparklers(float dt)
		{
			sparkleTimer -= dt;
			if (sparkleTimer > 0f || bunchBalls.Count == 0) return;
			// The interval shrinks from 0.12 s at tier 1 to 0.04 s at tier 5.
			sparkleTimer = Mathf.Lerp(0.12f, 0.04f, (fireTier - 1) / 4f);
			Transform b = bunchBalls[Random.Range(0, bunchBalls.Count)];
			// The slot that became the jumbo is inactive, so a pick that lands on it skips this
			// spark.
			if (!b.gameObject.activeInHierarchy) return;   // the balloon leaving has none
			Vector3 p = b.position + Vector3.down * 0.2f; // just under the knot
			Fx.Burst(FxKind.Spark, p, PartyLooks.Sparkle, 1 + fireTier / 2, 1.2f + 0.2f * fireTier, 0.05f + 0.01f * fireTier, 0.25f, 0.02f);
			if (fireTier >= 4 && Random.value < 0.2f) // a puff of smoke off a hot balloon
				Fx.Burst(FxKind.Puff, p, PartyLooks.Smoke, 1, 0.4f, 0.14f, 0.6f, 0.03f);
		}

		private void BunchStatic(float dt)
		{
			bunchArcTimer -= dt;
			if (bunchArcTimer > 0f || bunchBalls.Count < 2) return;
			bunchArcTimer = Mathf.Lerp(0.5f, 0.12f, (zapTier - 1) / 4f) * Random.Range(0.6f, 1.4f);
			Color c = PartyLooks.Arc(zapTier);
			float seg = 0.02f + 0.006f * zapTier;
			// b is chosen as an offset of 1 to Count-1 from a, so it is never the same balloon as
			// a. That is why at least two balloons are needed.
			int a = Random.Range(0, bunchBalls.Count), b = (a + Random.Range(1, bunchBalls.Count)) % bunchBalls.Count;
			if (!bunchBalls[a].gameObject.activeInHierarchy || !bunchBalls[b].gameObject.activeInHierarchy) return;
			Vector3 p = bunchBalls[a].position;
			// a stray spark at the first tier, balloon to balloon above it, now and then up to the wig
			if (zapTier >= 3 && Random.value < AnimalChance)
				ZapArc.Play(p, WigTop, c, 0.09f, seg);
			else
				ZapArc.Play(p, zapTier >= 2 ? bunchBalls[b].position : p + Random.onUnitSphere * 0.3f, c, 0.07f, seg);
			Fx.Burst(FxKind.Spark, p, c, 1 + zapTier / 2, 1.5f, 0.05f, 0.15f, 0.05f);
		}

		private struct Shell { public float At; public Vector3 Pos; public Color Color; public int Tier; }

		private void Crossettes()
		{
			float now = Time.time;
			using (AttackFx.Begin())
			{
				for (int i = shells.Count - 1; i >= 0; i--)
				{
					Shell s = shells[i];
					// Shells are walked backward so RemoveAt doesn't skip entries. A shell not yet
					// due stays for a later frame.
					if (now < s.At) continue;
					shells.RemoveAt(i);
					Fx.Burst(FxKind.Spark, s.Pos, s.Color, 6 + s.Tier, 3f, 0.07f, 0.3f, 0.05f);
					Fx.Burst(FxKind.Spark, s.Pos, Color.white, 2, 4f, 0.12f, 0.08f, 0.02f);
					Sfx.Play(SfxId.FireballBoom, 0.05f, Random.Range(2f, 2.3f));
				}
			}
		}

		/// <summary>The floating halo, a step behind Update so the bunch has been moved
		/// before the rings go around it.</summary>
		private void LateUpdate()
		{
			if (bunchHalo == null) return;              // looks not set up yet
			float dt = Time.deltaTime;
			haloShown = Mathf.MoveTowards(haloShown, holyTier > 0 ? 1f : 0f, dt * 3f);
			haloFlare = Mathf.MoveTowards(haloFlare, 0f, dt * 3f);
			Camera cam = Camera.main;
			// The halo shows while fading in or out, and only when there are bunch balls to hang
			// it over.
			bool shown = haloShown > 0.01f && bunchBalls.Count > 0;
			bunchHalo.gameObject.SetActive(shown);
			// The glow needs a camera, since it turns to face Camera.main.
			bunchGlow.gameObject.SetActive(shown && holyTier >= 2 && cam != null);
			if (!shown) return;
			int top = Mathf.Max(1, holyTier);
			float time = Time.time;
			Color c = PartyLooks.Halo(top);
			// sit on the BUNCH, not the hand: the halo hangs just over the highest
			// balloon, centred on the middle of the bunch.
			Vector3 hold = BunchMiddle;
			Vector3 over = bunchBalls[0].position;
			for (int i = 1; i < bunchBalls.Count; i++)
				if (bunchBalls[i].position.y > over.y) over = bunchBalls[i].position;
			// a gentle bob and wobble, a little higher per tier
			Vector3 pos = new Vector3(hold.x, over.y + 0.32f + 0.02f * top + 0.03f * Mathf.Sin(time * 2.4f), hold.z);
			bunchHalo.SetPositionAndRotation(pos,
				Quaternion.Euler(7f * Mathf.Sin(time * 1.6f), 0f, 6f * Mathf.Cos(time * 1.2f)));
			bunchHalo.localScale = Vector3.one * ((0.22f + 0.03f * top) * (1f + 0.5f * haloFlare) * haloShown);
			KitchenHalo.Tint(bunchHaloRenderer, c * (1.3f + 0.3f * top + 2f * haloFlare), haloShown);
			// Without the glow, the cam read above is never used, so a null camera is never
			// dereferenced.
			if (!bunchGlow.gameObject.activeSelf) return;
			// a soft glow facing the camera between the bunch and the halo
			bunchGlow.SetPositionAndRotation(Vector3.Lerp(hold, pos, 0.3f), cam.transform.rotation);
			bunchGlow.localScale = Vector3.one * ((0.9f + 0.12f * top) * (1f + 0.5f * haloFlare));
			KitchenHalo.Tint(bunchGlowRenderer, c, (0.14f + 0.05f * top) * haloShown + 0.4f * haloFlare);
		}

		/// <summary>Flares the halo up to at least the given strength.</summary>
		public void FlareHalo(float k) => haloFlare = Mathf.Max(haloFlare, k);

		private void FireTierUp(int level, int tier)
		{
			FireRopeLook look = FireRopeLooks.For(level);
			if (hornFire != null) hornFire.Ignite();
			// All tier-up effects centre on the bunch middle, which BunchMiddle falls back to near
			// the hand when the bunch is empty.
			Vector3 all = BunchMiddle;
			for (int i = 0; i < 2 + tier; i++)
				Fx.Burst(FxKind.Spark, all + Random.onUnitSphere * 0.6f, BalloonColors[i % BalloonColors.Length], 10,
					4f + tier, 0.08f, 0.45f, 0.05f);
			Fx.Burst(FxKind.Spark, all, PartyLooks.Sparkle, 16 + 4 * tier, 6f, 0.07f, 0.4f, 0.1f);
			// a burst at the horn and a ring of fire at the feet
			RopeFire.Burst(HornTip, level, 1.2f);
			RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
			Popup(PartyLooks.FireName(tier), look.Outer, 1.25f);
			Sfx.Play(SfxId.FireballBoom, 0.3f, 1.7f);
			Sfx.Play(SfxId.Honk, 0.4f, 0.85f);
			if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
		}

		private void ZapTierUp(int tier)
		{
			Color c = PartyLooks.Arc(tier);
			Vector3 top = WigTop;
			for (int i = 0; i < bunchBalls.Count; i++)
				ZapArc.Play(bunchBalls[i].position, top, c, 0.25f, 0.05f);
			for (int i = 0; i < 3 + tier; i++)
				ZapArc.Play(top, top + Random.onUnitSphere * 1.1f, c, 0.2f, 0.05f);
			Fx.Burst(FxKind.Spark, top, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
			Fx.Ring(Feet, c, 2f + 0.3f * tier, MaxShells, 0.35f);
			Popup(PartyLooks.ZapName(tier), c, 1.25f);
			Sfx.Play(SfxId.Zap, 0.5f, 1.1f);
			Sfx.Play(SfxId.Honk, 0.3f, 1.4f);
			if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
		}

		private void HolyTierUp(int tier)
		{
			Color c = PartyLooks.Halo(tier);
			KitchenBeam.Play(Feet, 1.3f, 5f + 0.5f * tier, c, 0.6f);
			Fx.Burst(FxKind.Spark, BunchMiddle, c, 12 + 3 * tier, 3f, 0.08f, 0.5f, 0.4f);
			if (tier >= 3) Fx.Burst(FxKind.Debris, BunchMiddle, PartyLooks.Feather, 10, 2f, 0.06f, 1.2f, 0.4f);
			Fx.Ring(Feet, c, 2f + 0.3f * tier, MaxShells, 0.35f);
			FlareHalo(1f);
			Popup(PartyLooks.HolyName(tier), c, 1.25f);
			Sfx.Play(SfxId.Ding, 0.4f, 1.2f);
			if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
		}

		private void PinTierUp(int tier)
		{
			// the orbiting blades pulse at once
			OrbitWeapon blades = PartyLooks.Blades;
			if (blades != null) blades.Pulse(1f);
			Fx.Burst(FxKind.Spark, BunchMiddle, PartyLooks.PinSilver, 12 + 3 * tier, 5f, 0.07f, 0.3f, 0.3f);
			Fx.Ring(Feet, PartyLooks.PinSilver, 2f + 0.3f * tier, MaxShells, 0.3f);
			Popup(PartyLooks.PinName(tier), Magenta, 1.25f);
			Sfx.Play(SfxId.Slice, 0.4f, 1.2f);
			Sfx.Play(SfxId.Pop, 0.3f, 1.6f);
			if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
		}

		/// <summary>A dropped mine wears the party favors' current levels.</summary>
		private void DressDropped(ClownBalloon b)
		{
			PartyFavorsWeapon w = Favors;
			if (w != null) b.Dress(w.FireLevel, w.ZapLevel, w.HolyLevel, w.PinLevel);
		}

		/// <summary>What the balloon leaves behind depends on how it was dressed: each look
		/// does its own thing.</summary>
		private void PopLooks(ClownBalloon b, Vector3 at, float radius)
		{
			// An undressed balloon gets only the generic pop effects that Popped already played.
			if (!b.Dressed) return;       // a plain balloon: plain banger
			using (AttackFx.Begin())
			{
				if (b.FireLevel > 0 || b.Hydrogen) Firework(b, at, radius);
				if (b.ZapLevel > 0) NeonPop(b, at, radius);
				if (b.HolyLevel > 0 && b.Blessed) HolyPop(b, at, radius);
				if (b.Pins > 0) b.ShedPins();
				b.AfterPop();
			}
		}

		private void Firework(ClownBalloon b, Vector3 at, float r)
		{
			int level = Mathf.Max(1, b.FireLevel), tier = PartyLooks.Tier(level);
			Color c = b.Color;
			Fx.Burst(FxKind.Spark, at, PartyLooks.Sparkle, 8 + 3 * tier, 4f + tier, 0.06f, 0.35f, 0.1f);
			if (tier >= 2) Fx.Burst(FxKind.Spark, at, c, 14 + 5 * tier, 6f + 1.2f * tier, 0.09f, 0.5f + 0.05f * tier, 0.05f);
			if (tier >= 3)
			{
				Fx.Burst(FxKind.Spark, at, Color.white, 5, 2f, 0.3f, 0.08f, 0.02f);
				// Shells are capped at 24 in total, so a burst of tier-3 pops adds no more once
				// the list is full.
				for (int i = 0; i < 3 && shells.Count < MaxShells; i++)
					shells.Add(new Shell { At = Time.time + 0.14f + 0.06f * i, Pos = at + Random.onUnitSphere * (0.8f + 0.25f * tier),
						Color = i % 2 == 0 ? c : PartyLooks.Sparkle, Tier = tier });
			}
			if (tier >= 4)
			{
				Fx.Burst(FxKind.Debris, at, PartyLooks.Gold, 10 + 3 * tier, 2.5f, 0.05f, 1.2f, 0.3f);
				Fx.Burst(FxKind.Puff, at, PartyLooks.Smoke, 3, 0.5f, 0.45f, 1.2f, 0.3f);
			}
			if (tier >= 5)
			{
				RopeFire.Burst(at, level, 1f);
				Fx.Ring(at, c, r * 0.8f, 20, 0.25f);
			}
			Sfx.Play(SfxId.FireballBoom, 0.08f + 0.04f * tier, Random.Range(1.6f, 1.95f));

			// Hydrogen: the balloon was filled with something flammable, and it goes off
			if (!b.Hydrogen) return;
			RopeFire.Burst(at, level, 1.4f + 0.2f * tier);
			RopeFire.Ring(at + Vector3.down * 1.1f, level, 1f + 0.3f * tier);
			Fx.Burst(FxKind.Spark, at, c, MaxShells + 4 * tier, 9f, 0.12f, 0.6f, 0.1f);
			Vector3 away = at - transform.position;
			// The camera shakes only for hydrogen pops within 15 units of the clown.
			if (away.sqrMagnitude < 15f * 15f) ThirdPersonCamera.Shake(0.04f + 0.015f * tier);
		}

		private static void NeonPop(ClownBalloon b, Vector3 at, float r)
		{
			int tier = PartyLooks.Tier(b.ZapLevel);
			Color c = PartyLooks.Arc(tier);
			for (int i = 0; i < 2 + tier; i++)
			{
				Vector3 dir = Random.onUnitSphere;
				// Arcs are flattened vertically so they spread mostly sideways across the blast.
				dir.y *= 0.4f;
				ZapArc.Play(at, at + dir.normalized * r * Random.Range(0.5f, 0.9f), c, 0.14f, 0.035f + 0.01f * tier);
			}
			Fx.Burst(FxKind.Spark, at, PartyLooks.Neon(b.Color, tier), 8 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
			if (tier >= 3) Fx.Ring(at + Vector3.down * 1.1f, c, r * 0.7f, 18, 0.2f);
			if (tier >= 5) Fx.Burst(FxKind.Spark, at, Color.white, 10, 8f, 0.15f, 0.12f, 0.05f);
			Sfx.Play(SfxId.Zap, 0.12f + 0.03f * tier, Random.Range(1.3f, 1.6f));
		}

		private static void HolyPop(ClownBalloon b, Vector3 at, float r)
		{
			int tier = PartyLooks.Tier(b.HolyLevel);
			Color c = PartyLooks.Halo(tier);
			Vector3 under = at + Vector3.down * 1.2f;
			if (World.TryGround(at, at.y, out float ground)) under.y = ground;
			Fx.Burst(FxKind.Spark, at, c, 10 + 3 * tier, 4f, 0.08f, 0.45f, 0.1f);
			Fx.Burst(FxKind.Puff, at, c, 3 + tier, 1f, 0.15f, 0.7f, 0.15f);
			Fx.Ring(under + Vector3.up * 0.1f, c, r * 0.6f, 18, 0.25f);
			if (tier >= 3) Fx.Burst(FxKind.Debris, at, PartyLooks.Feather, 6 + tier, 2f, 0.06f, 1.1f, 0.15f);
			if (tier >= 4) KitchenBeam.Play(under, 0.8f + 0.1f * tier, 3.5f + 0.6f * tier, c, 0.45f);
			Sfx.Play(SfxId.Ding, 0.1f + 0.03f * tier, Random.Range(1.5f, 1.8f));
		}
	}
}
