using System;
using UnityEngine;

namespace BrateNo
{
	/// <summary>
	/// The Open Grave: a pit the grave digger leaves behind. Enemies standing in it are
	/// tripped and hurt, it fills with charge, and it wears a look for each upgrade the
	/// kit holds: a burning mouth for fire, a lightning rod for zap, a heap of bones for
	/// the saw, and a cross with candles while it is consecrated.
	/// </summary>
	public class OpenGrave : MonoBehaviour
	{
		int holyFrame = -10;
		int holyLevel;
		float holyFade;
		float souls;
		float hallow;
		bool holyDressed;
		Renderer stone, stoneTop, crossV, crossH;
		Material stonePlain, stoneTopPlain;
		Transform rip, cross;
		Transform[] candles;
		Transform[] flames;
		Renderer[] candleGlows;
		readonly static Vector3[] CandleSpots =
		{
			new Vector3(-0.58f, 0f, -0.85f), new Vector3(-0.58f, 0f, 0.62f),
			new Vector3( 0.30f, 0f, -1.08f), new Vector3( 0.44f, 0f, 1.02f),
		};
		readonly static Vector3 StoneTop = new Vector3(0f, 0.97f, 1.05f);

		/// <summary>Set a level's tribute and mark the moment. `level` <= 0 lets the grave fade back to plain.</summary>
		public void Consecrate(int level)
		{
			// HolyShown and UpdateHallowed count a consecration as live only while this frame is
			// at most one frame behind the current one. A caller has to renew it every frame, or
			// every other frame, or the look starts fading out.
			holyFrame = Time.frameCount;
			holyLevel = level;
		}

		/// <summary>True while any of the holy look is showing.</summary>
		public bool HolyShown => holyFade > 0.01f || (holyLevel > 0 && Time.frameCount - holyFrame <= 1);

		/// <summary>A flare of the holy look: the cross swells and the candles flare, then settle.</summary>
		public void Hallow() => hallow = 1f;

