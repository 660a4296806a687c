/*
 * Runs a crossing-guard character's signal meter, its fusion visuals on a held traffic sign, and
 * its crosswalk dash ability. RaiseSignal is the entry point for signal changes. OnLightLooks
 * stamps the GO time and schedules a delayed beat, or slams the brakes on STOP. Each frame, Update
 * runs base logic, any active crossing, then UpdateLooks. UpdateLooks finds the sign, steps the
 * wind-up and swing, fires a due beat, runs the fire, zap, holy and wheel looks, and then checks
 * tier-ups and queued eruptions. Awake subscribes to Banking.Released and sets Banking.Active, and
 * OnDestroy undoes both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
  public class CrossingGuardKit : CharacterKit
  {
    public enum Signal { Walk, Stop, Go }

    /// <summary>
    /// Current signal phase; it picks the meter text and colour, and gates most of the looks below,
    /// such as the wind-up, plate heat, streams and brake sparks.
    /// </summary>
    public Signal Light { get; set; }
    // 1 just changed, 0 about to run.
    public float LightProgress { get; set; }

    public static readonly Color Orange  = new(1f, 0.5f, 0.1f);
    public static readonly Color StopRed = new(0.9f, 0.12f, 0.12f);
    public static readonly Color GoGreen = new(0.2f, 0.85f, 0.3f);
    public static readonly Color Amber   = new(1f, 0.78f, 0.15f);

    public override float AbilityCooldown => 6f;

    public override string MeterLabel => "SIGNAL";

    public override float MeterValue => LightProgress;

    /// <summary>
    /// Walk has no case of its own and falls to the default text, as it does for the colour below.
    /// </summary>
    public override string MeterText => Light switch
    {
      Signal.Stop => "STOP",
      Signal.Go => "GO!",
      _ => "Wait for it..."
    };

    /// <summary>
    /// The meter alerts only while the light is Stop.
    /// </summary>
    public override bool MeterAlert => Light == Signal.Stop;

    public override Color MeterColor => Light switch
    {
      Signal.Stop => StopRed,
      Signal.Go => GoGreen,
      _ => Amber
    };

    /// <summary>
    /// Cap on the bead streams; streamFrom and streamT are sized to it, and Streams runs min(6, 1 +
    /// tier) of them, so tier 5 and above use all six.
    /// </summary>
    private const int MaxStreams = 6;

    private SignNimbus nimbus;
    /// <summary>
    /// Fractional spark count carried between frames; each whole unit spawns one twinkle.
    /// </summary>
    private float twinkleDebt;
    private readonly Vector3[] streamFrom = new Vector3[MaxStreams];
    /// <summary>
    /// Per-stream progress: negative is a wait, 0 to 1 is a climb. The staggered starting values
    /// above 1 make the first Stop frame treat each stream as just finished, so they begin out of
    /// step.
    /// </summary>
    private readonly float[] streamT = { 1f, 1.35f, 1.7f, 1.15f, 1.5f, 1.85f };
    /// <summary>
    /// -1 is the cold step, meaning the plate shows its own saved material.
    /// </summary>
    private int heatStep = -1;

    /// <summary>
    /// Fusion levels; zero turns a fusion off, and SignalLooks.Tier turns a level into the tier
    /// used for sizes, counts and colours.
    /// </summary>
    public int FireLevel;
    public int ZapLevel;
    public int HolyLevel;
    public int WheelLevel;

    // The fine rank: a halted enemy is also exposed.
    public bool Fine => Rank("fine") > 0;

    public event Action<Signal> SignalChanged;
    public event Action<Enemy, Vector3> Launched;

    /// <summary>
    /// The looks are updated before listeners run, so the GO stamp and beat schedule are already
    /// set when SignalChanged handlers read the kit.
    /// </summary>
    public void RaiseSignal(Signal s)
    {
      OnLightLooks(s);
      SignalChanged?.Invoke(s);
    }

    public void RaiseLaunched(Enemy e, Vector3 dir) => Launched?.Invoke(e, dir);

    /// <summary>
    /// Only the fine bonus in Banking is reset here.
    /// </summary>
    public override void ResetFusionMods() => Banking.FineBonus = 0f;

    /// <summary>
    /// The nimbus is built once, on the first frame with tier above zero, and is kept afterwards.
    /// It still gets Tier and Held when the tier later drops to zero, before the early return.
    /// </summary>
    private void UpdateHalo(float dt)
    {
      int tier = SignalLooks.Tier(HolyLevel);
      if (tier > 0 && nimbus == null)
        nimbus = SignNimbus.Behind(this, sign.transform);
      if (nimbus == null)
        return;

      // 0 just stopped, 1 about to run.
      float hold = StopBuild;
      nimbus.Tier = tier;
      nimbus.Held = hold;
      if (tier <= 0)
        return;

      nimbus.Light = SignalLooks.HolyLight(Light, tier);

      using var fx = AttackFx.Begin();

      // Slow twinkle around the whole sign, more of it as the tier and the
      // hold grow.
      twinkleDebt = Mathf.Min(twinkleDebt + dt * (1.5f + 1.5f * tier) * (1f + 2f * hold), 4f);
      while (twinkleDebt >= 1f)
      {
        twinkleDebt -= 1f;
        // A random point on a shell 0.45 to 0.85 from the sign centre.
        Vector3 p = SignCentre + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.45f, 0.85f);
        Fx.Burst(FxKind.Spark, p, Color.Lerp(nimbus.Light, Color.white, 0.4f), 1, 0.2f, 0.05f + 0.01f * tier, 0.35f);
      }

      // Streams only run during Stop; the twinkle above runs in every phase.
      if (Light == Signal.Stop)
        Streams(dt, tier);
    }

    // Beads climbing from the aura's ring up to the stop sign.
    private void Streams(float dt, int tier)
    {
      var aura = SignalLooks.Aura;
      if (aura == null)
        return;

      Vector3 face = SignCentre;
      Color bead = Color.Lerp(SignalLooks.HolyLight(Signal.Stop, tier), Color.white, 0.35f);
      int n = Mathf.Min(MaxStreams, 1 + tier);

      for (int i = 0; i < n; i++)
      {
        // Records whether this stream was waiting, so a wait that crosses zero this frame counts
        // as a fresh start and gets a new origin.
        bool starts = streamT[i] < 0f;
        streamT[i] += dt / 0.4f;
        if (streamT[i] >= 1f)
        {
          // Linger a beat, then start again.
          if (streamT[i] < 1.02f || UnityEngine.Random.value < 0.5f)
          {
            streamT[i] = UnityEngine.Random.Range(-0.4f, 0f);
            continue;
          }
          streamT[i] = 0f;
          starts = true;
        }
        // Still waiting after this frame's step, so nothing is drawn.
        if (streamT[i] < 0f)
          continue;
        // A climb starts on a fresh spot of the ring, after a wait too.
        if (starts)
        {
          Vector3 d = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
          // The origin lies on the aura's ring, 0.6 below its centre at its current radius, in a
          // random direction.
          streamFrom[i] = aura.Center + Vector3.down * 0.6f + d * aura.CurrentRadius;
        }

        // Squaring eases the bead in: slow near the ring, fast into the face. The sine adds an
        // arch that peaks 0.6 high at e = 0.5, which is t ≈ 0.71.
        float e = streamT[i] * streamT[i];
        Vector3 p = Vector3.Lerp(streamFrom[i], face, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.6f;
        Fx.Burst(FxKind.Spark, p, bead, 1, 0.1f, 0.07f + 0.012f * tier, 0.16f);
      }
    }

    /// <summary>
    /// Holy's share of the wind-up, called through WindUp when the sign cocks during Stop.
    /// </summary>
    private void HolyWindUp()
    {
      int tier = SignalLooks.Tier(HolyLevel);
      if (nimbus != null) nimbus.Flare(0.5f);
      Fx.Burst(FxKind.Spark, SignCentre, Color.Lerp(SignalLooks.HolyLight(Signal.Stop, tier), Color.white, 0.5f), 8 + 2 * tier, 1.5f, 0.07f, 0.3f, 0.3f);
      Sfx.Play(SfxId.Ding, 0.08f, 2f, 0.04f);
    }

    /// <summary>
    /// Holy's share of the GO beat; at is the sign centre passed in by GoBeat.
    /// </summary>
    private void HolyBeat(Vector3 at)
    {
      int tier = SignalLooks.Tier(HolyLevel);
      Color gold = SignalLooks.HolyLight(Signal.Go, tier);
      if (nimbus != null) nimbus.Flare(1f);

      KitchenBeam.Play(Feet, 1f + 0.15f * tier, 6f + tier, gold, 0.6f);
      Fx.Burst(FxKind.Spark, at, Color.Lerp(gold, Color.white, 0.4f), 12 + 3 * tier, 4f, 0.1f, 0.45f, 0.2f);

      // A ring along the aura's edge; from Tier 4, columns of light around it.
      AuraWeapon aura = SignalLooks.Aura;
      if (aura != null)
      {
        Vector3 ground = aura.Center + Vector3.down * 0.85f;
        float r = aura.CurrentRadius;
        Fx.Ring(ground + Vector3.up * 0.1f, gold, r, 32 + 4 * tier, 0.45f);
        if (tier >= 4)
        {
          // Five columns at tier 4 and eight at tier 5 and above, spaced evenly from a random
          // starting angle.
          int guide = tier >= 5 ? 8 : 5;
          float turn = UnityEngine.Random.Range(0f, 360f);
          for (int i = 0; i < guide; i++)
          {
            Vector3 gp = ground + Quaternion.Euler(0f, turn + i * 360f / guide, 0f) * Vector3.forward * r;
            // Each column is dropped onto the ground when TryGround finds it; otherwise it stays
            // at ring height.
            if (World.TryGround(gp, gp.y + 1.5f, out float gy))
              gp.y = gy;
            KitchenBeam.Play(gp, 0.45f + 0.05f * tier, 4f + tier, gold, 0.5f);
          }
        }
      }

      Sfx.Play(SfxId.StingHoly, 0.25f, 1.25f, 0.06f);
      Sfx.Play(SfxId.Ding, 0.12f, 1.6f, 0.05f);
    }

    /// <summary>
    /// Runs only when TierUps sees the holy tier rise, not when it falls.
    /// </summary>
    private void HolyTierUp(int tier)
    {
      Color gold = SignalLooks.HolyLight(Signal.Go, tier);
      using (AttackFx.Begin())
      {
        KitchenBeam.Play(Feet, 1.1f + 0.15f * tier, 7f + tier, gold, 0.7f);
        Fx.Ring(Feet + Vector3.up * 0.1f, gold, 2f + 0.3f * tier, 28, 0.35f);
        Fx.Burst(FxKind.Spark, SignCentre, gold, 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);
      }
      if (nimbus != null) nimbus.Flare(1f);
      Popup(SignalLooks.HolyName(tier), gold, 1.25f);
      Sfx.Play(SfxId.StingHoly, 0.3f, 1.05f, 0.06f);
      if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
    }

    // --- Looks: the fusions.

    private float cockAt = -9f;
    private float goAt = -9f;

    /// <summary>
    /// CockLead is the seconds before Stop ends at which the wind-up fires. SwingIn and SwingOut
    /// are how long the arm swings forward and back. SlamHold and GoHold are how long the sign
    /// stays forward after GO.
    /// </summary>
    private const float CockLead = 0.2f;
    private const float SwingIn = 0.1f;
    private const float SwingOut = 0.2f;
    private const float SlamHold = 0.24f;
    private const float GoHold = 0.26f;

    public bool Fused => FireLevel > 0 || ZapLevel > 0 || HolyLevel > 0 || WheelLevel > 0;

    /// <summary>
    /// A fused kit slams on GO; an unfused one plays the plain GO move.
    /// </summary>
    public ArmMove GoMove => Fused ? ArmMoves.SignSlam : ArmMoves.SignGo;

    /// <summary>
    /// Cocks at most once per Stop phase, and only when fused and animated. For example, with
    /// StopTime 2 and LightProgress 0.1 there are 0.2 s left, which is at most CockLead, so it
    /// cocks. Leaving Stop or a GO clears cocked.
    /// </summary>
    private void UpdateCock(float now)
    {
      if (Light != Signal.Stop)
        cocked = false;
      else if (!cocked && Fused && Anim != null)
      {
        var w = RightOfWay;
        if (w != null && LightProgress * w.StopTime <= CockLead)
        {
          cocked = true;
          cockAt = now;
          // Aim the wind-up at the nearest enemy in the stop radius, else
          // straight ahead.
          var at = AreaHits.Nearest(transform.position, w.StopRadius);
          Anim.Play(ArmMoves.SignCock, true,
            at != null ? at.Position - transform.position : transform.forward);
          using var fx = AttackFx.Begin();
          WindUp();
        }
      }

      if (grip == null)
        return;
      // A GO later than the last cock wins: the swing holds until goAt + goHold and then eases
      // back over SwingOut. Otherwise the swing eases in over SwingIn from cockAt while cocked,
      // and rests at 0 when not.
      if (goAt >= cockAt)
        grip.Swing = 1f - ProcAnim.SmoothRange(goAt + goHold, goAt + goHold + SwingOut, now);
      else
        grip.Swing = cocked ? ProcAnim.SmoothRange(cockAt, cockAt + SwingIn, now) : 0f;
    }

    /// <summary>
    /// GO clears the cock, stamps the swing-back time and picks the hold. Only a fused GO schedules
    /// the beat, SignSlam.Release seconds later, which UpdateLooks fires. STOP with the wheel
    /// fusion brakes at once. Walk does nothing here.
    /// </summary>
    private void OnLightLooks(Signal s)
    {
      float now = Time.time;
      if (s == Signal.Go)
      {
        bool slam = Fused;
        cocked = false;
        goAt = now;
        goHold = slam ? SlamHold : GoHold;
        // Each GO allows a new round of up to MaxEruptionSounds eruption sounds.
        eruptionSounds = 0;
        if (!slam)
          return;
        beatPending = true;
        beatAt = now + ArmMoves.SignSlam.Release;
      }
      else if (s == Signal.Stop && WheelLevel > 0)
      {
        using var _fx = AttackFx.Begin();
        BrakeSlam();
      }
    }

    /// <summary>
    /// Wind-ups stack: every fusion with a level above zero adds its own.
    /// </summary>
    private void WindUp()
    {
      if (FireLevel > 0) FireWindUp();
      if (ZapLevel > 0) ZapWindUp();
      if (HolyLevel > 0) HolyWindUp();
      if (WheelLevel > 0) WheelWindUp();
    }

    // Each fusion's own beat, from the sign's centre.
    private void GoBeat()
    {
      Vector3 at = SignCentre;
      if (FireLevel > 0) FireBeat(at);
      if (ZapLevel > 0) ZapBeat(at);
      if (HolyLevel > 0) HolyBeat(at);
      if (WheelLevel > 0) WheelBeat();
      // Shake grows with the highest cached tier. Those caches are refreshed by TierUps, which
      // runs after the beat in UpdateLooks, so they hold last frame's tiers.
      ThirdPersonCamera.Shake(0.05f + 0.012f * MaxTier(fireTier, zapTier, holyTier, wheelTier));
    }

    private int fireTier;
    private int zapTier;
    private int holyTier;
    private int wheelTier;

    /// <summary>
    /// A change of tier is always recorded, but only a rise plays the tier-up. A jump of several
    /// tiers plays one tier-up, for the new tier.
    /// </summary>
    private void TierUps()
    {
      int t = SignalLooks.Tier(FireLevel);
      if (t != fireTier)
      {
        bool up = t > fireTier;
        fireTier = t;
        if (up) FireTierUp(FireLevel, t);
      }
      t = SignalLooks.Tier(ZapLevel);
      if (t != zapTier)
      {
        bool up = t > zapTier;
        zapTier = t;
        if (up) ZapTierUp(t);
      }
      t = SignalLooks.Tier(HolyLevel);
      if (t != holyTier)
      {
        bool up = t > holyTier;
        holyTier = t;
        if (up) HolyTierUp(t);
      }
      t = SignalLooks.Tier(WheelLevel);
      if (t != wheelTier)
      {
        bool up = t > wheelTier;
        wheelTier = t;
        if (up) WheelTierUp(t);
      }
    }

    // 0 just stopped, 1 about to run; 0 outside Stop.
    private float StopBuild => Light == Signal.Stop ? 1f - LightProgress : 0f;

    private int heatTier;

    /// <summary>
    /// The rim fire is built once, when fire first lights. It is marked Fused only while lit and in
    /// Stop, so a GO or Walk cools it.
    /// </summary>
    private void UpdateFireLooks(float dt)
    {
      int level = FireLevel;
      bool lit = level > 0;
      if (lit && signFire == null)
        signFire = SignRim.Burn(this, sign.transform, RimPoints);
      if (signFire != null)
      {
        signFire.Level = level;
        signFire.Fused = lit && Light == Signal.Stop;   // a GO cools
      }

      float k = StopBuild;
      bool live = lit && !AttackFx.Hidden;
      // -1 tells HeatPlate to restore the plate's own material; Rattle gets 0 outside Stop, unlit
      // or hidden, which settles the face.
      HeatPlate(live && Light == Signal.Stop ? k : -1f, level);
      Rattle(live ? k : 0f, level);

      if (!lit || Light != Signal.Stop)
        return;

      int tier = SignalLooks.Tier(level);
      using var fx = AttackFx.Begin();

      // Steam rate is (2 + 2·tier)·(0.3 + 1.5·k) per second: at tier 1 that is 1.2 a second just
      // after Stop begins and 7.2 a second at the end of the hold.
      steamDebt = Mathf.Min(steamDebt + dt * (2f + 2f * tier) * (0.3f + 1.5f * k), 4f);
      while (steamDebt >= 1f)
      {
        steamDebt -= 1f;
        Fx.Burst(FxKind.Puff, SignTop, SignalLooks.Steam, 1,
          1f + 1.6f * k, 0.1f + 0.03f * tier, 0.55f, 0.08f);
      }

      // CookCrowd runs at most every 0.15 s, not every frame.
      if ((cookTimer -= dt) <= 0f)
      {
        cookTimer = 0.15f;
        CookCrowd(level, tier, k);
      }
    }

    // The plate heats toward the tier's hot colour as the hold builds, and
    // snaps back when it ends. Quantised into four steps, so a material is
    // only swapped when the step or the tier changes.
    private void HeatPlate(float k, int level)
    {
      if (stopPlate == null)
        return;
      // Four steps: k 0.6 gives floor(2.4) = 2, and k 1 gives 4, which clamps to 3. A negative k
      // gives the cold step.
      int step = k < 0f ? -1 : Mathf.Clamp(Mathf.FloorToInt(k * 4f), 0, 3);
      int tier = SignalLooks.Tier(level);
      if (step == heatStep && tier == heatTier)
        return;
      heatStep = step;
      heatTier = tier;
      if (step < 0)
      {
        // Restores the plate material saved by FindSign.
        stopPlate.sharedMaterial = stopPlateMat;
        return;
      }
      // hk runs 0.25, 0.5, 0.75 and 1 for steps 0 to 3. The colour moves up to 70% toward the
      // tier's hot colour, and brightens by up to 1 + 0.25·tier/5.
      float hk = (step + 1) / 4f;
      stopPlate.sharedMaterial = Prims.GlowMat(Color.Lerp(StopRed, SignalLooks.Hot(tier), 0.7f * hk) * (1f + 0.25f * hk * tier / 5f));
    }

    // The face shakes harder as the hold builds.
    private void Rattle(float k, int level)
    {
      if (stopFace == null)
        return;
      if (k <= 0f)
      {
        // rattled makes the rotation reset happen once, not every frame outside the hold.
        if (rattled) stopFace.localRotation = Quaternion.identity;
        rattled = false;
        return;
      }
      rattled = true;
      // Degrees of shake: k 1 at tier 5 gives 4.1·1.0 = 4.1, while k 0.5 at tier 1 gives 1.475·0.6
      // ≈ 0.89. The pitch gets half that range.
      float shake = (0.6f + 3.5f * k * k) * (0.5f + 0.1f * SignalLooks.Tier(level));
      stopFace.localRotation = Quaternion.Euler(
        UnityEngine.Random.Range(-shake, shake) * 0.5f, 0f,
        UnityEngine.Random.Range(-shake, shake));
    }

    /// <summary>
    /// MaxCooking caps the enemies dressed per CookCrowd pass and is reused as the segment count of
    /// the tier 4 eruption ring. WavePerMetre delays eruptions by flat distance and also scales
    /// puff size and boom volume per tier.
    /// </summary>
    private const int RimPoints = 16;
    private const int MaxCooking = 14;
    private const int MaxEruptions = 12;
    private const int MaxEruptionSounds = 3;
    private const float WavePerMetre = 0.03f;

    /// <summary>
    /// Queries around the kit at StopRadius + 2, or 9 with no weapon. Only enemies that are alive,
    /// stunned, burning and holding banked damage get steam and sparks, up to MaxCooking of them.
    /// The rented list is returned after the loop, and the break does not skip that.
    /// </summary>
    private void CookCrowd(int level, int tier, float k)
    {
      var w = RightOfWay;
      var near = AreaHits.Rent();
      EnemyRegistry.Query(transform.position, (w != null ? w.StopRadius : 7f) + 2f, near, true);

      var look = FireRopeLooks.For(level);
      int shown = 0;
      foreach (var e in near)
      {
        if (shown >= MaxCooking)
          break;
        if (!e.IsAlive || !e.IsStunned || !e.IsBurning || e.BankedDamage <= 0f)
          continue;
        shown++;

        Vector3 head = e.Position + Vector3.up * (e.HalfHeight + 0.1f);
        Fx.Burst(FxKind.Puff, head, SignalLooks.Steam, 1,
          0.8f + k, 0.12f + WavePerMetre * tier, 0.5f, e.Radius * 0.4f);
        if (UnityEngine.Random.value < 0.3f + 0.1f * tier)
          Fx.Burst(FxKind.Puff, e.Position, look.Outer, 1,
            1f, 0.12f + WavePerMetre * tier, 0.3f, e.Radius * 0.4f);
        // Sparks appear only late in the hold, past 60% of it, on half the passes.
        if (k > 0.6f && UnityEngine.Random.value < 0.5f)
          Fx.Burst(FxKind.Spark, head, look.Crack, 1 + tier / 2, 2f, 0.06f, 0.25f, 0.05f);
      }
      AreaHits.Return(near);
    }

    // Fire spat from the given point; 'fired' scales the burst and the sound.
    public void SpitFire(Vector3 from, int fired)
    {
      // The level is at least 1, so this still draws when FireLevel is zero.
      int level = Mathf.Max(1, FireLevel);
      using (AttackFx.Begin())
      {
        RopeFire.Burst(from, level, 0.8f + 0.25f * fired);
        Fx.Burst(FxKind.Puff, from, SignalLooks.Steam, 2 + fired, 2f, 0.16f, 0.4f, 0.06f);
        Fx.Burst(FxKind.Spark, from, StatusTuning.BurnColor, 6 + 4 * fired, 4f, 0.12f, 0.35f, 0.15f);
      }
      Sfx.Play(SfxId.FireballLaunch, 0.2f + 0.04f * fired, 1.3f, 0.06f);
    }

    private void FireWindUp()
    {
      int level = FireLevel, tier = SignalLooks.Tier(level);
      Fx.Burst(FxKind.Puff, SignTop, SignalLooks.Steam, 4 + tier, 2.6f, 0.16f + 0.03f * tier, 0.5f, 0.06f);
      RopeFire.Burst(SignCentre, level, 0.8f);
      Sfx.Play(SfxId.Whistle, 0.22f, 1.7f, 0.06f);
    }

    // Fire's GO: a burst at the sign, a column of flame puffs, and a ring of
    // fire out to the GO radius (a second, inner one from Tier 3).
    private void FireBeat(Vector3 at)
    {
      int level = FireLevel, tier = SignalLooks.Tier(level);
      var fire = FireRopeLooks.For(level);
      RopeFire.Burst(at, level, 1.6f + 0.2f * tier);
      Fx.Burst(FxKind.Puff, at, SignalLooks.Steam, 6 + 2 * tier, 3.5f, 0.25f + 0.04f * tier, 0.6f, 0.15f);
      // 2 + tier puffs stacked 0.3 apart, alternating outer and core colours. Each is 0.04 smaller
      // than the one below, down to a floor of 0.15.
      for (int i = 0; i < 2 + tier; i++)
        Fx.Burst(FxKind.Puff, at + Vector3.up * (0.25f + 0.3f * i), i % 2 == 0 ? fire.Outer : fire.Core,
          2, 1.4f, Mathf.Max(0.15f, 0.35f + 0.06f * tier - 0.04f * i), 0.35f, 0.1f);
      var w = RightOfWay;
      float reach = w != null ? w.GoRadius : 6f;
      RopeFire.Ring(Feet + Vector3.up * 0.12f, level, reach);
      if (tier >= 3)
        RopeFire.Ring(Feet + Vector3.up * 0.25f, level, reach * 0.55f);
      Sfx.Play(SfxId.FireballBoom, 0.3f, 1.15f, 0.06f);
      Sfx.Play(SfxId.Spray, 0.25f, 0.8f, 0.06f);
    }

    // --- A released bank on a burning enemy erupts

    private void OnBankReleased(Enemy e, float amount)
    {
      if (FireLevel <= 0 || e == null || !e.IsBurning || eruptions.Count >= MaxEruptions)
        return;
      Vector3 off = e.Position - transform.position;
      off.y = 0f;
      eruptions.Add(new Eruption
      {
        Feet = e.FeetPosition,
        Half = e.HalfHeight,
        When = Time.time + ArmMoves.SignSlam.Release + off.magnitude * WavePerMetre,
      });
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip the next entry. A due eruption is dropped without
    /// an effect when fire is off by then.
    /// </summary>
    private void UpdateEruptions(float now)
    {
      for (int i = eruptions.Count - 1; i >= 0; i--)
      {
        var er = eruptions[i];
        if (now < er.When)
          continue;
        eruptions.RemoveAt(i);
        // Erupts at the fire level it is now, not the one at the bank.
        if (FireLevel > 0)
          Erupt(er.Feet, er.Half, FireLevel);
      }
    }

    /// <summary>
    /// half lifts the effects from the stored feet to the head, and the steam another half-height
    /// above that.
    /// </summary>
    private void Erupt(Vector3 feet, float half, int level)
    {
      int tier = SignalLooks.Tier(level);
      var look = FireRopeLooks.For(level);
      Vector3 head = feet + Vector3.up * half;
      using (AttackFx.Begin())
      {
        Fx.Burst(FxKind.Puff, head + Vector3.up * half, SignalLooks.Steam, 3 + tier, 2.5f, 0.2f + 0.04f * tier, 0.6f, 0.1f);
        RopeFire.Burst(head, level, 0.7f + 0.15f * tier);
        for (int i = 0; i < 2 + tier; i++)
          Fx.Burst(FxKind.Puff, head + Vector3.up * (0.3f + 0.35f * i), i % 2 == 0 ? look.Outer : look.Core,
            2, 1.2f, Mathf.Max(0.15f, 0.35f + 0.06f * tier - 0.04f * i), 0.35f, 0.12f);
        if (tier >= 4)
          Fx.Ring(feet + Vector3.up * 0.1f, look.Outer, 0.8f + 0.1f * tier, MaxCooking, 0.25f);
      }

      if (eruptionSounds >= MaxEruptionSounds)
        return;
      // The post-increment makes only the first eruption of a GO add the spray under its boom.
      if (eruptionSounds++ == 0)
        Sfx.Play(SfxId.Spray, 0.18f, 1.4f, 0.06f);
      Sfx.Play(SfxId.FireballBoom, 0.12f + WavePerMetre * tier, UnityEngine.Random.Range(1.3f, 1.6f), 0.06f);
    }

    private void FireTierUp(int level, int tier)
    {
      var look = FireRopeLooks.For(level);
      if (signFire != null)
        signFire.Ignite();
      using (AttackFx.Begin())
      {
        RopeFire.Burst(SignCentre, level, 1.6f);
        RopeFire.Ring(Feet, level, 2.2f + 0.3f * tier);
      }
      Popup(SignalLooks.FireName(tier), look.Outer, 1.25f);
      Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.2f, 0.06f);
      if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
    }

    // --- Power Line

    private float crackleTimer;
    private float stripeTimer;
    private int eruptionSounds;

    /// <summary>
    /// The crackle interval runs from 0.45 s at tier 1 to 0.1 s at tier 5, divided by up to 3.5 as
    /// the hold builds and jittered by 0.6 to 1.4. At tier 5 at the end of Stop, that is about
    /// 0.029 s before jitter.
    /// </summary>
    private void UpdateZapLooks(float dt)
    {
      if (ZapLevel <= 0)
        return;

      int tier = SignalLooks.Tier(ZapLevel);
      float k = StopBuild;

      if ((crackleTimer -= dt) <= 0f)
      {
        crackleTimer = Mathf.Lerp(0.45f, 0.1f, (tier - 1) / 4f) / (1f + 2.5f * k) * UnityEngine.Random.Range(0.6f, 1.4f);
        using var fx = AttackFx.Begin();
        SignCrackle(tier, k);
      }

      // From Tier 2, the power also crackles along the stripes of any
      // painted crosswalk.
      if (tier >= 2 && Crosswalk.Active.Count > 0 && (stripeTimer -= dt) <= 0f)
      {
        stripeTimer = Mathf.Lerp(0.5f, 0.18f, (tier - 2) / 3f) * UnityEngine.Random.Range(0.7f, 1.3f);
        using var fx = AttackFx.Begin();
        StripeCrackle(tier);
      }
    }

    // Arcs off one of the sign's corners: into the hand, to the ground around
    // the feet, to another corner, or out from the same corner.
    private void SignCrackle(int tier, float k)
    {
      var t = sign.transform;

      Color arc = SignalLooks.Arc(tier);
      float w = 0.022f + 0.007f * tier;
      int face = UnityEngine.Random.Range(0, 8);
      Vector3 from = SignalLooks.Corner(t, face);

      float roll = UnityEngine.Random.value;
      if (tier >= 3 && roll < 0.2f && Rig.HandR != null)
        ZapArc.Play(from, Rig.HandR.position, arc, 0.08f, w);
      else if (tier >= 4 && roll < 0.35f)
      {
        var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(0.6f, 1.4f);
        ZapArc.Play(from, Feet + new Vector3(ring.x, 0f, ring.y), arc, 0.09f, w);
      }
      else if (roll < 0.65f)
      {
        // The integer Range gives 2 to 5, so the target lies 2 to 5 steps ahead around the eight
        // corners and is never the start or the next corner along.
        int o = (face + UnityEngine.Random.Range(2, 6)) % 8;
        ZapArc.Play(from, SignalLooks.Corner(t, o), arc, 0.07f, w);
      }
      else
      {
        ZapArc.Play(from, SignalLooks.Corner(t, face, 1.6f + 0.25f * tier)
          + UnityEngine.Random.onUnitSphere * 0.12f, arc, 0.07f, w);
      }
      // Spark count is 1 + tier/2, plus one past 60% of the hold: tier 4 at k 0.7 gives 4.
      Fx.Burst(FxKind.Spark, from, arc, 1 + tier / 2 + (k > 0.6f ? 1 : 0),
        2f, 0.05f, 0.15f, 0.04f);
    }

    // An arc across one stripe, just above the ground.
    private void StripeCrackle(int tier)
    {
      var c = Crosswalk.Active[UnityEngine.Random.Range(0, Crosswalk.Active.Count)];
      const float lift = 0.08f;
      float along = UnityEngine.Random.value;

      Vector3 tap = c.GroundPoint(along, 0f) + Vector3.up * lift;
      Color arc = SignalLooks.Arc(tier);
      ZapArc.Play(c.GroundPoint(along, -UnityEngine.Random.Range(0.4f, 1f)) + Vector3.up * lift,
        c.GroundPoint(along, UnityEngine.Random.Range(0.4f, 1f)) + Vector3.up * lift, arc,
        SwingIn, 0.03f + 0.008f * tier);
      Fx.Burst(FxKind.Spark, tap, arc, 2, 2f, 0.05f, 0.18f, 0.2f);
    }

    // The sign charging up: arcs reaching out from its corners.
    private void ZapWindUp()
    {
      int tier = SignalLooks.Tier(ZapLevel);
      var t = sign.transform;
      for (int i = 0; i < 3 + tier; i++)
      {
        int face = UnityEngine.Random.Range(0, 8);
        ZapArc.Play(SignalLooks.Corner(t, face), SignalLooks.Corner(t, face, 1.8f + 0.2f * tier)
          + UnityEngine.Random.onUnitSphere * 0.1f, SignalLooks.Arc(tier), 0.18f, 0.03f + 0.01f * tier);
      }
      Fx.Burst(FxKind.Spark, SignCentre, SignalLooks.ArcSolid(tier), 8 + 2 * tier, 2.5f, 0.07f, 0.25f, 0.3f);
      Sfx.Play(SfxId.Charge, 0.25f, 1.5f, 0.06f);
    }

    // The Power Line hit on GO: arcs bursting out of the sign, a ring out to
    // part of the GO radius, and from Tier 4 four arcs down to the ground.
    private void ZapBeat(Vector3 at)
    {
      int tier = SignalLooks.Tier(ZapLevel);

      for (int i = 0; i < 4 + 2 * tier; i++)
        ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.8f, 1.4f + 0.15f * tier),
          SignalLooks.Arc(tier), 0.16f, 0.05f + 0.01f * tier);

      Fx.Burst(FxKind.Spark, at, SignalLooks.ArcSolid(tier), 14 + 3 * tier, 6f, 0.1f, 0.3f, 0.2f);

      var w = RightOfWay;
      Fx.Ring(Feet + Vector3.up * 0.15f, SignalLooks.ArcSolid(tier),
        (w != null ? w.GoRadius : 6f) * 0.6f, 28, 0.3f);

      if (tier >= 4)
      {
        for (int i = 0; i < 4; i++)
        {
          // Four ground arcs roughly at the quarter turns, each jittered by up to 30°.
          var dir = Quaternion.Euler(0f, i * 90f + UnityEngine.Random.Range(-30f, 30f), 0f) * Vector3.forward;
          ZapArc.Play(at, Feet + dir * UnityEngine.Random.Range(1.5f, 2.5f),
            SignalLooks.Arc(tier), 0.2f, 0.06f);
        }
      }

      Sfx.Play(SfxId.Zap, 0.35f, 0.85f, 0.06f);
    }

    private void ZapTierUp(int tier)
    {
      Color solid = SignalLooks.ArcSolid(tier);
      Vector3 at = SignCentre;
      using (AttackFx.Begin())
      {
        for (int i = 0; i < 3 + tier; i++)
          ZapArc.Play(at, at + UnityEngine.Random.onUnitSphere * 1.3f,
            SignalLooks.Arc(tier), 0.2f, 0.05f);
        if (Rig != null && Rig.HandR != null)
          ZapArc.Play(at, Rig.HandR.position, solid, 0.22f, 0.05f);
        Fx.Burst(FxKind.Spark, at, solid, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
        Fx.Ring(Feet, solid, 2f + 0.3f * tier, 24, 0.35f);
      }
      Popup(SignalLooks.ZapName(tier), solid, 1.25f);
      Sfx.Play(SfxId.Zap, 0.5f, 1.1f, 0.06f);
      if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
    }

    // --- Child's Wagon

    private WheelTyre tyre;
    private SpokeFlash spokes;
    private float brakeTimer;

    /// <summary>
    /// The tyre is built once, when tier 2 is reached and blades exist. After that it gets the
    /// blades only at tier 2 and above, and null below. Brake sparks fire every 0.06 s during Stop;
    /// the timer counts down only while the earlier checks pass.
    /// </summary>
    private void UpdateWheel(float dt)
    {
      int tier = SignalLooks.Tier(WheelLevel);
      var blades = SignalLooks.Blades;

      if (tier >= 2 && tyre == null && blades != null)
        tyre = WheelTyre.Make(this);
      if (tyre != null)
        tyre.Set(tier >= 2 ? blades : null, tier);

      // While stopped, the wheels throw brake sparks.
      if (tier < 2 || blades == null || Light != Signal.Stop || (brakeTimer -= dt) > 0f)
        return;
      brakeTimer = 0.06f;

      // bladeSpots is shared by all the wheel methods, and each call refills it before reading it.
      blades.GetBladePositions(bladeSpots);
      Color glow = SignalLooks.BrakeGlow(tier, StopBuild);
      using var fx = AttackFx.Begin();
      foreach (var pos in bladeSpots)
      {
        Fx.Burst(FxKind.Spark, pos, glow, 1, 0.15f, 0.16f + 0.03f * tier, 0.14f, 0.05f);
        // From Tier 3, some hot debris too.
        if (tier >= 3 && UnityEngine.Random.value < 0.08f * tier)
          Fx.Burst(FxKind.Debris, pos, glow, 1, 1f, 0.05f, 0.4f, 0.05f);
      }
    }

    // STOP: skid sparks and smoke at each wheel.
    private void BrakeSlam()
    {
      var blades = SignalLooks.Blades;
      if (blades == null)
        return;
      int tier = SignalLooks.Tier(WheelLevel);

      blades.GetBladePositions(bladeSpots);
      foreach (var pos in bladeSpots)
      {
        Fx.Burst(FxKind.Spark, pos, SignalLooks.SkidSpark, 5 + 2 * tier, 4f, 0.07f, 0.25f, 0.08f);
        Fx.Burst(FxKind.Puff, pos, SignalLooks.TyreSmoke, 1, 0.6f, 0.25f + 0.04f * tier, 0.6f, 0.08f);
      }
      Sfx.Play(SfxId.Squeak, 0.3f, 0.5f, 0.06f);
    }

    // The wind-up: a puff of smoke at each wheel.
    private void WheelWindUp()
    {
      var blades = SignalLooks.Blades;
      if (blades == null)
        return;
      int tier = SignalLooks.Tier(WheelLevel);

      blades.GetBladePositions(bladeSpots);
      foreach (var pos in bladeSpots)
        Fx.Burst(FxKind.Puff, pos, SignalLooks.TyreSmoke, 1, 0.8f, 0.2f + 0.04f * tier, 0.5f, 0.05f);
      Sfx.Play(SfxId.Whoosh, 0.18f, 0.45f, 0.06f);
    }

    private void WheelBeat()
    {
      var blades = SignalLooks.Blades;
      if (blades == null)
        return;
      int tier = SignalLooks.Tier(WheelLevel);

      // The reach is the mean flat distance of the wheels from the centre.
      blades.GetBladePositions(bladeSpots);
      Vector3 center = blades.Center;
      float reach = 0f;
      foreach (var pos in bladeSpots)
      {
        Vector3 flat = pos - center;
        flat.y = 0f;
        reach += flat.magnitude;
      }
      reach = bladeSpots.Count > 0 ? reach / bladeSpots.Count : 2f;

      // A dust puff per wheel...
      foreach (var pos in bladeSpots)
      {
        Fx.Burst(FxKind.Puff, pos, SignalLooks.TyreSmoke, 2 + tier / 2, 1.6f, 0.35f + 0.05f * tier, 0.9f, 0.15f);
        Fx.Burst(FxKind.Spark, pos, SignalLooks.SkidSpark, 3 + tier, 4f, 0.08f, 0.2f, 0.05f);
      }

      // ...a pair of skid marks around the centre, just inside and outside
      // the reach...
      Vector3 ground = center + Vector3.down * 0.9f;
      float heading = UnityEngine.Random.Range(0f, 360f);
      float life = 120f + 40f * tier;
      SkidMark.Lay(ground, reach - 0.22f, heading, life, 0.16f + 0.02f * tier, 2.5f);
      SkidMark.Lay(ground, reach + 0.22f, heading, life, 0.16f + 0.02f * tier, 2.5f);

      if (tier >= 3)
        Fx.Ring(ground + Vector3.up * 0.2f, SignalLooks.TyreSmoke, reach * 1.3f, 36, 0.6f);

      // ...and a flash along the spokes in the tier's colour.
      if (spokes == null)
        spokes = SpokeFlash.Make(this);
      spokes.Play(blades, SignalLooks.SpokeColor(tier), 0.35f + 0.03f * tier,
        0.07f + 0.012f * tier);

      Sfx.Play(SfxId.Squeak, 0.35f, 0.42f, 0.06f);
      Sfx.Play(SfxId.Whoosh, 0.3f, 0.55f, 0.06f);
    }

    private void WheelTierUp(int tier)
    {
      var blades = SignalLooks.Blades;
      if (blades != null)
        blades.Pulse(1f);
      using (AttackFx.Begin())
      {
        Fx.Ring(Feet + Vector3.up * 0.2f, SignalLooks.TyreSmoke, 2.4f + 0.3f * tier, 28, 0.5f);
        if (blades != null)
        {
          blades.GetBladePositions(bladeSpots);
          foreach (var pos in bladeSpots)
            Fx.Burst(FxKind.Spark, pos, SignalLooks.SpokeColor(tier), 4 + tier, 3f, 0.08f, 0.3f, 0.05f);
        }
      }
      // The popup uses amber below tier 4 and the spoke colour from tier 4.
      Popup(SignalLooks.WheelName(tier), tier >= 4 ? SignalLooks.SpokeColor(tier) : Amber, 1.25f);
      Sfx.Play(SfxId.Honk, 0.35f, 0.9f, 0.06f);
      Sfx.Play(SfxId.Squeak, 0.2f, 0.5f, 0.06f);
      if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
    }

    /// <summary>
    /// Kept so TearDownLooks removes the same handler that SetUpLooks added.
    /// </summary>
    private Action<Enemy, float> onReleased;

    private void SetUpLooks()
    {
      onReleased = OnBankReleased;
      Banking.Released += onReleased;
    }

    private void TearDownLooks()
    {
      Banking.Released -= onReleased;
    }

    /// <summary>
    /// Builds the status icon pool, marks Banking active and subscribes to bank releases; OnDestroy
    /// reverses the last two.
    /// </summary>
    protected override void Awake()
    {
      base.Awake();
      icons = new ComponentPool<StopIcon>(StopIcon.Create);
      Banking.Active = true;
      SetUpLooks();
    }

    void OnDestroy()
    {
      Banking.Active = false;
      TearDownLooks();
    }

    // --- Looks: force

    private bool cocked;
    private bool beatPending;
    private bool rattled;
    private float goHold;
    private float beatAt;
    private float steamDebt;
    private float cookTimer;

    /// <summary>
    /// A queued eruption: the enemy's feet, its half-height and the time it is due.
    /// </summary>
    private struct Eruption
    {
      public Vector3 Feet;
      public float Half;
      public float When;
    }

    /// <summary>
    /// The capacity matches the MaxEruptions cap in OnBankReleased.
    /// </summary>
    private readonly List<Eruption> eruptions = new(MaxEruptions);

    private ComponentPool<StopIcon> icons;
    private int activeIcons;

    /// <summary>
    /// Dead enemies are skipped. Every call re-stuns, and the fine rank also exposes the enemy for
    /// 0.5 s longer than the stun. An icon is shown only when the enemy was not already stunned and
    /// fewer than 40 are showing; its callback lowers the count and returns it to the pool.
    /// </summary>
    public void Halt(Enemy e, float seconds)
    {
      if (!e.IsAlive)
        return;
      bool was = e.IsStunned;
      e.Stun(seconds);
      if (Fine)
        e.Expose(0.3f, seconds + 0.5f);
      if (!was && activeIcons < 40)
      {
        activeIcons++;
        // Pooled: the icon hands itself back when it settles.
        icons.Get().Show(e, seconds, i =>
        {
          activeIcons--;
          icons.Release(i);
        });
      }
    }

    // The sign is found through the rig's Sign mount.
    private TrafficSign sign;
    private SignGrip grip;
    private RightOfWayWeapon rightOfWay;
    private RopeFire signFire;
    private Transform stopFace;
    private Renderer stopPlate;
    private Material stopPlateMat;

    /// <summary>
    /// Looked up lazily and cached. While no such weapon exists it stays null and is looked up
    /// again on each access.
    /// </summary>
    private RightOfWayWeapon RightOfWay
    {
      get
      {
        if (rightOfWay == null && Player != null && Player.Weapons != null)
          rightOfWay = Player.Weapons.Get(typeof(RightOfWayWeapon)) as RightOfWayWeapon;
        return rightOfWay;
      }
    }
    /// <summary>
    /// The feet are taken as 0.9 below the kit's origin; SignCentre falls back to 1.5 above it when
    /// no sign is found.
    /// </summary>
    private Vector3 Feet => transform.position + Vector3.down * 0.9f;
    private Vector3 SignCentre => sign != null ? sign.transform.position : transform.position + Vector3.up * 1.5f;
    // The top edge of the face.
    private Vector3 SignTop => sign != null ? sign.transform.TransformPoint(0f, 0.376f, 0f) : SignCentre;

    private static int MaxTier(int a, int b, int c, int d) =>
      Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));

    /// <summary>
    /// Once a sign is cached this returns at once. Until then it retries every frame, and
    /// UpdateLooks draws nothing. The grip is added only when the mount's grandparent is a direct
    /// child of the right hand.
    /// </summary>
    private bool FindSign()
    {
      if (sign != null)
        return true;
      var mount = Rig != null ? Rig.Point("Sign") : null;
      if (mount == null)
        return false;
      sign = mount.GetComponent<TrafficSign>();
      // Grip the mount's grandparent, when it is held in the right hand.
      var baked = mount.parent != null ? mount.parent.parent : null;
      if (baked != null && Rig.HandR != null && Rig.ShoulderR != null
        && baked.parent == Rig.HandR)
        grip = SignGrip.On(baked, Rig.ShoulderR);

      // Find this sign's own stop face and plate once.
      if (sign != null && sign.StopFace != null)
      {
        stopFace = sign.StopFace.transform;
        var plate = stopFace.Find("Plate");
        stopPlate = plate != null ? plate.GetComponent<Renderer>() : null;
        if (stopPlate != null)
          stopPlateMat = stopPlate.sharedMaterial;
      }
      return sign != null;
    }

    /// <summary>
    /// Cocking runs before the beat check, and the beat fires once when due. Tier-ups run after the
    /// per-fusion looks, and queued eruptions last.
    /// </summary>
    private void UpdateLooks(float dt)
    {
      if (!FindSign())
        return;
      float now = Time.time;

      UpdateCock(now);
      if (beatPending && now >= beatAt)
      {
        beatPending = false;
        using var fx = AttackFx.Begin();
        GoBeat();
      }
      UpdateFireLooks(dt);
      UpdateZapLooks(dt);
      UpdateHalo(dt);
      UpdateWheel(dt);
      TierUps();
      UpdateEruptions(now);
    }

    protected override void Update()
    {
      base.Update();
      // The rig runs at full intensity only during Stop.
      if (Rig != null)
        Rig.Intensity = Light == Signal.Stop ? 1f : 0f;

      // While crossing, enemies in reach are smacked once each, and the
      // crossing ends with the dash.
      if (crossing)
        UpdateCrossing();

      UpdateLooks(Time.deltaTime);
    }

    /// <summary>
    /// Both grow with player level: the smack is 14 at level 1 and 26 at level 5, the run 30 and
    /// 54, each times AbilityPower.
    /// </summary>
    private float SmackDamage => (14f + 3f * (Player.Experience.Level - 1)) * AbilityPower;
    private float RunDamage => (30f + 6f * (Player.Experience.Level - 1)) * AbilityPower;

    /// <summary>
    /// Smacks happen only when the ability is awakened, and bosses are excluded. The smacked set
    /// limits each enemy to one smack per crossing. The crossing ends on the first frame the
    /// controller is no longer dashing.
    /// </summary>
    private void UpdateCrossing()
    {
      if (AbilityAwakened)
      {
        // up × crossDir is the right-hand side of travel: heading along +z gives +x. flip sends
        // each enemy 3 units toward the side it stood on.
        var side = Vector3.Cross(Vector3.up, crossDir);
        AreaHits.ForEach(transform.position, 2f * Stats.Get(StatType.Area) * AbilitySize,
          e =>
          {
            if (!smacked.Add(e))
              return;
            float d = Stats.RollDamage(SmackDamage, out bool crit);
            // Knocked to the side it was standing on.
            float flip = Vector3.Dot(e.Position - transform.position, side) >= 0f ? 1f : -1f;
            EquipmentCombat.Deal(e, d, crit, side * flip * 3f, EquipmentDamage.Other, this);
            Sfx.Play(SfxId.Clang, 0.35f, 1.3f, 0.06f);
          }, includeBosses: false);
      }

      if (!Controller.IsDashing)
        EndCrossing();
    }

    /// <summary>
    /// The ghost car runs only when the ability is mastered. It starts 3 units behind the
    /// crossing's start and drives along its direction.
    /// </summary>
    private void EndCrossing()
    {
      crossing = false;
      if (!AbilityMastered)
        return;
      // Starts behind the crossing's start, since the ghost drives forward.
      GhostCar.Drive(crossStart + Vector3.up * 0.95f - crossDir * 3f,
        crossDir, RunDamage, Stats);
      Sfx.Play(SfxId.Whistle, 0.6f, 0.8f, 0.06f);
      Popup("SCHOOL RUN!", Orange, 1.1f);
    }

    protected override bool TryActivate()
    {
      Vector3 dir = Controller.AimDirection;
      dir.y = 0f;
      dir.Normalize();

      // A new activation during a crossing ends the old one first, so a mastered ability launches
      // the ghost car for it.
      if (crossing)
        EndCrossing();

      Vector3 foot = transform.position + Vector3.down * 0.95f;
      // The foot point snaps to the ground when TryGround finds it; otherwise it stays 0.95 below
      // the origin.
      if (World.TryGround(foot, foot.y + 0.5f, out float gy))
        foot.y = gy;

      // A crosswalk painted on the ground.
      Crosswalk.Paint(this, foot, dir, 9f * AbilityReach,
        3.2f * Stats.Get(StatType.Area) * AbilitySize, 3.2f * (1f + 0.25f * (AbilityLevel - 1)));

      crossing = true;
      crossStart = foot;
      crossDir = dir;
      smacked.Clear();
      // The dash follows the flattened aim, scaled by 16·AbilityReach; UpdateCrossing watches it
      // to end the crossing.
      Controller.Dash(dir * 16f * AbilityReach, 0.55f, 0.5f, false, 0.5f);

      // Briefly invulnerable through the dash.
      Health.GrantInvulnerability(0.4f);
      if (Anim != null)
      {
        Anim.Throw(false, -90f, 0.5f);
        Anim.Lean(8f, 0.5f);
      }
      Sfx.Play(SfxId.Whistle, 0.7f, 1.05f, 0.06f);
      Popup("CROSSING!", Orange, 1.1f);
      return true;
    }

    /// <summary>
    /// Crossing state set by TryActivate: the ground start point and flat direction used by the
    /// smacks and the ghost car.
    /// </summary>
    private bool crossing;
    private Vector3 crossStart;
    private Vector3 crossDir;
    private readonly HashSet<Enemy> smacked = new();

    // Reused list for the wheel positions.
    private readonly List<Vector3> bladeSpots = new(16);
  }
}
