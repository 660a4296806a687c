using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Mop Sweep: swings the bucket-mop ahead, knocks nearby enemies back.</summary>
    public class MopSweepWeapon : Weapon
    {
        private readonly List<Enemy> struck = new List<Enemy>(MaxStruck);
        // The struck enemies handed over to the looks when the sweep resolves, in hit order.
        private readonly List<Enemy> hits = new List<Enemy>(MaxStruck);
        private readonly List<Vector3> struckAt = new List<Vector3>(MaxStruck);
        private readonly List<Vector3> hitsAt = new List<Vector3>(MaxStruck);
        private readonly List<float> hitsAngle = new List<float>(MaxStruck);
        private readonly bool[] hitsShown = new bool[MaxStruck];

        // The looks are fired on the swing's own timeline - the instant the arm reaches a point, the effect
        // flares there.
        private const float ArcStart = 0.08f;            // the wind-up before the blade turns into oncoming traffic
        private const float ArcLength = 0.14f;           // the push, head-on to the far edge
        private const float SpinLength = 0.32f;          // the Deep Clean spin that lets go at the end
        private const float SpinWring = 0.42f;           // when the wring rides out on a spin
        private const int ArcSteps = 12;
        private const int SpinSteps = 24;
        const int MaxStruck = 8;

        // Set at fire time, read back as the arm does it.
        private float lookHalf;
        private float lookReach;
        private Vector3 lookFeet;
        private Vector3 lookDir;
        private Vector3 lastArcPoint;
        private ArmMove lookMove;
        private int arcDone;
        private bool lookDeep;
        private bool loaded;
        private bool arcEnded;
        private bool flared;
        private bool wrung;
        // Tiers read off the kit when the swing is launched.
        private int steamT, zapT, holyT, squeegeeT;
        private float lookStart = -1f;
        private float lookScale = 1f;
        private NightJanitorKit kit;

        private int Wide => kit != null ? kit.Rank("wide") : 0;
        private int WaxRank => kit != null ? kit.Rank("wax") : 0;

        /// <summary>
        /// At level 1 with no wax the cooldown is 1.3; each level takes 0.05 off and each wax rank
        /// adds 10 percent.
        /// </summary>
        protected override float BaseCooldown => (1.3f - 0.05f * (Level - 1)) * (1f + 0.1f * WaxRank);

        private float Damage => 12f + 3.5f * (Level - 1);
        private float Reach => 3.1f * AreaMultiplier * (1f + 0.3f * Wide) * (1f + 0.03f * (Level - 1));
        /// <summary>
        /// Two wide ranks give 150 * 1.4 = 210 degrees; the cap keeps the arc at 230.
        /// </summary>
        private float Arc => Mathf.Min(230f, 150f * (1f + 0.2f * Wide));
        /// <summary>
        /// Level 7 with no extra projectiles gives 3 + 1 + 1 = 5 streaks.
        /// </summary>
        private int Streaks => 3 + (Level >= 4 ? 1 : 0) + (Level >= 7 ? 1 : 0) + ExtraProjectiles;

        public override string NextLevelDescription =>
            (Level + 1) == 4 || (Level + 1) == 7 ? "+1 wet streak per sweep, +3.5 damage" : "+3.5 damage, longer reach, faster sweeps";

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<NightJanitorKit>();
        }

        /// <summary>Record every hit up to a cap.</summary>
        private void Struck(Enemy e)
        {
            // Hits beyond the cap still take damage in TryFire; they only miss their per-enemy
            // look.
            if (struck.Count >= MaxStruck) return;
            struck.Add(e);
            struckAt.Add(e.Position);
        }

        /// <summary>The clip the whole swing plays: a spin for a deep clean, the slosh when the kit is boiling,
        /// the plain sweep otherwise.</summary>
        private ArmMove SweepMove(bool deep)
        {
            if (deep) return ArmMoves.MopSpin;
            return kit != null && kit.SteamLevel > 0 && kit.Boiling ? ArmMoves.MopSlosh : ArmMoves.MopSweep;
        }

        /// <summary>Drive the bucket-mop pole: the slosh plays its authored track at the clip's rate, everything
        /// else swings the pole for a fixed time.</summary>
        private void SwingPole(MopSwing swing, ArmMove move, bool deep, float release)
        {
            // The slosh track's rate is its authored release over the real one, floored at 0.01 to
            // avoid a divide by zero, so the pole lands the release with the arm.
            if (ReferenceEquals(move, ArmMoves.MopSlosh)) swing.Play(ArmMoves.SloshPole, move.Release / Mathf.Max(0.01f, release));
            else { swing.StopTrack(); swing.Swing(deep ? 0.5f : SpinLength, deep); }
        }

        /// <summary>Dress the enhancements' extras onto the swing: record each knockback with the angle it was
        /// struck at, so it fires when the arm reaches it, and send the lead look to the worn body. Enhancement
        /// state is read off the kit now and stamped onto this swing.</summary>
        private void SweepLooks(ArmMove move, float release, Vector3 center, Vector3 dir, float half, float reach, bool deep)
        {
            // With no enhancement tiers and no boiling slosh there is nothing to play, but the
            // struck record must still be emptied or the next swing would carry these enemies.
            if (kit.SteamTier + kit.ZapTier + kit.HolyTier + kit.SqueegeeTier <= 0
                && !(kit.SteamLevel > 0 && kit.Boiling)) { struck.Clear(); struckAt.Clear(); return; }

            // The enhancements' looks belong to the swing, not to this clock. Hold them, raised now.
            steamT = kit.SteamTier; zapT = kit.ZapTier; holyT = kit.HolyTier; squeegeeT = kit.SqueegeeTier;
            loaded = kit.SteamLevel > 0 && kit.Boiling;
            lookMove = move;                            // which arm owes the hoist/wring reads - Mop Sweep or Mop Slosh
            // lookScale is the real release over the clip's authored one; a clip with no authored
            // release falls back to 1 so the divide in PlaySweepLooks stays finite.
            lookStart = Time.time; lookScale = move.Release > 0.001f ? Mathf.Max(0.01f, release) / move.Release : 1f;
            lookFeet = center + Vector3.down * 0.9f;
            lookDir = dir; lookHalf = half; lookReach = reach; lookDeep = deep;
            arcDone = 0; arcEnded = flared = wrung = false;
            hits.Clear(); hitsAt.Clear(); hitsAngle.Clear();
            // struck and struckAt are filled in step and capped at MaxStruck, so i always stays
            // inside hitsShown.
            for (int i = 0; i < struck.Count; i++)
            {
                Vector3 v = struckAt[i] - center; v.y = 0f;
                hits.Add(struck[i]); hitsAt.Add(struckAt[i]);
                // The angle is signed about world up and flattened, matching how ArcAngle walks
                // from +half to -half, so the comparison in PlaySweepLooks reads the same side
                // convention.
                hitsAngle.Add(Vector3.SignedAngle(dir, v, Vector3.up));
                hitsShown[i] = false;
            }
            struck.Clear(); struckAt.Clear();

            // The body gets the lead enhancement's tinted flash, on the same clock.
            JanitorLooks.Look look = kit.LeadLook(out int what);
            if (look != 0 && kit.ModelLooks != null)
                kit.ModelLooks.Sweep(JanitorLooks.Tone(look, what), 0.25f + 0.07f * what, (ArcStart + (deep ? SpinLength : ArcLength) + 0.04f) * lookScale);
        }

        protected override void Update()
        {
            base.Update();
            if (lookStart < 0f) return;
            using (AttackFx.Begin())
                PlaySweepLooks();
        }

        /// <summary>Play the looks on the clip's clock: the arc advances one bin at a time, each knockback fires
        /// when the blade passes the angle it was struck at, and the hoist/wring fire at their points of the clip.
        /// The record is read once: a second swing must not inherit this one's notes.</summary>
        private void PlaySweepLooks()
        {
            // The record plays on the swing's own clock: dividing by lookScale stretches the
            // authored times to the animator's real release, so with a clip Release of 0.3 and an
            // actual release of 0.6 the scale is 2 and every point fires twice as late.
            float t = (Time.time - lookStart) / lookScale;
            int bins = lookDeep ? SpinSteps : ArcSteps;
            // u runs 0 to 1 across the push after the wind-up; before ArcStart it clamps to 0 and
            // no bins play.
            float u = Mathf.Clamp01((t - ArcStart) / (lookDeep ? SpinLength : ArcLength));
            // The 0.001 nudge keeps a float landing just under a bin edge from holding that bin
            // back a frame; the cap stops the loop from running past the last bin when u reaches
            // 1.
            int reached = Mathf.Min(bins, Mathf.FloorToInt(u * bins + 0.001f));

            // Several bins can fall inside one frame, so this loop catches up on every one passed
            // rather than only the latest, and each bin's splash plays exactly once.
            while (arcDone < reached)
            {
                // Each bin splashes at its centre: with 12 bins on a 150 degree arc, the first one
                // sits at 75 - 150 * 0.5 / 12 = 68.75 degrees.
                float angle = ArcAngle((arcDone + 0.5f) / bins);
                ArcStep(angle, arcDone == 0);
                for (int i = 0; i < hits.Count; i++)
                    if (!hitsShown[i] && hitsAngle[i] >= angle) { hitsShown[i] = true; HitLook(i); }
                arcDone++;
            }
            // Anyone outside the swept range, e.g. struck at the very edge past the last bin
            // centre, would never meet the test above, so this pass settles them once the arc is
            // done.
            if (u >= 1f && !arcEnded)
            {
                arcEnded = true;
                // Anyone the arc did not pass still gets their look at the end.
                for (int i = 0; i < hits.Count; i++) if (!hitsShown[i]) { hitsShown[i] = true; HitLook(i); }
                ArcEnd();
            }

            // The hoist is only owed by the slosh and only while the kit was boiling at fire time.
            if (loaded && ReferenceEquals(lookMove, ArmMoves.MopSlosh) && !flared && t >= 0.41f) { flared = true; Hoisted(); }
            // A slosh wrings late in its clip, a twist-off wrings on the spin, a plain sweep doesn't.
            float wringAt = ReferenceEquals(lookMove, ArmMoves.MopSlosh) ? 0.61f : lookDeep ? SpinWring : -1f;
            if (loaded && wringAt > 0f && !wrung && t >= wringAt) { wrung = true; Wring(); }
            // The record ends at the clip's length, or earlier once the arc is done and no wring
            // is still owed; clearing the hit lists here keeps the next swing from inheriting this
            // one's enemies.
            if (t >= lookMove.Length || arcEnded && (!loaded || wrung || wringAt < 0f))
            { lookStart = -1f; hits.Clear(); hitsAt.Clear(); }
        }

        /// <summary>Where along the sweep a given arc fraction is: along with the arm for the push, a whole lap for
        /// the twist-off's 360.</summary>
        private float ArcAngle(float u) => lookDeep ? Mathf.Lerp(180f, -180f, u) : Mathf.Lerp(lookHalf, -lookHalf, u);

        /// <summary>Splash under the blade at one point in the arc, reached one bin at a time. Each enhancement
        /// owns a look, and its tier reads in how much of it there is.</summary>
        private void ArcStep(float angle, bool first)
        {
            Vector3 dir = JanitorLooks.Around(lookDir, angle);
            Vector3 blade = lookFeet + dir * (lookReach * Random.Range(0.55f, 0.85f)) + Vector3.up * Random.Range(0.2f, 0.6f);
            Vector3 tip = lookFeet + dir * (lookReach * 0.75f) + Vector3.up * 0.06f;

            if (steamT > 0)
            {
                // The plume of the stage, scald grit, and sparks from tier 3 up.
                Fx.Burst(FxKind.Puff, blade, JanitorLooks.Steam(steamT), 2 + steamT / 2, 1.2f, 0.35f + 0.08f * steamT, 0.7f, 0.2f);
                Fx.Burst(FxKind.Debris, blade, JanitorLooks.Scald(steamT), 1 + steamT / 2, 3.0f, 0.05f, 0.4f, 0.15f);
                if (steamT >= 3)
                    Fx.Burst(FxKind.Spark, blade, JanitorLooks.Scald(steamT), 1 + steamT / 2, 2.0f, 0.07f, 0.25f, 0.15f);
            }
            if (zapT > 0)
            {
                // The lightning crawls the line each bin. First bin has no previous point to draw from.
                Color arc = JanitorLooks.Arc(zapT);
                // lastArcPoint holds the previous bin's tip; on the first bin it is left over from
                // an earlier swing, so no line is drawn then.
                if (!first) ZapArc.Play(lastArcPoint, tip, arc, ArcLength + 0.02f * zapT, 0.035f + 0.01f * zapT);
                if (zapT >= 3)
                    ZapArc.Play(tip, tip + dir * 0.6f + Vector3.up * 0.1f, arc, 0.1f, 0.03f);   // the end leaps off
                if (zapT >= 4 && kit != null && UnityEngine.Random.value < 0.5f)
                    ZapArc.Play(kit.MopTip, tip, arc, 0.1f, 0.04f);
                Fx.Burst(FxKind.Spark, tip, arc, 1 + zapT / 2, 2.5f, 0.06f, 0.2f, 0.1f);
            }
            if (holyT > 0)
            {
                // Grit flung off the blade with a holy spark riding it, and a spark at the tip at higher tiers.
                Color holy = JanitorLooks.Holy(holyT);
                Fx.Burst(FxKind.Debris, blade, holy, 2 + holyT / 2, 2.5f, 0.045f + 0.008f * holyT, 0.5f, 0.2f);
                Fx.Burst(FxKind.Spark, blade, Color.Lerp(holy, Color.white, 0.4f), 1 + holyT / 2, 1f, ArcStart + 0.01f * holyT, 0.35f, 0.2f);
                if (holyT >= 2) Fx.Burst(FxKind.Spark, tip, holy, 1, 0.4f, 0.12f, 0.3f, 0.1f);
            }
            if (squeegeeT > 0)
            {
                // Clean water kicked off the blade plus foam at the tip.
                Fx.Burst(FxKind.Debris, blade, JanitorLooks.Spray, 2 + squeegeeT / 2, 3.0f, 0.06f, 0.45f, 0.2f);
                if (squeegeeT >= 2)
                    Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.1f, JanitorLooks.Foam, 1, 0.8f, 0.25f + 0.04f * squeegeeT, 0.4f, 0.1f);
            }
            lastArcPoint = tip;
        }

        /// <summary>One enemy's receipt, fired when the blade reaches them rather than at the end of the swing.</summary>
        private void HitLook(int i)
        {
            Enemy e = hits[i];
            // A dead or destroyed enemy falls back to the position recorded at the moment it was
            // struck.
            Vector3 at = e != null && e.IsAlive ? e.Position : hitsAt[i];
            if (steamT > 0)
            {
                Fx.Burst(FxKind.Puff, at, JanitorLooks.Steam(steamT), 2 + steamT / 2, 1.5f, 0.35f + 0.05f * steamT, 0.6f, 0.2f);
                Fx.Burst(FxKind.Debris, at, JanitorLooks.Scald(steamT), 2 + steamT, 3.0f, 0.05f, 0.35f, 0.15f);
            }
            if (zapT > 0 && kit != null)
            {
                Color arc = JanitorLooks.Arc(zapT);
                ZapArc.Play(kit.MopTip, at, arc, 0.12f, 0.035f + 0.01f * zapT);
                Fx.Burst(FxKind.Spark, at, arc, 3 + zapT, 3.0f, 0.07f, 0.2f, 0.15f);
            }
            if (holyT > 0)
            {
                Color holy = JanitorLooks.Holy(holyT);
                Fx.Burst(FxKind.Spark, at, Color.Lerp(holy, Color.white, 0.3f), 3 + holyT, 2.5f, 0.09f, 0.35f, 0.2f);
                if (holyT >= 2 && e != null)
                    Fx.Ring(e.FeetPosition + Vector3.up * 0.1f, holy, 0.6f, 10, 0.2f);   // consecrates, floor only
            }
            if (squeegeeT > 0)
                Fx.Burst(FxKind.Debris, at, JanitorLooks.Spray, 3 + squeegeeT, 3.5f, 0.06f, 0.4f, 0.2f);
        }

        /// <summary>Closing flourish as the arc releases. A Deep Clean closes the circle, so it gets the
        /// fuller version.</summary>
        private void ArcEnd()
        {
            float angle = ArcAngle(1f);
            Vector3 tip = lookFeet + lookDir * (lookReach * 0.75f);

            if (steamT > 0)
            {
                Color steam = JanitorLooks.Steam(steamT);
                // The spin rings the floor with steam columns.
                if (lookDeep)
                    for (int j = 0; j < 8 + steamT; j++)
                    {
                        Vector3 p = lookFeet + JanitorLooks.Around(lookDir, j * 360f / (8 + steamT)) * (lookReach * 0.8f);
                        for (int k = 0; k < 2 + steamT / 2; k++)
                            Fx.Burst(FxKind.Puff, p + Vector3.up * (0.25f + 0.35f * k), steam, 1, 0.8f, 0.35f + 0.06f * steamT, 0.8f, 0.1f);
                        if (steamT >= 3) Fx.Burst(FxKind.Spark, p, JanitorLooks.Scald(steamT), 2, 3f, 0.06f, 0.3f, 0.1f);
                    }
                if (steamT >= 2 || lookDeep)
                    Fx.Ring(lookFeet + Vector3.up * 0.2f, steam, lookReach * (lookDeep ? 0.9f : 0.5f), SpinSteps, 0.5f + 0.05f * steamT);
                Sfx.Play(SfxId.Spray, 0.12f + 0.03f * steamT, 0.55f, 0.06f);
            }
            if (zapT > 0)
            {
                Color arc = JanitorLooks.Arc(zapT);
                if (lookDeep)
                    for (int j = 0; j < 8 + zapT; j++)
                        ZapArc.Play(lookFeet + Vector3.up * 0.1f, lookFeet + JanitorLooks.Around(lookDir, j * 360f / (8 + zapT)) * lookReach + Vector3.up * 0.06f,
                            arc, 0.18f, 0.04f + 0.01f * zapT);
                // The release crackles at the last point of the arc.
                Fx.Burst(FxKind.Spark, lastArcPoint, arc, 4 + zapT, 4f, 0.07f, 0.25f, 0.1f);
                Sfx.Play(SfxId.Zap, 0.12f + 0.03f * zapT, 1.3f, 0.06f);
            }
            if (holyT > 0)
            {
                // Consecration: a ring on the floor, and the higher tiers let the light rise as a beam over the tip.
                Color holy = JanitorLooks.Holy(holyT);
                if (lookDeep)
                    Fx.Ring(lookFeet + Vector3.up * 0.1f, holy, lookReach, 32, 0.35f);
                else if (holyT >= 3)
                    Fx.Ring(tip + Vector3.up * ArcStart, holy, 0.9f, 14, 0.25f);
                if (holyT >= 4) KitchenBeam.Play(tip, 0.5f + ArcStart * holyT, 3.5f + holyT, holy, 0.4f);
                // A clean sweep (no deep clean) has no spin to sanctify, so its edges carry it instead.
                if (holyT >= 5 && !lookDeep)
                    for (int j = -1; j <= 1; j += 2)
                        KitchenBeam.Play(lookFeet + JanitorLooks.Around(lookDir, j * lookHalf * 0.7f) * (lookReach * 0.75f), 0.45f, 4f, holy, 0.35f);
                Sfx.Play(SfxId.Ding, 0.06f + 0.01f * holyT, 1.8f, 0.1f);
            }
            if (squeegeeT > 0 && kit != null)
            {
                // The squeegee whips toward the end of the arc.
                Vector3 end = JanitorLooks.Around(lookDir, angle);
                // Converts the end direction into a yaw in degrees about world up, measured from
                // +Z toward +X.
                kit.SqueegeeWhip(Mathf.Atan2(end.x, end.z) * Mathf.Rad2Deg);
                if (lookDeep)
                    Fx.Ring(lookFeet + Vector3.up * 0.1f, JanitorLooks.Spray, lookReach, 30, 0.35f);
            }
        }

        /// <summary>Mop-Hoist, raised now that the arm is actually up: steam and sparks off the wet pole,
        /// the whistle at tier 2+, and the hiss.</summary>
        private void Hoisted()
        {
            if (kit == null) return;
            int tier = Mathf.Max(1, kit.SteamTier);
            Vector3 tip = kit.MopTip;
            Color steam = JanitorLooks.Steam(tier);

            for (int i = 0; i < 3 + tier; i++)
                Fx.Burst(FxKind.Puff, tip + Vector3.up * (0.1f + 0.25f * i), steam, 2, 0.9f, 0.3f + 0.05f * tier, 0.8f, 0.12f);
            Fx.Burst(FxKind.Debris, tip, JanitorLooks.Scald(tier), 5 + 2 * tier, 2.0f, 0.05f, 0.5f, 0.15f);
            Fx.Burst(FxKind.Spark, tip, JanitorLooks.Heat(tier), 4 + tier, 2.0f, 0.07f, 0.3f, 0.1f);
            if (tier >= 2) Sfx.Play(SfxId.Whistle, 0.12f + 0.02f * tier, 1.7f, 0.06f);
            Sfx.Play(SfxId.Spray, 0.20f, 0.6f, 0.06f);
        }

        /// <summary>The soaked mop wrung out: a burst at the mop tip, the squeeze's sound, and the small shake
        /// the higher tiers earn.</summary>
        private void Wring()
        {
            if (kit == null) return;
            int tier = Mathf.Max(1, kit.SteamTier);
            Vector3 tip = kit.MopTip;

            Fx.Burst(FxKind.Debris, tip, JanitorLooks.Scald(tier), 8 + 3 * tier, 3.5f, 0.05f, 0.5f, 0.12f);
            Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.2f, JanitorLooks.Steam(tier), 4 + tier, 1.8f, 0.4f + 0.05f * tier, 0.7f, 0.15f);
            Sfx.Play(SfxId.Splash, 0.30f, 1.4f, 0.06f);
            if (tier >= 3) ThirdPersonCamera.Shake(0.04f + 0.01f * tier);
            kit.RaiseWrung(tip);
        }

        protected override bool TryFire()
        {
            // Aim at the nearest enemy in range; nothing near, no swing.
            float reach = Reach;
            // The search radius is 1.5 beyond the hit reach, so a swing can start on an enemy it
            // then fails to hit.
            Enemy near = AreaHits.Nearest(Owner.position, reach + 1.5f);
            if (near == null) return false;
            bool deep = kit != null && kit.DeepCleanReady;
            // The charge is spent before the hit test, so a spin that strikes no one still uses
            // it.
            if (deep) kit.ConsumeDeepClean();
            Vector3 dir = Flat(near.Position - Owner.position);
            // An enemy standing right on the owner gives a zero flat direction, which would make
            // every angle test meaningless.
            if (dir == Vector3.zero) dir = Owner.forward;
            float half = deep ? 180f : Arc * 0.5f;
            float damage = Damage * (deep ? 1.7f : 1f);

            var center = Owner.position;
            AreaHits.ForEach(center, reach, e =>
            {
                Vector3 to = e.Position - center; to.y = 0f;
                // Vector3.Angle is unsigned, so half is the cone's half-width on each side; a deep
                // clean's 180 takes in everyone in reach.
                if (Vector3.Angle(dir, to) > half) return;
                // An enemy almost on top of the owner has no usable direction, so the knockback is
                // pushed along the aim.
                Vector3 away = to.sqrMagnitude > 0.01f ? to.normalized : dir;
                // The sideways shove runs perpendicular to the line to the enemy, and the deep
                // clean shoves harder, 9 against 6.
                Vector3 side = -Vector3.Cross(Vector3.up, away);   // which way past them
                DealDamage(e, damage, side * (deep ? 9f : 6f) + away * 3f);
                Struck(e);
            });

            Vector3 feet = center + Vector3.down * 0.9f;
            // The arc: cleaning gunk in a fan in front.
            int spray = deep ? ArcSteps : 7;
            for (int a = 0; a < spray; a++)
            {
                // spray is always at least 7, so the divide by spray - 1 never hits zero.
                float t = Mathf.Lerp(-half, half, a / (float)(spray - 1));
                Vector3 chunk = feet + Quaternion.Euler(0f, t, 0f) * dir * reach * 0.8f;
                Fx.Burst(FxKind.Debris, chunk + Vector3.up * 0.3f, NightJanitorKit.Water, 2, 2.5f, 0.06f, 0.4f, 0.1f);
                Fx.Burst(FxKind.Puff, chunk + Vector3.up * 0.2f, new Color(0.85f, 0.92f, 1f, 0.6f), 1, 1.0f, 0.35f, 0.4f, 0.1f);
            }

            if (kit != null)
            {
                // Drag wet streaks across the arc; a deep clean doubles them.
                int streaks = deep ? Streaks * 2 : Streaks;
                for (int i = 0; i < streaks; i++)
                {
                    // A single streak goes down the middle instead of dividing by zero.
                    float t = Mathf.Lerp(-half, half, streaks == 1 ? 0.5f : i / (float)(streaks - 1));
                    kit.SpawnPatch(feet + Quaternion.Euler(0f, t, 0f) * dir * reach * 0.7f, 0.8f);
                }

                // The same movement as a real body: the janitor's arm takes the pole through its sweep.
                var rig = kit.ModelRig;
                var swing = rig != null && rig.Point("Mop Pole") != null ? rig.Point("Mop Pole").GetComponent<MopSwing>() : null;
                ArmMove move = SweepMove(deep);
                // With no animator the clip's own release is used, so lookScale works out to 1.
                float release = kit.ModelAnimator != null ? kit.ModelAnimator.PlayAttack(move, true, dir, VolleyInterval) : move.Release;
                if (swing != null) SwingPole(swing, move, deep, release);
                // This must run after Struck has filled the record during ForEach; it moves those
                // hits over and empties the record.
                SweepLooks(move, release, center, dir, half, reach, deep);
            }

            if (deep)
            {
                // The deep clean gets a ring and a call so the jump reads.
                if (kit != null) kit.RaiseDeepCleaned(center, dir, reach);
                Fx.Ring(feet + Vector3.up * 0.2f, NightJanitorKit.Water, reach, 32, 0.45f);
                DamagePopups.Spawn(Owner.position + Vector3.up * 2.2f, "DEEP CLEAN!", NightJanitorKit.Yellow, 1.4f);
                Sfx.Play(SfxId.Splash, 0.6f, 1.1f, 0.06f);
            }
            Sfx.Play(SfxId.Whoosh, 0.35f, deep ? 0.7f : 1.05f, 0.06f);
            return true;
        }
    }

    /// <summary>Swings the mop pole: a head-on push, or (deep clean) a 360, each played as a pole track.</summary>
    public class MopSwing : MonoBehaviour
    {
        private const float SweepSeconds = 0.32f;
        private const float SpinSeconds = 0.50f;

        private PoleTrack track; private float trackClock;
        private float trackRate = 1f;
        private float t = 1f;
        private Quaternion rest;

        /// <summary>Play an authored pole track at the given rate.</summary>
        public void Play(PoleTrack path, float rate) { track = path; trackClock = 0f; trackRate = Mathf.Max(0.2f, rate); t = 1f; }

        public void StopTrack() => track = null;

        /// <summary>Samples the track if one is playing; reports whether it took the frame.</summary>
        private bool PlayTrack()
        {
            if (track == null) return false;
            trackClock += Time.deltaTime * trackRate;
            // When the sample runs off the end of the track, the pole snaps to the rotation
            // captured in Awake and the track is dropped.
            if (!ArmMoves.SamplePole(track, trackClock, out float pitch, out float yaw)) { track = null; transform.localRotation = rest; return true; }
            transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f); return true;
        }

        private void Awake() => rest = transform.localRotation;

        /// <summary>Kick a swing lasting the given seconds: a head-on push, or a full 360 spin.</summary>
        public void Swing(float seconds, bool fullCircle)
        {
            // The rate is the track's natural length over the seconds asked for, e.g. a 0.32 push
            // asked to last 0.16 plays at 2.
            Play(fullCircle ? ArmMoves.SpinPole : ArmMoves.SweepPole, (fullCircle ? SpinSeconds : SweepSeconds) / Mathf.Max(0.05f, seconds));
        }

        private void LateUpdate() { PlayTrack(); }
    }
}