		void UpdateHallowed(float dt)
		{
			// This is the same liveness test as HolyShown. Here it decides whether the fade climbs
			// and whether motes spawn.
			bool here = holyLevel > 0 && (Time.frameCount - holyFrame) <= 1;
			// The look fades in over about 1/3 s (rate 3) and fades out over about 2/3 s (rate
			// 1.5).
			holyFade = Mathf.MoveTowards(holyFade, here ? 1f : 0f, dt * (here ? 3f : 1.5f));
			// A Hallow flare decays from 1 to 0 in half a second.
			hallow = Mathf.MoveTowards(hallow, 0f, dt * 2f);
			// Once fully faded, the plain stone is restored a single time, guarded by holyDressed,
			// and the rest of the look is skipped.
			if (holyFade <= 0f)
			{
				if (holyDressed) Undress();
				return;
			}
			// holyLevel may already be 0 while the look fades out. Clamping it to 1 keeps the tier
			// valid so the fade-out still draws.
			int t = GraveLooks.Tier(Mathf.Max(1, holyLevel));

			// BuildHallowed records the stone's plain materials. It must run before the first
			// Paint below, or the marble would be saved as "plain".
			if (candles == null) BuildHallowed();
			holyDressed = true;
			// The stone swaps between plain and marble at half fade, because a material cannot
			// fade.
			bool full = holyFade > 0.5f;

			// The marble stone. Plain stone while the look is only half faded in.
			Paint(stone, full ? Prims.GlowMat(GraveLooks.Marble(t)) : stonePlain);
			Paint(stoneTop, full ? Prims.GlowMat(GraveLooks.Marble(t)) : stoneTopPlain);

			// The cross from tier 2 up. It scales in with the fade rather than popping.
			float crossUp = t >= 2 ? holyFade : 0f;
			if (cross != null)
			{
				cross.gameObject.SetActive(crossUp > 0.01f);
				// A flare swells the cross by up to 15 % on top of its fade-in scale.
				cross.localScale = Vector3.one * crossUp * (1f + 0.15f * hallow);
				if (crossUp > 0.01f)
				{
					var m = Prims.GlowMat(GraveLooks.Holy(t));
					Paint(crossV, m);
					Paint(crossH, m);
				}
			}
			// The painted RIP hides once the cross is half grown, so the two never overlap for
			// long.
			if (rip != null) rip.gameObject.SetActive(crossUp < 0.5f);

			// Candles — four of them.
			int lit = GraveLooks.Candles(t);
			var camT = Camera.main;
			float now = Time.time;
			for (int i = 0; i < candles.Length; i++)
			{
				float up = i < lit ? holyFade : 0f;
				candles[i].gameObject.SetActive(up > 0.01f);
				if (up <= 0.01f) continue;
				candles[i].localScale = Vector3.one * up;
				// The flicker stays in 0.85..1.15. The grave's z position seeds the noise so
				// neighbouring graves do not flicker in step.
				float flick = 0.85f + 0.30f * Mathf.PerlinNoise(now * 7f + i * 3.1f, Position.z);
				float flameScale = (t >= 5 ? 1.3f : 1f) * (1f + 0.6f * hallow);
				flames[i].localScale = new Vector3(flameScale, flameScale * flick, flameScale);
				flames[i].localRotation = Quaternion.Euler(6f * Mathf.Sin(now * 5f + i), 0f, 6f * Mathf.Cos(now * 4.3f + i));
				// Without a main camera the glow sprites cannot be turned to face it, so only the
				// wax and flame update.
				if (camT == null) continue;
				var b = candleGlows[i].transform;
				b.SetPositionAndRotation(flames[i].position, camT.transform.rotation);
				// The glow size grows with tier: tier 1 gives 0.26 and tier 5 gives 0.42, before
				// flicker and flame scale.
				b.localScale = Vector3.one * (0.22f + 0.04f * t) * flick * flameScale;
				KitchenHalo.Tint(candleGlows[i], new Color(1f, 0.82f, 0.45f), (0.35f + 0.05f * t) * up + 0.30f * hallow);
			}

			// Motes while the consecration is live.
			if (!here) return;
			souls -= dt;
			if (souls > 0f) return;
			// The mote interval runs from 0.9 s at tier 1 to 0.25 s at tier 5. It then varies by
			// ±40 % and is 30 % shorter while charged.
			souls = Mathf.Lerp(0.9f, 0.25f, (t - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f) * (IsCharged ? 0.7f : 1f);
			var p = transform.TransformPoint(new Vector3(
				UnityEngine.Random.Range(-0.30f, 0.30f), 0.1f, UnityEngine.Random.Range(-0.7f, 0.7f)));
			var col = GraveLooks.Holy(t);
			using var fx = AttackFx.Begin();
			Fx.Burst(FxKind.Puff, p, new Color(col.r, col.g, col.b, 0.45f), 1, 0.5f, 0.22f + 0.03f * t, 1.6f, 0.05f);
			Fx.Burst(FxKind.Spark, p + Vector3.up * 0.2f, col, 1, 0.4f, 0.06f, 1.4f, 0.1f);
		}

		/// <summary>
		/// The material is assigned only when it changes, to avoid reassigning a renderer every
		/// frame. Null renderers or materials are ignored.
		/// </summary>
		static void Paint(Renderer r, Material m)
		{ if (r != null && m != null && r.sharedMaterial != m) r.sharedMaterial = m; }

		/// <summary>
		/// The consecration is over — put the plain stone back and hide the cross and candles.
		/// </summary>
		void Undress()
		{
			// This runs once per fade-out, because UpdateHallowed only calls it while holyDressed
			// is set.
			holyDressed = false;
			Paint(stone, stonePlain);
			Paint(stoneTop, stoneTopPlain);
			if (cross != null) cross.gameObject.SetActive(false);
			if (rip != null) rip.gameObject.SetActive(true);
			if (candles != null) foreach (var t in candles) t.gameObject.SetActive(false);
		}

		void BuildHallowed()
		{
			var looks = Looks;
			stone = transform.Find("Headstone")?.GetComponent<Renderer>();
			stoneTop = transform.Find("Headstone Top")?.GetComponent<Renderer>();
			// These are the unconsecrated materials that Undress and the half-faded state paint
			// back.
			if (stone != null) stonePlain = stone.sharedMaterial;
			if (stoneTop != null) stoneTopPlain = stoneTop.sharedMaterial;
			rip = transform.Find("RIP");

			// The cross: a vertical bar with a horizontal arm.
			cross = ModelKit.Pivot(looks, "Cross of Light", new Vector3(0f, 0.43f, 0.982f));
			crossV = ModelKit.Part(cross, PrimitiveType.Cube, GraveLooks.Moonlight, Vector3.zero,
				new Vector3(0.05f, 0.40f, 0.015f), glow: true, name: "Upright").GetComponent<Renderer>();
			crossH = ModelKit.Part(cross, PrimitiveType.Cube, GraveLooks.Moonlight,
				new Vector3(0f, 0.08f, 0f), new Vector3(0.26f, 0.05f, 0.015f), glow: true, name: "Arms").GetComponent<Renderer>();
			KitchenHalo.SetLayer(cross, looks.gameObject.layer);

			// Candles: a pillar of wax, its flame, and a glow sprite on the flame to
			// carry the visible light.
			candles = new Transform[CandleSpots.Length];
			flames = new Transform[CandleSpots.Length];
			candleGlows = new Renderer[CandleSpots.Length];
			var mesh = GraveMeshes.Candle(out var waxM, out var mesh2, out var flameM);
			for (int i = 0; i < CandleSpots.Length; i++)
			{
				// Each candle is turned a further 47° about y so the four do not look identical.
				var c = ModelKit.Pivot(looks, "Candle", CandleSpots[i], new Vector3(0f, i * 47f, 0f));
				GraveMeshes.Attach(c, "Wax", mesh, waxM, out _);
				var fl = ModelKit.Pivot(c, "Flame", GraveVoxels.FlameAt * 0.012f, Vector3.zero);
				GraveMeshes.Attach(fl, "Flame", mesh2, flameM, out _);
				KitchenHalo.Glow(c, "Glow", out candleGlows[i]);
				KitchenHalo.SetLayer(c, looks.gameObject.layer);
				// Candles start hidden. UpdateHallowed shows only as many as the tier lights.
				c.gameObject.SetActive(false);
				candles[i] = c;
				flames[i] = fl;
			}
		}
		Transform looks; Renderer pitRenderer, wispRenderer; Material pitPlain;
		LineRenderer rim; RopeFire fire; bool rimLit; float smoulder;
		MeshRenderer rod; MeshFilter rodFilter; Renderer elmo; int rodTier; float crackle, elmoFlash;
		Transform[] heap; float rattle;
		int pitKey = -1, kindleFrame = -1;
		GraveDiggerKit kit; Renderer wisp; Transform arms;
		float life, tick, boneTimer, armsTime = -1f;
		int shownCharge = -1;

		static readonly Color RimScorch = new Color(0.10f, 0.06f, 0.04f);
		const float RimX = 0.5f, RimZ = 0.95f, RimWidth = 0.09f;
		const int RimPoints = 18;

		// ------------------------------------------------------------ the looks

		Transform Looks
		{
			get
			{
				// The Looks holder is created on first use. Building it also caches the pit
				// renderer, its plain material and the wisp renderer, so nothing reads those
				// before this getter has run.
				if (looks != null) return looks;
				var go = new GameObject("Looks");
				go.transform.SetParent(transform, false);
				AttackFx.Tag(go);
				looks = go.transform;
				pitRenderer = transform.Find("Pit") ? transform.Find("Pit").GetComponent<Renderer>() : null;
				if (pitRenderer != null) pitPlain = pitRenderer.sharedMaterial;
				// wisp is assigned in Open before any update, so the wisp renderer is already
				// known here.
				wispRenderer = wisp;
				return looks;
			}
		}

		// A grave only just opened.
		bool Fresh => kit != null && (kit.GraveLife - life) < 0.25f;

		/// <summary>
		/// Updates each look of the grave, once any of them is on.
		/// </summary>
		void UpdateLooks(float dt)
		{
			if (kit == null) return;
			int fire = kit.FireLevel, zap = kit.ZapLevel, saw = kit.SawLevel;
			// Nothing on and no look standing: leave the grave alone entirely.
			if (fire <= 0 && zap <= 0 && saw <= 0 && !HolyShown && looks == null) return;
			// The value is unused. The read forces the Looks holder and the cached renderers into
			// being.
			var l = Looks;
			UpdateHellmouth(dt, fire);
			UpdateRod(dt, zap);
			UpdateHallowed(dt);
			UpdateOssuary(dt, saw);
			UpdateWisp(fire, zap);
		}

		/// <summary>The wisp takes the colour of whichever upgrade the grave wears, warming up with its charge.</summary>
		void UpdateWisp(int fireLevel, int zapLevel)
		{
			if (wispRenderer == null) return;
			// shownCharge is -1 before the first SetCharge, so the value is clamped to 0..4.
			int c = Mathf.Clamp(shownCharge, 0, 4);
			Material m;
			if (fireLevel > 0) m = Prims.GlowMat(Color.Lerp(
				new Color(0.45f, 0.10f, 0.03f), FireRopeLooks.For(fireLevel).Crack, c / 4f));
			else if (zapLevel > 0) m = Prims.GlowMat(Color.Lerp(
				new Color(0.20f, 0.30f, 0.50f), GraveLooks.Arc(GraveLooks.Tier(zapLevel)), c / 4f));
			else if (HolyShown) m = Prims.GlowMat(Color.Lerp(
				new Color(0.45f, 0.55f, 0.50f), GraveLooks.Moonlight, c / 4f));
			else m = Prims.GlowMat(Color.Lerp(
				new Color(0.30f, 0.45f, 0.35f), GraveDiggerKit.Wisp, c / 4f));
			// This overrides the wisp colour SetCharge chose, every frame, once looks are active.
			if (wispRenderer.sharedMaterial != m) wispRenderer.sharedMaterial = m;
		}

		/// <summary>
		/// The mouth. While the fire upgrade is on the pit burns: smoke, sparks, and the rim
		/// lights once the grave is charged. Otherwise the fire goes out and the pit is plain again.
		/// </summary>
		void UpdateHellmouth(float dt, int level)
		{
			if (level <= 0)
			{
				// The fire was never built, so there is nothing to put out.
				if (fire == null) return;
				fire.Level = 0;
				rim.enabled = rimLit = false;
				if (pitRenderer != null && pitPlain != null) pitRenderer.sharedMaterial = pitPlain;
				// Resetting the key makes the pit repaint when the fire returns, even at the same
				// tier and fill.
				pitKey = -1;
				return;
			}
			if (fire == null) BuildHellmouth();

			int tier = GraveLooks.Tier(level);
			// Charge 0..8 maps to fill 0..4. RoundToInt rounds halves to even, so Charge 3 gives
			// 2, 5 gives 2 and 7 gives 4.
			int fill = Mathf.RoundToInt(4f * Charge / 8f);

			// A burst fires only when the fire goes from out to lit on a grave under 0.25 s old.
			if (fire.Level <= 0 && Fresh)
			{
				using var burstFx = AttackFx.Begin();
				RopeFire.Burst(Position + Vector3.up * 0.3f, level, 1f);
			}
			fire.Level = level;
			fire.Fused = Charge >= 8;

			// The pit brightens with tier and charge.
			int key = tier * 8 + fill;
			if (key != pitKey && pitRenderer != null)
			{
				pitKey = key;
				pitRenderer.sharedMaterial = Prims.GlowMat(GraveLooks.Pit(tier, fill));
			}

			if (IsCharged != rimLit)
			{
				rimLit = IsCharged;
				rim.enabled = rimLit;
				// Kindling on charge throws no burst of its own.
				if (rimLit) Kindle(burst: false);
			}
			// Kindle set the full width this frame. Skipping the charge-based width here keeps
			// that width visible for the frame.
			if (rimLit && kindleFrame != Time.frameCount)
				rim.widthMultiplier = RimWidth * Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(4f, 8f, Charge));

			// Smoke and sparks.
			smoulder -= dt;
			if (smoulder > 0f) return;
			// The base interval is 0.6 s with the rim lit and 0.3 s otherwise. It varies by ±40 %
			// and is divided by 0.85 at tier 1 and 1.45 at tier 5.
			smoulder = (rimLit ? 0.6f : 0.30f) * UnityEngine.Random.Range(0.6f, 1.4f) / (0.7f + 0.15f * tier);
			var col = FireRopeLooks.For(level);
			var p = transform.TransformPoint(new Vector3(
				UnityEngine.Random.Range(-0.35f, 0.35f), 0.05f, UnityEngine.Random.Range(-0.8f, 0.8f)));
			using var fx = AttackFx.Begin();
			Fx.Burst(FxKind.Puff, p, col.Crack, 1, 1.2f, 0.06f + 0.01f * tier, 0.6f, 0.05f);
			if (UnityEngine.Random.value < 0.6f)
				Fx.Burst(FxKind.Puff, p + Vector3.up * 0.3f, col.SmokeColor, 1, 0.4f, 0.25f + 0.04f * tier, 0.9f, 0.1f);
		}

