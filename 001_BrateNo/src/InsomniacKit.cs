/*
 * Drives a sleep-themed character whose nightmare followers replay her movement after a delay and
 * repeat her attacks. Update records her position every 0.05 s into a short history, places each
 * follower where she was Delay × (index + 1) seconds ago, and runs queued echoes once they come
 * due. Echo hits raise Dread, and at full Dread WakeUpCall sweeps every follower to her and resets
 * the history. The four public level fields, set from outside, drive the lazily built cosmetic
 * effects. The ability teleports her back along the history while the first follower strikes the
 * spot she left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// 'Bedtime Story' — echo loop: nightmares replay her steps after a delay and repeat her attacks.
    /// Their hits build dread; at full dread every nightmare lunges at her.
    /// </summary>
    public class InsomniacKit : CharacterKit
    {
        /// <summary>
        /// Dream tints the meter's low end, popups and ability puffs; Shadow colours the echo
        /// rings; Feather is one of the two colours for shed feathers.
        /// </summary>
        public static readonly Color Dream = new Color(0.55f, 0.6f, 1f);
        public static readonly Color Shadow = new Color(0.12f, 0.08f, 0.2f);
        public static readonly Color Feather = new Color(0.97f, 0.97f, 1f);

        /// <summary>
        /// These levels are read every frame by UpdateLooks; a positive PillowCharges marks the
        /// pillow fire as fused and shortens the feather interval by 40%.
        /// </summary>
        public int DreamFireLevel, PillowCharges;   // pillow fire
        public int DreamHolyLevel;                  // star pompom + motes
        public int DreamZapLevel;                   // cap tip sparks
        public int GhostLevel;                      // ghost puff

        // ---- looks (generic between-fights overdrive tiers) ----

        RopeFire pillowFire;
        /// <summary>
        /// Each may stay null when the rig lacks the matching point or child, and every use below
        /// checks for that.
        /// </summary>
        Transform pillowHeart, capTip, pompom;
        /// <summary>
        /// The tier last acted on for each kind; Step compares it with the current tier so that
        /// tier-up effects fire once per rise.
        /// </summary>
        int fireTier, holyTier, zapTier, ghostTier;
        float featherTimer, crackleTimer, moteTimer;
        /// <summary>
        /// Set at the start of BuildLooks, so the build runs once even when Rig is null and nothing
        /// is built.
        /// </summary>
        bool looksBuilt;
        float sampleTimer;
        float mugTimer;

        /// <summary>
        /// Called only from UpdateLooks on its first run. If Rig is null at that moment, no pillow
        /// fire or pompom is ever created, and the effects that depend on them stay off.
        /// </summary>
        void BuildLooks()
        {
            looksBuilt = true;
            var rig = Rig;
            if (rig == null) return;
            // lit pillow: rope fire at the pillow's heart
            var pillow = rig.Point("Pillow");
            if (pillow != null)
            {
                pillowHeart = ModelKit.Pivot(pillow, "Pillow Heart", new Vector3(0f, -0.22f, 0.04f));
                pillowFire = RopeFire.On(pillowHeart);
                pillowFire.Palette = DreamLooks.Fire;
                pillowFire.Ball(pillowHeart, 0.16f, 1.1f);
            }
            // star pompom on the cap tip
            capTip = Find(rig.transform, "Cap Tip");
            if (capTip != null)
            {
                // The pompom starts hidden; UpdateLooks shows it only from holy tier 3 upward.
                pompom = ModelKit.Part(capTip, PrimitiveType.Sphere, DreamLooks.Mote(3),
                    new Vector3(-0.24f, -0.2f, 0f), Vector3.one * 0.11f, default(Vector3), true, "Star Pompom");
                pompom.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pompom.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Depth-first search in pre-order that includes t itself, returning the first transform
        /// with that exact name or null.
        /// </summary>
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Falls back from the built pivot to the rig's pillow point to her own position, so
        /// effects still have an anchor without the looks.
        /// </summary>
        public Vector3 PillowHeart =>
            pillowHeart != null ? pillowHeart.position : Rig != null ? Rig.PointPosition("Pillow") : transform.position;
        /// <summary>
        /// Ground anchor for rings and motes, 0.9 units below her pivot.
        /// </summary>
        Vector3 Feet => transform.position + Vector3.down * 0.9f;

        void UpdateLooks(float dt)
        {
            if (!looksBuilt) BuildLooks();

            if (pillowFire != null)
            {
                pillowFire.Level = DreamFireLevel;
                pillowFire.Fused = PillowCharges > 0;
            }

            // Each level maps to a tier through DreamLooks.Tier; only a rise plays the matching
            // burst and popup.
            Step(ref fireTier, DreamFireLevel, FireTierUp);
            Step(ref holyTier, DreamHolyLevel, HolyTierUp);
            Step(ref zapTier, DreamZapLevel, ZapTierUp);
            Step(ref ghostTier, GhostLevel, GhostTierUp);

            if (Nightmare != null) Nightmare.Dress(DreamFireLevel, DreamHolyLevel, DreamZapLevel);

            if (fireTier >= 2) ShedFeathers(dt);
            if (zapTier > 0) Crackle(dt);
            if (pompom != null)
            {
                bool on = holyTier >= 3;
                if (pompom.gameObject.activeSelf != on) pompom.gameObject.SetActive(on);
                // Pulses the scale at 5 rad/s; at tier 3 it swings between 0.115 and 0.165.
                if (on) pompom.localScale = Vector3.one * (0.11f + 0.025f * Mathf.Sin(Time.time * 5f) + 0.01f * holyTier);
            }
            if (holyTier > 0) RiseMotes(dt);
        }

        /// <summary>
        /// The shown tier follows want in both directions, but the callback runs only on a rise,
        /// with the raw level and the new tier. A drop, such as after ClearDream, is silent.
        /// </summary>
        void Step(ref int shown, int level, Action<int, int> up)
        {
            int want = DreamLooks.Tier(level);
            if (want == shown) return;
            bool up0 = want > shown;
            shown = want;
            if (up0) up(level, want);
        }

        void Jolt(string name, Color c)
        {
            Popup(name, c, 1.25f);
            if (Anim != null) Anim.Play(ArmMoves.Startle, true, transform.forward, 1f);
        }

        /// <summary>
        /// Burst sizes grow with tier; at tier 2 the ring radius is 2.8 and 18 burning feathers
        /// fly.
        /// </summary>
        void FireTierUp(int level, int tier)
        {
            if (pillowFire != null) pillowFire.Ignite();
            using (AttackFx.Begin())
            {
                DreamLooks.FireBurst(PillowHeart, level, 1.6f);
                DreamLooks.FireRing(Feet, level, 2.2f + 0.3f * tier);
                DreamLooks.BurningFeathers(PillowHeart, level, 12 + 3 * tier, 3.5f);
            }
            Jolt(DreamLooks.FireName(tier), DreamLooks.Fire(level).Outer);
            Sfx.Play(SfxId.FireballLaunch, 0.4f, 1.25f, 0.06f);
        }

        void HolyTierUp(int level, int tier)
        {
            var c = DreamLooks.Holy(tier);
            using (AttackFx.Begin())
            {
                Fx.Ring(Feet + Vector3.up * 0.1f, c, 2.4f + 0.3f * tier, 30, 0.4f);
                DreamLooks.Motes(Feet, 1.8f, tier, 8 + 2 * tier);
                // carriers get a cameo too
                if (Nightmare != null) DreamLooks.Motes(Nightmare.transform.position, 1.2f, tier, 4 + tier);
            }
            Jolt(DreamLooks.HolyName(tier), c);
            Sfx.Play(SfxId.StingHoly, 0.35f, 1.1f, 0.06f);
        }

        void ZapTierUp(int level, int tier)
        {
            var c = DreamLooks.Static(tier);
            var tip = capTip != null ? capTip.position : transform.position + Vector3.up;
            using (AttackFx.Begin())
            {
                // Plays 3 + tier random arcs around the cap tip, plus one more to the main
                // nightmare's ThirdEye when one exists.
                for (int i = 0; i < 3 + tier; i++)
                    ZapArc.Play(tip, tip + UnityEngine.Random.onUnitSphere * 1.1f, c, 0.2f, 0.05f);
                if (Nightmare != null) ZapArc.Play(tip, Nightmare.ThirdEye, c, 0.3f, 0.06f);
                Fx.Burst(FxKind.Spark, tip, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                Fx.Ring(Feet, c, 2f + 0.3f * tier, 24, 0.35f);
            }
            if (Nightmare != null) Nightmare.Flash();
            Jolt(DreamLooks.ZapName(tier), c);
            Sfx.Play(SfxId.Zap, 0.5f, 1.15f, 0.06f);
        }

        void GhostTierUp(int level, int tier)
        {
            using (AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, transform.position, new Color(0.55f, 0.6f, 1f, 0.6f), 10 + 2 * tier, 2.5f, 0.4f, 0.8f, 0.6f);
                Fx.Ring(Feet + Vector3.up * 0.1f, new Color(0.8f, 0.82f, 1f), 2f + 0.3f * tier, 24, 0.35f);
            }
            Jolt(DreamLooks.GhostName(tier), new Color(0.8f, 0.82f, 1f));
            Sfx.Play(SfxId.Shriek, 0.25f, 1.5f, 0.06f);
        }

        /// <summary>
        /// Runs only from fire tier 2 upward. The interval eases from 0.5 s at tier 2 to 0.15 s at
        /// tier 5 (Lerp clamps above that), scaled by 0.6 when charged and by a random 0.7–1.3. At
        /// tier 3 uncharged the base is about 0.38 s.
        /// </summary>
        void ShedFeathers(float dt)
        {
            featherTimer -= dt;
            if (featherTimer > 0f) return;
            featherTimer = Mathf.Lerp(0.5f, 0.15f, (fireTier - 2) / 3f)
                * (PillowCharges > 0 ? 0.6f : 1f) * UnityEngine.Random.Range(0.7f, 1.3f);
            var pal = DreamLooks.Fire(DreamFireLevel);
            // feathers drift out of the pillow — white or ember-coloured
            Fx.Burst(FxKind.Debris, PillowHeart, UnityEngine.Random.value < 0.5f ? Feather : pal.Crack,
                1, 0.8f, 0.06f, 1.1f, 0.12f);
        }

        /// <summary>
        /// With no cap tip the timer stays at or below zero, so the first crackle fires as soon as
        /// a tip exists. The base interval goes from 0.6 s at tier 1 to 0.15 s at tier 5; width at
        /// tier 4 is 0.048, and the spark count uses integer division, so tier 3 gives 2.
        /// </summary>
        void Crackle(float dt)
        {
            crackleTimer -= dt;
            if (crackleTimer > 0f || capTip == null) return;
            crackleTimer = Mathf.Lerp(0.6f, 0.15f, (zapTier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f);
            var tip = capTip.position;
            var c = DreamLooks.Static(zapTier);
            float w = 0.02f + 0.007f * zapTier;   // wider as it climbs
            using (AttackFx.Begin())
            {
                // usually to a random point near the tip; the top tier sometimes reaches for the nightmare
                if (zapTier >= 4 && Nightmare != null && UnityEngine.Random.value < 0.3f)
                    ZapArc.Play(tip, Nightmare.ThirdEye, c, 0.12f, w);
                else
                    ZapArc.Play(tip, tip + UnityEngine.Random.onUnitSphere * (0.25f + 0.06f * zapTier), c, 0.07f, w);
                Fx.Burst(FxKind.Spark, tip, c, 1 + zapTier / 2, 1.5f, 0.05f, 0.15f, 0.05f);
            }
        }

        void RiseMotes(float dt)
        {
            moteTimer -= dt;
            if (moteTimer > 0f) return;
            // Base interval runs from 0.7 s at holy tier 1 to 0.2 s at tier 5, with random jitter
            // of ±30%.
            moteTimer = Mathf.Lerp(0.7f, 0.2f, (holyTier - 1) / 4f) * UnityEngine.Random.Range(0.7f, 1.3f);
            DreamLooks.Motes(Feet, 1.6f, holyTier, 1);
        }

        /// <summary>
        /// Zeroes only the chosen levels; the shown tiers fall on the next UpdateLooks without any
        /// effect.
        /// </summary>
        public void ClearDream(bool pillow = false, bool holy = false, bool zap = false, bool ghost = false)
        {
            if (pillow) { DreamFireLevel = 0; PillowCharges = 0; }
            if (holy) DreamHolyLevel = 0;
            if (zap) DreamZapLevel = 0;
            if (ghost) GhostLevel = 0;
        }
        /// <summary>
        /// Kept in 0–1 by AddDread; reaching 1 resets it to 0 through WakeUpCall.
        /// </summary>
        public float Dread { get; private set; }

        // --- carriers -------------------------------------------------------------------

        readonly List<Sample> history = new List<Sample>();
        /// <summary>
        /// Pending echoes in queue order; dueEchoes is a reused scratch list so that running an
        /// echo can't disturb iteration over this one.
        /// </summary>
        readonly List<Echo> echoes = new List<Echo>();
        readonly List<Echo> dueEchoes = new List<Echo>();
        /// <summary>
        /// Index 0 is the main nightmare (the Echo carrier); later entries are smaller summons.
        /// </summary>
        readonly List<NightmareFollower> followers = new List<NightmareFollower>();
        float gulpTimer = 6f;
        float snoreTimer = 12f;
        float gulpSpeed = 1f;
        int gulpFrame = -10;
        /// <summary>
        /// The multiplier holds only on the frame it is set and the next one, so a caller must set
        /// it every frame; the start value of -10 makes the default 1.
        /// </summary>
        public void SetGulpSpeed(float k) { gulpSpeed = k; gulpFrame = Time.frameCount; }
        float GulpSpeed => Time.frameCount - gulpFrame > 1 ? 1f : gulpSpeed;
        static readonly string[] Quips = { "...WHERE AM I", "DEJA VU", "I'VE BEEN HERE", "5 MORE MINUTES" };

        /// <summary>Time-stamped body sample.</summary>
        struct Sample { public float T; public Vector3 P; }
        /// <summary>
        /// Who is the follower index that will strike; the echo is skipped if that follower is
        /// gone.
        /// </summary>
        struct Echo { public float Due; public Vector3 At; public float Radius; public float Damage; public int Who; }

        /// <summary>
        /// With one rank of naps the delay is 1.3 × 0.7 = 0.91 s. It is evaluated on use, so rank
        /// changes shift follower positions at once.
        /// </summary>
        float Delay => 1.3f * (1f - 0.3f * Rank("naps"));   // Deep Rest: faster replay, less of it to remember
        public NightmareFollower Nightmare => followers.Count > 0 ? followers[0] : null;
        public List<NightmareFollower> Followers => followers;
        public float EchoDelay => Delay;

        /// <summary>(boss position, the safety she was torn from).</summary>
        public event Action<Vector3, Vector3> WokeUp;
        /// <summary>
        /// With one rank each of naps and sheep: 1.15 × 0.85 = 0.9775 of the original damage.
        /// </summary>
        float EchoPower => (1f + 0.15f * Rank("naps")) * (1f - 0.15f * Rank("sheep"));              // Deep Rest / Counting Sheep
        public bool Paralysis => Rank("paralysis") > 0;
        bool NightTerror => Rank("nightterror") > 0;

        /// <summary>NIGHT TERROR: the nightmare swells with the carrier's level.</summary>
        float NightmareScale => NightTerror ? Mathf.Min(2.6f, 1f + 0.07f * (this.Player.Experience.Level - 1)) : 1f;
        /// <summary>
        /// 24 at level 1, plus 4 per level; level 5 gives 40.
        /// </summary>
        float LungeDamage => 24f + 4f * (this.Player.Experience.Level - 1);

        public override float AbilityCooldown => 6f;

        public override string MeterLabel => "DREAD";
        public override float MeterValue => Dread;
        public override string MeterText =>
            Dread >= 0.9f ? "IT'S RIGHT BEHIND YOU"
            : Dread > 0.5f ? "Restless"
            : Dread > 0.15f ? "Can't sleep" : "Yawning";
        public override bool MeterAlert => Dread >= 0.9f;
        public override Color MeterColor => Color.Lerp(Dream, new Color(0.75f, 0.3f, 1f), Dread);

        /// <summary>
        /// Followers exist from Awake on; Update keeps topping them up as ranks and the sigil bonus
        /// grow.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            SyncFollowers();
        }

        /// <summary>
        /// Followers are separate objects spawned by this kit, so they are destroyed with it.
        /// </summary>
        void OnDestroy()
        {
            foreach (var f in followers)
                if (f != null) Destroy(f.gameObject);
        }

        /// <summary>One nightmare per Sheep, following one replay-distance apart.</summary>
        void SyncFollowers()
        {
            // Only adds followers, never removes them. Each new one spawns 1.5 + index units
            // behind her, at scale 1 for the first and 0.72 for the rest.
            int want = 1 + Rank("sheep") + SigilEffects.CarrierCapBonus;
            while (followers.Count < want)
            {
                int i = followers.Count;
                var f = NightmareFollower.Spawn(transform.position - transform.forward * (1.5f + i), i == 0 ? 1f : 0.72f);
                followers.Add(f);
            }
        }

        /// <summary>Where she was t seconds ago (clamped to the oldest sample).</summary>
        Vector3 SampleAt(float t)
        {
            if (history.Count == 0) return transform.position;
            if (t <= history[0].T) return history[0].P;
            for (int i = history.Count - 1; i > 0; i--)
            {
                if (history[i - 1].T <= t)
                {
                    var a = history[i - 1];
                    var b = history[i];
                    return Vector3.Lerp(a.P, b.P, Mathf.InverseLerp(a.T, b.T, t));
                }
            }
            return history[history.Count - 1].P;
        }

        /// <summary>Queue an echo of one of her attacks — it lands after the nightmare catches up.</summary>
        public void QueueEcho(Vector3 at, float radius, float damage)
        {
            // Adds one echo per follower, the i-th due Delay × (i + 1) later, so they land in the
            // order the followers trail her. Delay and EchoPower are fixed at queue time.
            for (int i = 0; i < followers.Count; i++)
                echoes.Add(new Echo { Due = Time.time + Delay * (i + 1), At = at,
                    Radius = radius, Damage = damage * EchoPower, Who = i });
        }

        /// <summary>
        /// The main nightmare's radius scales by NightmareScale × 0.6 + 0.4 (1 at scale 1, 1.6 at
        /// scale 2); the others use 0.85. Dread gains 0.025 per enemy hit, capped at four hits, so
        /// at most 0.1 per echo.
        /// </summary>
        void RunEcho(Echo e)
        {
            if (e.Who >= followers.Count || followers[e.Who] == null) return;
            var f = followers[e.Who];
            float r = e.Radius * (e.Who == 0 ? NightmareScale * 0.6f + 0.4f : 0.85f);
            int hit;
            // The attunement scope tags the hit as Echo or Summon by follower, while the damage
            // call itself passes CarrierType.None.
            using (Attunement.Begin(e.Who == 0 ? CarrierType.Echo : CarrierType.Summon))
                hit = AreaHits.Damage(Stats, e.At, r, e.Damage, 6f,
                    (en) => { if (Paralysis) en.Slow(0.4f, 1.5f); },
                    false, EquipmentDamage.Other, this, Element.None, CarrierType.None);
            f.Strike();
            Fx.Ring(e.At + Vector3.down * 0.85f, Shadow, r, 22, 0.5f);
            Fx.Burst(FxKind.Puff, e.At, new Color(0.25f, 0.15f, 0.4f, 0.8f), 6, 2f, 0.5f, 0.6f, r * 0.5f);
            if (hit > 0)
            {
                Sfx.Play(SfxId.Growl, 0.3f, 1.4f, 0.06f);
                AddDread(0.025f * Mathf.Min(hit, 4));
            }
        }

        public void AddDread(float amount)
        {
            // Clamped at 1; reaching 1 immediately triggers WakeUpCall, which returns Dread to 0.
            Dread = Mathf.Min(1f, Dread + amount);
            if (Dread >= 1f) WakeUpCall();
        }

        /// <summary>
        /// WokeUp fires only when the main nightmare exists, with its position and hers. Each
        /// follower then sweeps a band 1.5 × its size wide from where it stands to her.
        /// ResetHistory at the end drops all pending echoes and makes the followers restart from
        /// her current spot.
        /// </summary>
        void WakeUpCall()
        {
            Dread = 0f;
            var target = transform.position;
            if (Nightmare != null) WokeUp?.Invoke(Nightmare.transform.position, target);
            // each nightmare sweeps to her in turn
            for (int i = 0; i < followers.Count; i++)
            {
                var f = followers[i];
                if (f == null) continue;
                var from = f.transform.position;
                using (Attunement.Begin(i == 0 ? CarrierType.Echo : CarrierType.Summon))
                    Sweep(from, target, 1.5f * f.Size, LungeDamage);
                // When the stack count for that id is positive, four fields are placed evenly from
                // the follower to her (at 0, 1/3, 2/3 and 1 of the way), growing in size and count
                // with the stacks.
                int crit = EquipmentCombat.Stacks(42);
                if (crit > 0)
                    for (int j = 0; j < 4; j++)
                        EquipmentField.Spawn(Vector3.Lerp(from, target, j / 3f), 1f + 0.5f * crit, 2 + crit);
                f.Lunge(target);
            }
            ResetHistory();
            Popup("WAKE UP!", new Color(0.75f, 0.4f, 1f), 1.4f);
            Sfx.Play(SfxId.Shriek, 0.45f, 0.8f, 0.06f);
        }

        /// <summary>
        /// Flat capsule test: enemies are gathered in a sphere around the midpoint, then projected
        /// onto the segment a→b in XZ with t clamped to 0–1. An enemy is hit if its distance to the
        /// segment is within radius plus its own radius. With a == b, t is 0 and the test becomes a
        /// circle around a. Knockback is 6 units sideways to a random side.
        /// </summary>
        void Sweep(Vector3 a, Vector3 b, float radius, float damage)
        {
            var mid = (a + b) * 0.5f;
            float half = Vector3.Distance(a, b) * 0.5f;
            AreaHits.ForEach(mid, half + radius, (e) =>
            {
                var p = e.Position;
                var dir = b - a; dir.y = 0f;
                var rel = p - a; rel.y = 0f;
                float t = dir.sqrMagnitude > 0.001f ? Mathf.Clamp01(Vector3.Dot(rel, dir) / dir.sqrMagnitude) : 0f;
                if ((rel - dir * t).sqrMagnitude > (radius + e.Radius) * (radius + e.Radius)) return;
                float dmg = Stats.RollDamage(damage, out var c);
                EquipmentCombat.Deal(e, dmg, c, Vector3.Cross(Vector3.up, dir.normalized) * (UnityEngine.Random.value < 0.5f ? 6f : -6f),
                    EquipmentDamage.Other, this);
            }, false);
        }

        /// <summary>
        /// Seeds one sample at her current position, so SampleAt returns it for every follower, and
        /// TryActivate refuses for the next 0.3 s.
        /// </summary>
        void ResetHistory()
        {
            history.Clear();
            history.Add(new Sample { T = Time.time, P = transform.position });
            echoes.Clear();
        }

        protected override void Update()
        {
            base.Update();
            float dt = Time.deltaTime;
            // A paused game (zero delta) freezes sampling, echoes, timers and looks alike.
            if (dt <= 0f) return;
            SyncFollowers();

            // record the body (pauses with the game — it's a log of her movement)
            sampleTimer -= dt;
            if (sampleTimer <= 0f)
            {
                // Twenty samples per second.
                sampleTimer = 0.05f;
                history.Add(new Sample { T = Time.time, P = transform.position });
                // The window covers the farthest follower plus 1 s; with Delay 1.3 and three
                // followers that is 4.9 s. The oldest sample is dropped only while the second one
                // is already outside the window, so a sample at or before the edge stays for
                // interpolation.
                float keep = Delay * followers.Count + 1f;
                while (history.Count > 2 && history[1].T < Time.time - keep) history.RemoveAt(0);
            }

            // each nightmare reenacts her at its own pace
            for (int i = 0; i < followers.Count; i++)
            {
                var f = followers[i];
                if (f == null) continue;
                var at = SampleAt(Time.time - Delay * (i + 1));
                f.Follow(at, transform.position, i == 0 ? NightmareScale : 0.72f);
            }
            // Due echoes are moved out first, in reverse so RemoveAt indices stay valid. RunEcho
            // can reach WakeUpCall, which clears echoes, and the ones already collected still run.
            dueEchoes.Clear();
            for (int i = echoes.Count - 1; i >= 0; i--)
                if (Time.time >= echoes[i].Due) { dueEchoes.Add(echoes[i]); echoes.RemoveAt(i); }
            for (int i = 0; i < dueEchoes.Count; i++) RunEcho(dueEchoes[i]);

            // NIGHT TERROR: she gulps.
            if (NightTerror && followers.Count > 0 && followers[0] != null)
            {
                // The countdown runs at the SetGulpSpeed rate only while NIGHT TERROR is ranked
                // and the main nightmare exists.
                gulpTimer -= dt * GulpSpeed;
                if (gulpTimer <= 0f) { gulpTimer = 6f; Gulp(followers[0]); }
            }
            UpdateLooks(dt);

            if (Rig != null) Rig.Intensity = Dread;   // rises with dread
            mugTimer -= dt;
            if (mugTimer <= 0f && Rig != null)
            {
                mugTimer = 0.35f;
                // A small puff rises from the rig's Mug point every 0.35 s.
                Fx.Burst(FxKind.Puff, Rig.PointPosition("Mug") + Vector3.up * 0.12f,
                    new Color(0.95f, 0.92f, 0.88f, 0.5f), 1, 0.5f, 0.18f, 0.7f, 0.03f);   // tea steam
            }
            snoreTimer -= dt;
            if (snoreTimer <= 0f)
            {
                // The first snore comes after 12 s, then every 14–24 s.
                snoreTimer = UnityEngine.Random.Range(14f, 24f);
                Popup("zzz...", Dream, 1.0f);
                Sfx.Play(SfxId.Snore, 0.35f, 1f, 0.06f);
            }
        }

        /// <summary>
        /// Radius is 2.1 × nightmare size × the Area stat. Each enemy is pushed by three times its
        /// flat offset to the nightmare, so farther ones are pulled harder, and takes 1.5 ×
        /// LungeDamage (36 at level 1). The nightmare gapes even on a miss; the popup and sound
        /// need at least one hit.
        /// </summary>
        void Gulp(NightmareFollower f)
        {
            float radius = 2.1f * f.Size * Stats.Get(StatType.Area);
            var at = f.transform.position;
            using (Attunement.Begin(CarrierType.Echo))
            {
                int hit = AreaHits.ForEach(at, radius, (e) =>
                {
                    var pull = at - e.Position; pull.y = 0f;
                    e.Push(pull * 3f);
                    float dmg = Stats.RollDamage(LungeDamage * 1.5f, out var c);
                    EquipmentCombat.Deal(e, dmg, c, Vector3.zero, EquipmentDamage.Other, this);
                }, false);
                f.Gape();
                if (hit == 0) return;
                DamagePopups.Spawn(at + Vector3.up * 2.5f * f.Size, "NIGHT TERROR!",
                    new Color(0.75f, 0.4f, 1f), 1.4f);
                Sfx.Play(SfxId.Gulp, 0.7f, 0.8f, 0.06f);
            }
        }

        /// <summary>
        /// Fails without a main nightmare or within 0.3 s of a history reset. Otherwise she jumps
        /// to where she was Delay ago with 0.5 s of invulnerability, and the nightmare hits the
        /// spot she left. With no pillow weapon the hit does 20 × AbilityPower in radius 3 ×
        /// AbilitySize, scaled again by nightmare size.
        /// </summary>
        protected override bool TryActivate()
        {
            if (followers.Count == 0 || followers[0] == null) return false;
            if (history.Count == 0 || Time.time - history[0].T < 0.3f) return false;   // just rode in
            var f = followers[0];
            var from = transform.position;
            var to = SampleAt(Time.time - Delay);

            // puff in place...
            Fx.Burst(FxKind.Puff, from, Dream, 16, 3f, 0.5f, 0.6f, 0.1f);
            // The 0.05 lift sets her just above the recorded point.
            Controller.Teleport(to + Vector3.up * 0.05f, transform.eulerAngles.y);
            Health.GrantInvulnerability(0.5f);   // a nightmare carries her out
            Fx.Burst(FxKind.Puff, to, Dream, 16, 3f, 0.5f, 0.6f, 0.1f);
            Fx.Burst(FxKind.Spark, to + Vector3.up, new Color(1f, 0.95f, 0.6f), 12, 4f, 0.15f, 0.4f, 0.1f);

            // ...the nightmare lunges where she stood (scaled by her pillow, if she has one)
            var pillow = Player.Weapons.Get(typeof(PillowFightWeapon)) as PillowFightWeapon;
            float dmg = (pillow != null ? pillow.Damage * 1.5f : 20f) * AbilityPower;
            float radius = (pillow != null ? pillow.Radius * 1.3f : 3f) * AbilitySize;
            f.Lunge(from);
            AreaHits.Damage(Stats, from, radius * f.Size, dmg, 9f, (e) => { if (Paralysis) e.Slow(0.4f, 1.5f); },
                false, EquipmentDamage.Other, this, Element.None, CarrierType.None);
            Fx.Ring(from + Vector3.down * 0.85f, Shadow, radius * f.Size, 28, 0.55f);
            // The second hit at her arrival point uses the unscaled radius, without the
            // nightmare's size.
            if (AbilityMastered)
            {
                // she leaves one behind
                AreaHits.Damage(Stats, to, radius, dmg, 9f, (e) => { if (Paralysis) e.Slow(0.4f, 1.5f); },
                    false, EquipmentDamage.Other, this, Element.None, CarrierType.None);
                Fx.Ring(to + Vector3.down * 0.85f, Dream, radius, 28, 0.55f);
                Fx.Burst(FxKind.Puff, to, new Color(0.25f, 0.15f, 0.4f, 0.8f), 10, 3f, 0.5f, 0.6f, radius * 0.5f);
            }
            // Clears pending echoes and restarts the followers' trail from her new position.
            ResetHistory();
            Sfx.Play(SfxId.Poof, 0.7f, 0.7f, 0.06f);
            Sfx.Play(SfxId.Growl, 0.5f, 1.2f, 0.06f);
            if (UnityEngine.Random.value < 0.6f) Popup(Quips[UnityEngine.Random.Range(0, Quips.Length)], Dream, 1.0f);
            // 0.34 per use means the third use without other dread reaches 1.02 and triggers
            // WakeUpCall.
            if (AbilityAwakened) AddDread(0.34f);   // one nap from the brink
            return true;
        }
    }
}