		/// <summary>
		/// Lights the grave's fire; with `burst`, also throws a fire burst from it.
		/// </summary>
		public void Kindle(bool burst)
		{
			// Kindle does nothing unless the fire upgrade is on and built.
			if (fire == null || fire.Level <= 0) return;
			if (rimLit) rim.widthMultiplier = RimWidth;
			kindleFrame = Time.frameCount;
			fire.Ignite();
			if (burst) RopeFire.Burst(Position + Vector3.up * 0.4f, fire.Level, 1.2f);
		}

		void BuildHellmouth()
		{
			// The rim traces the pit's mouth (x 0.5, z 0.95) and stays dark until the grave
			// is charged.
			var rg = new GameObject("Hellmouth Rim");
			rg.transform.SetParent(Looks, false);
			rg.layer = Looks.gameObject.layer;
			rim = rg.AddComponent<LineRenderer>();
			// Rim points are computed once in world space, so they match the pit only while the
			// grave stays where it was opened.
			rim.useWorldSpace = true;
			rim.loop = true;
			rim.positionCount = RimPoints;
			rim.numCapVertices = 2;
			rim.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			rim.receiveShadows = false;
			rim.sharedMaterial = Prims.UnlitMat(RimScorch);    // the scorched iron, until the grave is kindled
			rim.widthMultiplier = RimWidth;
			var pts = new Vector3[RimPoints];
			for (int k = 0; k < RimPoints; k++)
			{
				// The loop starts at -90°, so the first point sits at the pit's near end, z =
				// -RimZ.
				float a = k * Mathf.PI * 2f / RimPoints - Mathf.PI / 2f;
				// Squared-off ellipse: the sign times the square root of cos and sin.
				float c = Mathf.Cos(a), s = Mathf.Sin(a);
				var local = new Vector3(RimX * Mathf.Sign(c) * Mathf.Sqrt(Mathf.Abs(c)),
					0.04f, RimZ * Mathf.Sign(s) * Mathf.Sqrt(Mathf.Abs(s)));
				pts[k] = transform.TransformPoint(local);
			}
			rim.SetPositions(pts);
			rim.enabled = false;
			// The fire follows the rim line, so the rim must be fully built first.
			fire = RopeFire.On(Looks).Cord(rim, true, 2f, 0f);
			if (wisp != null) fire.Ball(wisp.transform, 0.5f, 0.6f);
		}

		// ------------------------------------------------------------ St Elmo's fire

		/// <summary>The tip of the lightning rod on the headstone, or the top of the stone with no rod.</summary>
		public Vector3 RodTip => transform.TransformPoint(StoneTop + Vector3.up * (rodTier > 0 ? (GraveVoxels.RodHeight[rodTier] + 2) * 0.02f : 0f));

		void UpdateRod(float dt, int level)
		{
			// Tier 0 means no zap upgrade. UpdateElmo and the crackle only see tiers of 1 and up.
			int t = level > 0 ? GraveLooks.Tier(level) : 0;
			if (t != rodTier)
			{
				bool up = t > rodTier;
				rodTier = t;
				if (t > 0 && rod == null)
				{
					// The rod is created once. After that, tier changes only swap its mesh and
					// material.
					rod = GraveMeshes.Attach(Looks, "Lightning Rod", GraveMeshes.Rod(t, out var mat), mat, out rodFilter);
					rod.transform.localPosition = StoneTop;
					elmo = null;    // rebuilt below the new tip, if the tier asks for one
				}
				if (rod != null)
				{
					rod.gameObject.SetActive(t > 0);
					// Swap the mesh with the tier.
					if (t > 0) { rodFilter.sharedMesh = GraveMeshes.Rod(t, out var m); rod.sharedMaterial = m; }
				}
				if (up && t > 0)
				{
					// Claiming a higher tier flashes the rod.
					using var rodfx = AttackFx.Begin();
					Fx.Burst(FxKind.Spark, RodTip, GraveLooks.Arc(t), 6 + t, 3f, 0.07f, 0.3f, 0.10f);
					// Only a freshly opened grave crackles.
					if (Fresh) GraveLooks.ChopZap(Position, transform.right, t, false);
				}
			}
			if (t == 0) { if (elmo != null) elmo.gameObject.SetActive(false); return; }

			UpdateElmo(dt, t);

			// The crackle. More often as the tier climbs, and more often again when the grave is charged.
			crackle -= dt;
			if (crackle > 0f) return;
			// The crackle interval shrinks from 0.9 s at tier 1 to 0.25 s at tier 5. It is 40 %
			// shorter while charged and varies by ±40 %.
			crackle = Mathf.Lerp(0.9f, 0.25f, (t - 1) / 4f)
				* (IsCharged ? 0.6f : 1f) * UnityEngine.Random.Range(0.6f, 1.4f);

			var tip = RodTip;
			var col = GraveLooks.Arc(t);
			float w = 0.025f + 0.008f * t;
			// One roll picks the arc: below 0.25 a surge (tier 3+), below 0.55 an arc down into
			// the pit, below 0.75 an arc along the mound, otherwise a stray arc from the tip. A
			// surge with no neighbour falls through to the pit arc.
			float r = UnityEngine.Random.value;
			using var fx = AttackFx.Begin();
			bool surged = false;
			if (t >= 3 && r < 0.25f)
			{
				// The surge: an arc to a neighbouring grave's rod.
				var other = Neighbour(6f);
				if (other != null) { ZapArc.Play(tip, other.RodTip, col, 0.14f, w + 0.01f); surged = true; }
			}
			if (!surged)
			{
				if (t >= 2 && r < 0.55f)
					ZapArc.Play(tip, transform.TransformPoint(new Vector3(
						UnityEngine.Random.Range(-0.3f, 0.3f), 0.03f, UnityEngine.Random.Range(-0.7f, 0.7f))), col, 0.10f, w);
				else if (t >= 2 && r < 0.75f)
				{
					// A short arc along the mound.
					var a = transform.TransformPoint(new Vector3(0.62f, 0.26f, UnityEngine.Random.Range(-0.7f, 0.7f)));
					ZapArc.Play(a,
						a + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0.05f, UnityEngine.Random.Range(-0.3f, 0.3f)),
						col, 0.07f, w * 0.8f);
				}
				else
					ZapArc.Play(tip, tip + UnityEngine.Random.onUnitSphere * (0.2f + 0.06f * t), col, 0.07f, w);
			}
			// Tier 1 throws 1 spark and tier 5 throws 3, through integer division.
			Fx.Burst(FxKind.Spark, tip, col, 1 + t / 2, 1.5f, 0.05f, 0.15f, 0.03f);
		}

		/// <summary>
		/// St Elmo's fire — a glow on the rod's tip, steady from tier 4 up and flaring on
		/// every discharge.
		/// </summary>
		void UpdateElmo(float dt, int tier)
		{
			// A flash fades out in about 1/3 s.
			elmoFlash = Mathf.MoveTowards(elmoFlash, 0f, dt * 3f);
			bool on = tier >= 4 || elmoFlash > 0.01f;
			var cam = Camera.main;
			if (!on || cam == null) { if (elmo != null) elmo.gameObject.SetActive(false); return; }
			if (elmo == null)
				KitchenHalo.Glow(Looks, "St Elmo's Fire", out elmo).gameObject.layer = Looks.gameObject.layer;
			elmo.gameObject.SetActive(true);
			float flick = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 9f, Position.x);
			var t = elmo.transform;
			t.SetPositionAndRotation(RodTip, cam.transform.rotation);
			// The steady glow size runs from 0.3 at tier 4 to 0.38 at tier 5. Below tier 4, only
			// the flash term gives it size.
			t.localScale = Vector3.one * ((tier >= 4 ? 0.3f + 0.08f * (tier - 4) : 0.2f) * flick + 0.6f * elmoFlash);
			KitchenHalo.Tint(elmo, GraveLooks.Arc(tier) * (1.4f + elmoFlash), (tier >= 4 ? 0.5f * flick : 0f) + 0.8f * elmoFlash);
		}

		/// <summary>
		/// A discharge at the rod: an arc down into the grave and a shower of sparks.
		/// </summary>
		public void RodFlash()
		{
			// A rod discharge needs a zap tier. Without one the call does nothing.
			if (rodTier <= 0) return;
			elmoFlash = 1f;
			var tip = RodTip;
			var col = GraveLooks.Arc(rodTier);
			using var fx = AttackFx.Begin();
			ZapArc.Play(tip, Position + Vector3.up * 0.05f, col, 0.12f, 0.05f + 0.01f * rodTier);
			Fx.Burst(FxKind.Spark, tip, col, 6 + rodTier, 3f, 0.08f, 0.25f, 0.08f);
		}

		OpenGrave Neighbour(float range)
		{
			if (kit == null) return null;
			OpenGrave best = null;
			// Squared distances are compared. Only graves strictly inside the range count, and the
			// nearest one wins.
			float bd = range * range;
			var graves = kit.Graves;
			for (int i = 0; i < graves.Count; i++)
			{
				var g = graves[i];
				if (g == null || g == this) continue;
				float d = (g.Position - Position).sqrMagnitude;
				if (d < bd) { bd = d; best = g; }
			}
			return best;
		}

		// ------------------------------------------------------------ the ossuary

		/// <summary>
		/// Shakes the bone heap for a moment.
		/// </summary>
		public void Rattle() => rattle = 1f;

		/// <summary>
		/// A blade met this grave: a few bone chips, and a spark from tier 3 up.
		/// </summary>
		public void Chew(Vector3 blade, int tier)
		{
			// Chips are throttled to one burst every 0.12 s, however many blade hits arrive.
			if (Time.time < chewReady) return;
			chewReady = Time.time + 0.12f;
			using var chewfx = AttackFx.Begin();
			Fx.Burst(FxKind.Debris, blade, GraveVoxels.BoneShade, 2, 2.5f, 0.05f, 0.35f, 0.05f);
			if (tier >= 3) Fx.Burst(FxKind.Spark, blade, GraveVoxels.Soul, 1, 2f, 0.06f, 0.2f, 0.03f);
		}
		float chewReady;

		/// <summary>
		/// The bones on the grave: more of the heap shows with every tier.
		/// </summary>
		void UpdateOssuary(float dt, int level)
		{
			int t = level > 0 ? GraveLooks.Tier(level) : 0;
			// No saw upgrade and no heap built yet means nothing to do.
			if (t == 0 && heap == null) return;
			if (heap == null)
			{
				heap = new Transform[Heap.Length];
				for (int i = 0; i < Heap.Length; i++)
				{
					var (k, where, tilt, _) = Heap[i];
					var b = ModelKit.Pivot(Looks, "Bone", where, tilt);
					b.gameObject.layer = Looks.gameObject.layer;
					GraveMeshes.Attach(b, "Bone", GraveMeshes.Bone(k, out var m), m, out _);
					b.gameObject.SetActive(false);
					heap[i] = b;
				}
			}
			// A new tier lands on the pile with a clatter.
			if (t != heapTier) { if (t > heapTier) rattle = 1f; heapTier = t; }
			// A rattle dies out in a quarter second.
			rattle = Mathf.MoveTowards(rattle, 0f, dt * 4f);
			float now = Time.time;
			for (int i = 0; i < heap.Length; i++)
			{
				// The fourth field of each Heap entry is the lowest tier that shows that bone.
				bool on = Heap[i].Item4 <= t;
				if (heap[i].gameObject.activeSelf != on) heap[i].gameObject.SetActive(on);
				if (!on) continue;
				var (_, where, tilt, _) = Heap[i];
				// Bones hop up to 0.06 and roll up to 14° while rattling, then sit back at their
				// rest pose.
				heap[i].localPosition = where + Vector3.up * (0.06f * rattle * Mathf.Abs(Mathf.Sin(now * 40f + i)));
				heap[i].localRotation = Quaternion.Euler(tilt + new Vector3(0, 0, 14f * rattle * Mathf.Sin(now * 33f + i * 2f)));
			}
		}

		int heapTier;
		/// <summary>
		/// Each entry holds a mesh kind, rest position, rest tilt and the tier from which it shows.
		/// Two bones appear per tier from tier 3.
		/// </summary>
		readonly static (int kind, Vector3 where, Vector3 tilt, int level)[] Heap =
		{
			(1, new Vector3( 0.62f, 0.25f, 0.25f), new Vector3(0, 25, 8), 1),
			(0, new Vector3( 0.60f, 0.27f, -0.45f), new Vector3(-12, -70, 0), 2),
			(2, new Vector3(-0.32f, 0.02f, 0.30f), new Vector3(60, 20, 0), 3),
			(2, new Vector3( 0.22f, 0.02f, -0.55f), new Vector3(55, -150, 0), 3),
			(1, new Vector3( 0.56f, 0.27f, -0.05f), new Vector3(0, -40, -10), 4),
			(0, new Vector3(-0.15f, 0.02f, -1.02f), new Vector3(0, 170, 0), 4),
			(2, new Vector3(-0.42f, 0.02f, -0.30f), new Vector3(70, 100, 0), 5),
			(0, new Vector3( 0.18f, 0.97f, 1.05f), new Vector3(0, 180, 0), 5),
		};

		/// <summary>0..8. How much charge the grave holds.</summary>
		public int Charge { get; private set; }
		/// <summary>
		/// The radius grows 4 % per charge. At Charge 8 it is 1.1 × 1.32 ≈ 1.45, scaled by the
		/// player's Area stat.
		/// </summary>
		public float Radius => 1.1f * (1f + 0.04f * Charge) * (kit != null ? kit.PlayerStats.Get(StatType.Area) : 1f);
		public Vector3 Position => transform.position;
		public bool IsCharged => Charge >= 4;

		public bool Contains(Vector3 p)
		{
			var d = p - transform.position;
			float r = Radius;
			// The test is a flat circle with a ±2 vertical band, so the grave's height barely
			// matters.
			return Mathf.Abs(d.y) < 2f && d.x * d.x + d.z * d.z < r * r;
		}

		/// <summary>
		/// Draining never takes the charge below 0.
		/// </summary>
		public void Drain(int n) { SetCharge(Mathf.Max(0, Charge - n)); }

		public static OpenGrave Open(GraveDiggerKit kit, Vector3 at)
		{
			var go = new GameObject("Open Grave");
			go.transform.SetParent(World.Root, false);
			var face = Player.Instance != null ? Player.Instance.Position - at : Vector3.forward; face.y = 0f;
			// The grave is turned side-on to the player. With the player overhead or missing, it
			// faces world forward, which keeps LookRotation off a zero vector.
			go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, face.normalized) : Vector3.forward));
			var grave = go.AddComponent<OpenGrave>();
			grave.kit = kit;
			// life counts down from the kit's grave lifetime. Fresh compares against that starting
			// value.
			grave.life = kit.GraveLife;
			// Build must run before SetCharge, which paints the wisp.
			grave.wisp = Build(go.transform, out grave.arms);
			grave.arms.gameObject.SetActive(false);
			// shownCharge starts at -1, so this first call always sets the wisp's colour and size.
			grave.SetCharge(0);
			Fx.Burst(FxKind.Debris, at + Vector3.up * 0.3f, GraveDiggerKit.Dirt, 14, 4f, 0.12f, 0.6f, 0.5f);
			return grave;
		}

		public static Renderer Build(Transform t, out Transform arms)
		{
			var stone = new Color(0.5f, 0.5f, 0.52f);
			ModelKit.Part(t, PrimitiveType.Cube, new Color(0.05f, 0.04f, 0.04f),
				new Vector3(0f, 0.01f, 0f), new Vector3(0.9f, 0.02f, 1.8f), name: "Pit");
			ModelKit.Part(t, PrimitiveType.Cube, GraveDiggerKit.Dirt,
				new Vector3(0.62f, 0.12f, 0f), new Vector3(0.36f, 0.24f, 1.7f),
				new Vector3(0, 0, -20), name: "Mound");
			ModelKit.Part(t, PrimitiveType.Sphere, ModelKit.Dim(GraveDiggerKit.Dirt, 1.15f),
				new Vector3(0.6f, 0.22f, 0.5f), new Vector3(0.3f, 0.2f, 0.4f), name: "Clod");
			ModelKit.Part(t, PrimitiveType.Cube, stone, new Vector3(0f, 0.35f, 1.05f),
				new Vector3(0.55f, 0.70f, 0.12f), name: "Headstone");
			// Rounded top on the headstone.
			ModelKit.Part(t, PrimitiveType.Cylinder, stone, new Vector3(0f, 0.70f, 1.05f),
				new Vector3(0.55f, 0.06f, 0.55f), new Vector3(90, 0, 0), name: "Headstone Top");
			ModelKit.MeshPart(t, Shapes.PaintedText("RIP"), Color.black,
				new Vector3(0f, 0.42f, 0.985f), Vector3.one * 0.022f, name: "RIP").localScale = Vector3.one * 0.022f;
			var wisp = ModelKit.Part(t, PrimitiveType.Sphere, GraveDiggerKit.Wisp,
				new Vector3(0f, 0.95f, 1.05f), Vector3.one * 0.14f, name: "Wisp", glow: true);

			// Skeletal arms: six of them in a ring around the grave, so the eruption reads as
			// the grave giving back in every direction at once.
			arms = ModelKit.Pivot(t, "Skeletal Arms", Vector3.zero);
			for (int k = 0; k < 6; k++)
			{
				float a = k * 60f * Mathf.Deg2Rad;
				var arm = ModelKit.Pivot(arms, "Arm",
					new Vector3(Mathf.Cos(a) * 1.6f, 0f, Mathf.Sin(a) * 1.6f),
					new Vector3(UnityEngine.Random.Range(-20f, 20f), k * 60f, UnityEngine.Random.Range(-25f, 25f)));
				ModelKit.Part(arm, PrimitiveType.Cube, GraveDiggerKit.Bone, new Vector3(0f, 0.35f, 0f), new Vector3(0.07f, 0.7f, 0.07f), name: "Ulna");
				ModelKit.Part(arm, PrimitiveType.Sphere, GraveDiggerKit.Bone, new Vector3(0f, 0.72f, 0f), Vector3.one * 0.1f, name: "Wrist");
				for (int f = -1; f <= 1; f++)
					ModelKit.Part(arm, PrimitiveType.Cube, GraveDiggerKit.Bone,
						new Vector3(f * 0.04f, 0.84f, 0.03f), new Vector3(0.025f, 0.2f, 0.025f), new Vector3(25, 0, f * 15), name: "Finger");
			}
			return wisp.GetComponent<Renderer>();
		}

		public void AddCharge(Vector3 from)
		{
			// Capped at eight.
			if (Charge >= 8)
				return;
			// RaiseCharged fires on every added point. RaiseFull fires once per fill, since the
			// cap returns early.
			SetCharge(Charge + 1);
			Fx.Burst(FxKind.Puff, Vector3.Lerp(from, transform.position, 0.5f), GraveDiggerKit.Wisp, 3, 1.5f, 0.25f, 0.6f, 0.1f);
			if (kit != null) kit.RaiseCharged(this);
			if (Charge < 8 || kit == null)
				return;
			kit.RaiseFull(this);
			// A full grave erupts when the kit has overcrowding.
			if (kit.Overcrowded && Charge >= 8)
				Erupt();
		}

		void SetCharge(int c)
		{
			Charge = c;
			// The wisp only repaints when the rounded fill changes, five steps over Charge 0..8.
			int fill = Mathf.RoundToInt(4f * c / 8f);
			if (fill == shownCharge) return;
			shownCharge = fill;
			// Colder before it's "ready" — the wisp visibly warms up and grows as it fills.
			wisp.sharedMaterial = Prims.GlowMat(Color.Lerp(new Color(0.3f, 0.45f, 0.35f), GraveDiggerKit.Wisp, fill / 4f));
			// The wisp scale runs from 0.12 when empty to 0.32 when full.
			wisp.transform.localScale = Vector3.one * (0.12f + 0.05f * fill);
		}

		/// <summary>
		/// A full grave gives back what it has taken: the arms come up through it, enemies
		/// around it are hurt and stunned, and the charge is spent.
		/// </summary>
		void Erupt()
		{
			// Erupt is reached only with kit set, which its unchecked kit reads rely on.
			SetCharge(0);
			armsTime = 0f;
			arms.gameObject.SetActive(true);
			float r = 3.5f * kit.PlayerStats.Get(StatType.Area);
			using (Attunement.Begin(CarrierType.Summon))
			AreaHits.Damage(kit.PlayerStats, transform.position, r, kit.EruptDamage, 0f,
				e => e.Stun(2f), false, EquipmentDamage.Other, this);
			Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.3f, GraveDiggerKit.Dirt, 30,
				6f, 0.12f, 0.8f, 1.5f);
			Fx.Ring(transform.position + Vector3.up * 0.1f, GraveDiggerKit.Wisp, r, 30, 0.5f);
			DamagePopups.Spawn(transform.position + Vector3.up * 2f, "OVERCROWDED!", GraveDiggerKit.Wisp, 1.3f);
			Sfx.Play(SfxId.Shriek, 0.35f, 1.4f, 0.06f);
			Sfx.Play(SfxId.Thud, 0.6f, 0.7f, 0.06f);
			kit.RaiseErupted(this, r);
		}

		/// <summary>The grave closes over in a puff of dirt and is gone.</summary>
		public void FillIn()
		{
			Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 10, 3f, 0.10f, 0.5f, 0.5f);
			Destroy(gameObject);
		}

		void Update()
		{
			float dt = Time.deltaTime;
			// A paused game (zero dt) freezes the grave, including its lifetime.
			if (dt <= 0f) return;
			// A grave whose kit is gone cannot deal damage and is removed.
			if (kit == null) { Destroy(gameObject); return; }
			life -= dt;
			if (life <= 0f) { FillIn(); return; }

			// The wisp bobs over the headstone.
			wisp.transform.localPosition = new Vector3(Mathf.Sin(Time.time * 2f) * 0.05f,
				0.95f + Mathf.Sin(Time.time * 3f) * 0.05f, 1.05f);
			UpdateLooks(dt);

			// The arms rise, hold, and sink back.
			if (armsTime >= 0f)
			{
				armsTime += dt;
				// The arms rise over 0.2 s, hold until 1.6 s, then sink over 0.4 s and hide at 2
				// s.
				float up = ProcAnim.Smooth01(armsTime / 0.2f) * (1f - ProcAnim.Smooth01((armsTime - 1.6f) / 0.4f));
				arms.localPosition = Vector3.down * (1f - up) * 0.9f;
				// The y scale never reaches zero, so the transform never becomes degenerate.
				arms.localScale = new Vector3(1f, Mathf.Max(0.01f, up), 1f);
				if (armsTime >= 2f)
				{
					armsTime = -1f;
					arms.gameObject.SetActive(false);
				}
			}

			// Enemies in the grave stumble and take damage, each at most once every two seconds.
			tick -= dt;
			if (tick <= 0f)
			{
				// Enemies are scanned every 0.15 s. Each enemy's own TrapReadyTime limits it to
				// one trip per 2 s.
				tick = 0.15f;
				float now = Time.time;
				float r = Radius;
				// Damage rises 25 % per charge, so a full grave hits for three times the base.
				float dmg = kit.GraveDamage * (1f + 0.25f * Charge);
				float trip = kit.StumbleTime;
				using (Attunement.Begin(CarrierType.Ground))
				AreaHits.ForEach(transform.position, r, e =>
				{
					// Enemies already hurled are skipped and do not use up their two-second
					// window.
					if (now < e.TrapReadyTime || e.IsHurled) return;
					e.TrapReadyTime = now + 2f;
					e.Stun(trip);
					float amount = kit.PlayerStats.RollDamage(dmg * (e.IsBurning ? kit.BurningTrapScale : 1f), out bool crit);
					EquipmentCombat.Deal(e, amount, crit, Vector3.down, EquipmentDamage.Other, this);
					Fx.Burst(FxKind.Debris, e.FeetPosition + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 5, 3f, 0.08f, 0.4f, 0.1f);
					if (UnityEngine.Random.value < 0.4f) Sfx.Play(SfxId.Dig, 0.2f, 1.3f, 0.06f);
				}, true);
			}

			// With artillery, a grave holding some charge lobs bones at the nearest enemy.
			if (kit.Artillery && Charge >= 3)
			{
				// The timer only runs while the grave holds 3+ charge and keeps its remaining time
				// in between.
				boneTimer -= dt;
				if (boneTimer <= 0f)
				{
					boneTimer = 2.2f;
					// With no enemy within 10, the throw is spent and the next try waits another
					// 2.2 s.
					var target = AreaHits.Nearest(transform.position, 10f, null);
					if (target != null)
						BoneLob.Throw(transform.position + Vector3.up * 0.5f, target.FeetPosition,
							kit.BoneDamage * (1f + 0.1f * Charge), kit.PlayerStats);
				}
			}
		}
	}
}
