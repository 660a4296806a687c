/*
 * A character kit built around wet floor patches. The mop's head lays patches as it travels over
 * ground, enemy hurl impacts fill a clean-streak meter, and the slide ability drops a denser line
 * of patches and skids enemies aside. When a circuit rank is held, patches within range of each
 * other are linked on a half-second tick and deal damage. Update drives all of this once a frame.
 * It also turns the four look levels into tiers that pick the mop's cosmetic effects. The public
 * list WetPatch.Active is read by the trail cap, the circuit, the holy beams and streaks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public class NightJanitorKit : CharacterKit
    {
        public static readonly Color Water = new Color(0.55f, 0.78f, 0.98f);
        public static readonly Color Solvent = new Color(0.55f, 1f, 0.35f);
        public static readonly Color Spark = new Color(0.65f, 0.92f, 1f);
        public static readonly Color Yellow = new Color(0.98f, 0.9f, 0.25f);

        /// <summary>
        /// Share of the player's maximum health lost per circuit tick while standing in a live
        /// pool. With ticks every 0.5 s, that comes to 3% a second.
        /// </summary>
        public const float CircuitSelfShare = 0.015f;

        /// <summary>
        /// Scratch and tracking lists are kept as fields and cleared on each use, so the per-frame
        /// and per-tick passes do not allocate new lists. waves remembers every SqueegeeWave this
        /// kit added, so blades that are no longer ridden can be set back to tier 0.
        /// </summary>
        private readonly List<SqueegeeWave> waves = new List<SqueegeeWave>();
        private readonly List<Transform> roots = new List<Transform>();
        private readonly List<WetPatch> covered = new List<WetPatch>();
        /// <summary>
        /// Raw levels set from outside. Track turns each one into the shown tier through
        /// JanitorLooks.Tier, and only the tiers drive effects.
        /// </summary>
        public int SteamLevel, ZapLevel, HolyLevel, SqueegeeLevel;

        /// <summary>
        /// Scales restored to 1 by ResetFusionMods. PuddleScale multiplies corrode and circuit
        /// damage, and the other two multiply patch radius and patch lifetime.
        /// </summary>
        public float PuddleScale = 1f;
        public float PatchSizeScale = 1f;
        public float PatchLifeScale = 1f;

        // Extra points the circuit reaches beyond the pools: a pool in range
        // of one links to it.
        public readonly List<Vector3> CircuitNodes = new List<Vector3>();

        private SqueegeeTide tide;

        private MopLooks mopLooks;
        private int steamTier, zapTier, holyTier, squeegeeTier;
        /// <summary>
        /// Boiling and BoilFull raise SteamMop's emission rate (1.6x and 2.2x) and are passed to
        /// MopLooks.Show. BoilFull also turns on embers and the jet.
        /// </summary>
        public bool Boiling, BoilFull;
        public bool CircuitHurtsPlayer;
        /// <summary>
        /// The debt fields are accumulators that carry fractional effect counts from frame to
        /// frame, so a rate such as 7.5 puffs a second comes out right at any frame rate. The
        /// timers count down to the next crackle or jet.
        /// </summary>
        private float steamDebt, scaldDebt, emberDebt, jetTimer;
        private float crackleTimer, lightDebt, dripDebt, holyBeamAt, plungeAt;
        /// <summary>
        /// Arcs fed since the last Plunge. Feed stops after six, and Plunge resets the count.
        /// </summary>
        private int fed;
        public SqueegeeTide Tide => tide;
        public int SteamTier => steamTier;
        public int ZapTier => zapTier;
        public int HolyTier => holyTier;
        public int SqueegeeTier => squeegeeTier;

        public event System.Action<Vector3> Wrung;
        /// <summary>
        /// Lets other code fire Wrung. With no subscribers the call does nothing.
        /// </summary>
        public void RaiseWrung(Vector3 at)
        {
            Wrung?.Invoke(at);
        }

        // Where the mop's head is right now - its socket on the rig, the
        // point below the feet for anything else.
        public Vector3 MopTip
        {
            get
            {
                // Unrigged characters fall back to the same 0.9-unit offset below the transform
                // that LookFeet uses.
                if (Rig != null) return Rig.PointPosition("Mop");
                return transform.position + Vector3.down * 0.9f;
            }
        }

        Vector3 LookFeet => transform.position + Vector3.down * 0.9f;

        MopSwing Pole
        {
            get
            {
                // Point("Mop Pole") is looked up twice, first for the null check and then for the
                // component.
                if (Rig == null || Rig.Point("Mop Pole") == null) return null;
                return Rig.Point("Mop Pole").GetComponent<MopSwing>(); // null when unrigged
            }
        }

        // What the mop wears at the best lead rank
        public JanitorLooks.Look LeadLook(out int tier)
        {
            // Picks the single lead look from all four current tiers. The chosen tier is returned
            // through the out parameter.
            return JanitorLooks.Lead(steamTier, zapTier, holyTier, squeegeeTier, out tier);
        }

        void SetUpLooks()
        {
            // Looks are attached only when the rig has a "Mop" point. Otherwise mopLooks stays
            // null, and every later use checks for that.
            Transform head = Rig != null ? Rig.Point("Mop") : null;

            if (head != null)
            {
                mopLooks = MopLooks.On(this, head);
            }
        }

        // Every frame: wear each look at its rank, and while it is worn run
        // the looks' own world effects where the mop is.
        void UpdateLooks(float dt)
        {
            // Tiers are updated before anything else, so the effects that follow already use this
            // frame's ranks.
            Track(ref steamTier, SteamLevel, JanitorLooks.Look.Steam);
            Track(ref zapTier, ZapLevel, JanitorLooks.Look.Zap);
            Track(ref holyTier, HolyLevel, JanitorLooks.Look.Holy);
            Track(ref squeegeeTier, SqueegeeLevel, JanitorLooks.Look.Squeegee);

            if (mopLooks != null) mopLooks.Show(steamTier, Boiling, BoilFull, holyTier);

            Vector3 tip = MopTip;

            // A look's idle effects run only while its tier is above zero. UpdateSqueegees still
            // runs at tier 0, because it also has to switch waves and the tide off.
            if (steamTier > 0) SteamMop(dt, tip);
            if (zapTier > 0) LiveMop(dt, tip);
            if (holyTier > 0) HolyMop(dt, tip);
            if (squeegeeTier > 0) WetMop(dt, tip);
            UpdateSqueegees();

            // plungeAt is 0 when no plunge is pending. It is set by Plunge to the moment the clip
            // ends, so the impact effects land once and then the marker is cleared.
            if (plungeAt > 0 && Time.time >= plungeAt)
            {
                plungeAt = 0;
                using (AttackFx.Scope _ = AttackFx.Begin()) PlungeLanded();
            }
        }

        /// <summary>
        /// Only a rise triggers TierUp, and it fires once at the new tier even when several tiers
        /// are skipped. A drop just lowers the shown tier quietly.
        /// </summary>
        void Track(ref int shown, int level, JanitorLooks.Look look)
        {
            int tier = JanitorLooks.Tier(level);

            if (tier == shown) return;

            bool up = tier > shown;

            shown = tier;

            if (up) TierUp(look, tier);
        }

        // The wind-up per tier: the look's own signature goes off at the new
        // top.
        void TierUp(JanitorLooks.Look look, int tier)
        {
            Vector3 tip = MopTip;
            Vector3 feet = LookFeet;
            // Steam and Squeegee replace c further down, so the closing popup uses the scald
            // colour and the light blue rather than the tone.
            Color c = JanitorLooks.Tone(look, tier);

            switch (look)
            {
                case JanitorLooks.Look.Steam:
                    Fx.Ring(feet + Vector3.up * 0.2f, c, 2.2f + 0.3f * tier, 28, 0.6f + 0.05f * tier);

                    for (int i = 0; i < 3 + tier; i++)
                        Fx.Burst(FxKind.Puff, tip + Vector3.up * (0.2f + 0.3f * i), c, 2, 1f, 0.35f + 0.05f * tier, 0.9f, 0.1f);

                    Fx.Burst(FxKind.Spark, tip, JanitorLooks.Scald(tier), 10 + 3 * tier, 4f, 0.08f, 0.35f, 0.1f);
                    Sfx.Play(SfxId.Whistle, 0.22f, 1.6f + 0.05f * tier, 0.06f);
                    Sfx.Play(SfxId.Spray, 0.3f, 0.55f, 0.06f);
                    c = JanitorLooks.Scald(tier);
                    break;
                case JanitorLooks.Look.Zap:
                    for (int i = 0; i < 3 + tier; i++)
                        ZapArc.Play(tip, tip + Random.onUnitSphere * 1.2f, c, 0.2f, 0.05f);

                    for (int i = 0; i < 2 + tier; i++)
                    {
                        Vector2 end = Random.insideUnitCircle.normalized * (1.2f + 0.3f * tier);

                        ZapArc.Play(tip, feet + new Vector3(end.x, -0.05f, end.y), c, 0.22f, 0.05f);
                    }

                    Fx.Burst(FxKind.Spark, tip, c, 10 + 2 * tier, 5f, 0.08f, 0.3f, 0.1f);
                    Fx.Ring(feet, c, 2f + 0.3f * tier, 24, 0.35f);
                    Sfx.Play(SfxId.Zap, 0.5f, 1.05f, 0.06f);
                    break;
                case JanitorLooks.Look.Holy:
                    KitchenBeam.Play(feet, 1.1f + 0.15f * tier, 7f + tier, c, 0.7f);
                    Fx.Ring(feet + Vector3.up * 0.1f, c, 2f + 0.3f * tier, 28, 0.35f);
                    Fx.Burst(FxKind.Spark, tip, Color.Lerp(c, Color.white, 0.3f), 14 + 3 * tier, 5f, 0.12f, 0.45f, 0.15f);

                    if (mopLooks != null) mopLooks.Flare(1f);

                    Sfx.Play(SfxId.StingHoly, 0.3f, 1.1f, 0.06f);
                    break;
                case JanitorLooks.Look.Squeegee:
                    OrbitWeapon blades = JanitorLooks.Blades;

                    if (blades != null) blades.Pulse(1f);

                    Fx.Ring(feet + Vector3.up * 0.1f, JanitorLooks.Spray, 2.4f + 0.3f * tier, 30, 0.4f);
                    Fx.Burst(FxKind.Debris, feet + Vector3.up * 0.3f, Water, 12 + 3 * tier, 5f, 0.07f, 0.6f, 0.4f);
                    Fx.Burst(FxKind.Puff, feet + Vector3.up * 0.3f, JanitorLooks.Foam, 4 + tier, 2f, 0.35f, 0.5f, 0.5f);
                    Sfx.Play(SfxId.Splash, 0.45f, 1.1f, 0.06f);
                    c = new Color(0.6f, 0.88f, 1f);
                    break;
            }

            // The name popup and flex pose are shared by every look and run after the look's own
            // effects.
            Popup(JanitorLooks.Name(look, tier), c, 1.25f);

            if (Anim != null) Anim.Pose(BodyPose.Flex, 0.6f);
        }

        // --- Steam & Boiler mops ---

        // The head's nozzles: steam curls off the edge while scald drips
        // under the tip; a full boil adds a jet
        void SteamMop(float dt, Vector3 tip)
        {
            int t = steamTier;
            // The boil multiplier scales both the steam and scald rates below. For example, steam
            // tier 2 at a full boil emits 7.5 × 2.2 = 16.5 puffs a second.
            float power = Boiling ? (BoilFull ? 2.2f : 1.6f) : 1f;
            Color steam = JanitorLooks.Steam(t);
            Color hot = JanitorLooks.Scald(t);

            // The cap of 4 keeps a long frame hitch from dumping a burst of puffs at once.
            steamDebt = Mathf.Min(steamDebt + dt * (2.5f + 2.5f * t) * power, 4f);
            while (steamDebt >= 1f)
            {
                steamDebt--;
                Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.08f, steam, 1, 0.5f, 0.16f + 0.05f * t, 0.9f, 0.12f);
            }

            // Scald: the heat working the floor under the head.
            scaldDebt = Mathf.Min(scaldDebt + dt * (1.5f + t) * power, 3f);
            while (scaldDebt >= 1f)
            {
                scaldDebt--;

                Fx.Burst(FxKind.Debris, tip + Vector3.down * 0.1f, hot, 1, 0.6f, 0.035f, 0.4f, 0.1f);
            }

            // Embers climb off the hot head at high rank or at a full boil
            if (t >= 4 || BoilFull)
            {
                emberDebt = Mathf.Min(emberDebt + dt * 3f, 2f);
                while (emberDebt >= 1f)
                {
                    emberDebt--;

                    Fx.Burst(FxKind.Spark, tip, JanitorLooks.Heat(t), 1, 1f, 0.05f, 0.35f, 0.08f);
                }
            }

            // The jet runs only at a full boil. jetTimer is decremented only when BoilFull is
            // true, and each time it runs out it is reset to 0.06 s, so there are about 16 jet
            // puffs a second.
            if (!BoilFull || (jetTimer -= dt) > 0) return;

            // Full boil: a jet straight out of the head
            jetTimer = 0.06f;

            Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.15f, steam, 1, 2.4f, 0.12f, 0.35f, 0.02f);
        }

        // A burst of steam and scald at the mop's strength
        public void Vent(Vector3 tip)
        {
            // Clamped to at least 1, so a vent with no steam rank still shows tier-1 colours and
            // counts.
            int t = Mathf.Max(1, steamTier);

            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Puff, tip + Vector3.up * 0.3f, JanitorLooks.Steam(t), 5 + t, 2f, 0.4f, 0.6f, 0.2f);
                Fx.Burst(FxKind.Debris, tip, JanitorLooks.Scald(t), 6 + t, 3f, 0.05f, 0.45f, 0.1f);
            }

            Sfx.Play(SfxId.Spray, 0.25f, 0.6f, 0.06f);
        }

        // --- Zap mops ---

        // Sparks and arcs off the head, a crackle that quickens with rank
        void LiveMop(float dt, Vector3 tip)
        {
            if ((crackleTimer -= dt) > 0) return;

            int t = zapTier;

            // Mathf.Lerp clamps its fraction, so the base interval falls from 0.45 s at tier 1
            // through 0.275 s at tier 3 to 0.1 s at tier 5 and above. It is then jittered by
            // 0.6–1.4x, so the crackle is irregular.
            crackleTimer = Mathf.Lerp(0.45f, 0.1f, (t - 1) / 4f) * Random.Range(0.6f, 1.4f);

            Color arc = JanitorLooks.Arc(t);
            float width = 0.025f + 0.008f * t;

            // Three kinds of arc, tried in order. From tier 3, a 40% chance of arcing to the
            // nearest patch within 2.5 units, or to a random floor point if none is near. From
            // tier 4 with a rig, a 25% chance of arcing up the pole. Otherwise a short stray arc.
            if (t >= 3 && Random.value < 0.4f)
            {
                WetPatch near = NearestPatch(tip, 2.5f);
                Vector3 end = near != null
                    ? near.transform.position + Vector3.up * 0.05f
                    : tip + new Vector3(Random.Range(-0.6f, 0.6f), -0.2f, Random.Range(-0.6f, 0.6f));

                ZapArc.Play(tip, end, arc, 0.09f, width); // a spark out to a puddle
            }
            else if (t >= 4 && Rig != null && Random.value < 0.25f)
            {
                ZapArc.Play(tip, Rig.PointPosition("Mop Pole"), arc, 0.08f, width); // a branch up the pole
            }
            else
            {
                ZapArc.Play(tip, tip + Random.onUnitSphere * (0.25f + 0.08f * t), arc, 0.07f, width);
            }

            Fx.Burst(FxKind.Spark, tip, arc, 1 + t / 2, 2f, 0.05f, 0.15f, 0.05f);
        }

        /// <summary>
        /// The distance is measured on the ground plane only. A patch must be strictly inside
        /// range, and null is returned when none is.
        /// </summary>
        static WetPatch NearestPatch(Vector3 p, float range)
        {
            WetPatch best = null;
            // Starts at the squared range, so any patch at or beyond the range never beats the
            // initial value.
            float bestD = range * range;

            foreach (WetPatch w in WetPatch.Active)
            {
                Vector3 d = w.transform.position - p;
                d.y = 0f;

                if (d.sqrMagnitude < bestD) { bestD = d.sqrMagnitude; best = w; }
            }

            return best;
        }

        // A plunge: the mop head sunk in, aimed at the nearest rival.
        // interval: the delay until the next plunge; 0 plays at normal
        // speed, otherwise the clip is sped to fit under it. Returns -1
        // while another mop move plays.
        public float Plunge(float interval, bool force)
        {
            // Resets the Feed cap at the start of every plunge attempt, including ones that return
            // early.
            fed = 0;

            // With no animator this returns 0, not -1. Callers therefore see "no clip" rather than
            // "busy".
            if (Anim == null) return 0;

            // force skips all three busy checks and plays over whichever mop move is running.
            if (!force && Anim.Playing(ArmMoves.MopSweep)) return -1;
            if (!force && Anim.Playing(ArmMoves.MopSpin)) return -1;
            if (!force && Anim.Playing(ArmMoves.MopSlosh)) return -1;

            // Aims at the nearest enemy within 12 units. If there is none, it aims along the
            // character's facing.
            Enemy target = AreaHits.Nearest(transform.position, 12f, null);

            Vector3 aim = target != null
                ? target.Position - transform.position
                : transform.forward;

            // The clip is only ever sped up, never slowed. For example, with a clip length of 0.8
            // and an interval of 0.5, speed is 0.8 / 0.45 ≈ 1.78. An interval of 2 gives 0.44,
            // which is clamped to 1.
            float speed = interval > 0.01f
                ? Mathf.Max(1f, ArmMoves.MopPlunge.Length / (interval * 0.9f))
                : 1f;

            float length = Anim.Play(ArmMoves.MopPlunge, true, aim, speed);

            MopSwing pole = Pole;

            if (pole != null) pole.Play(ArmMoves.PlungePole, speed);

            // Schedules PlungeLanded for when the played clip ends. UpdateLooks checks this mark
            // each frame.
            plungeAt = Time.time + length;

            return length;
        }

        // The impact frame: sparks, arcs, a ring, a heavier kick at higher
        // ranks
        void PlungeLanded()
        {
            // Uses at least tier 1, so a plunge without a zap rank still lands with visible
            // sparks.
            int t = Mathf.Max(1, zapTier);
            Color arc = JanitorLooks.Arc(t);
            Vector3 tip = MopTip;
            Vector3 feet = LookFeet;

            Fx.Burst(FxKind.Spark, tip, arc, 14 + 3 * t, 5f, 0.09f, 0.3f, 0.1f);

            for (int i = 0; i < 4 + t; i++)
            {
                // Each arc goes out in a random ground direction. The reach grows 0.25 per tier
                // (1.45 at tier 1, 2.45 at tier 5).
                Vector3 a = JanitorLooks.Around(Vector3.forward, Random.Range(0f, 360f));

                ZapArc.Play(tip + Vector3.up * 0.05f, tip + a * (1.2f + 0.25f * t) + Vector3.down * 0.05f, arc, 0.16f, 0.04f + 0.01f * t);
            }

            Fx.Ring(feet + Vector3.up * 0.05f, arc, 1.8f + 0.3f * t, 24, 0.3f);

            if (t >= 4) Fx.Burst(FxKind.Spark, tip, Color.white, 8, 7f, 0.12f, 0.2f, 0.05f);

            Sfx.Play(SfxId.Zap, 0.4f, 0.85f, 0.06f);

            if (Anim != null) Anim.Recoil(2f);

            ThirdPersonCamera.Shake(0.03f + 0.01f * t);
        }

        // One arc from the mop to a fed point, capped at six per plunge
        public void Feed(Vector3 water)
        {
            // Checked before the increment, so calls with fed at 0 to 5 go through. That gives six
            // arcs, and everything after is dropped until the next Plunge.
            if (fed++ >= 6) return;

            int t = Mathf.Max(1, zapTier);
            Color arc = JanitorLooks.Arc(t);
            Vector3 tip = MopTip;

            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                ZapArc.Play(tip + Vector3.up * 0.05f, water, arc, 0.16f, 0.04f + 0.01f * t);

                // From tier 3 a thinner, whiter second arc is laid over the first.
                if (t >= 3)
                    ZapArc.Play(tip + Vector3.up * 0.05f, water, Color.Lerp(arc, Color.white, 0.5f), 0.1f, 0.02f);
            }
        }

        // --- Holy mops ---

        // Idle glints and motes of light off the head
        void HolyMop(float dt, Vector3 tip)
        {
            int t = holyTier;
            Color c = JanitorLooks.Holy(t);

            // From 3 to 9 motes a second for tiers 1 to 3, capped at 3 stored. About 60% of the
            // motes fall as debris below the head and the rest float as puffs around it.
            lightDebt = Mathf.Min(lightDebt + dt * (1.5f + 1.5f * t), 3f);
            while (lightDebt >= 1f)
            {
                lightDebt--;

                if (Random.value < 0.6f)
                    Fx.Burst(FxKind.Debris, tip + Vector3.down * 0.12f, c, 1, 0.4f, 0.03f + 0.008f * t, 0.6f, 0.08f);
                else
                    Fx.Burst(FxKind.Puff, tip + Random.insideUnitSphere * 0.1f, c, 1, 0.25f, 0.04f + 0.01f * t, 1.1f, 0f);
            }
        }

        // From rank 4, at most once a second: beams down on two patches the
        // aura covers, three at rank 5
        public void HolyTicked()
        {
            // The one-second throttle is armed only after the aura is found. A missing aura
            // therefore does not delay the next attempt.
            if (holyTier < 4 || Time.time < holyBeamAt) return;

            AuraWeapon ring = JanitorLooks.Aura;

            if (ring == null) return;

            holyBeamAt = Time.time + 1f;

            covered.Clear();

            foreach (WetPatch w in WetPatch.Active)
                if (ring.Covers(w.transform.position)) covered.Add(w);

            Color c = JanitorLooks.Holy(holyTier);

            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                // At tier 4 this makes two beams, and at tier 5 and above it makes three. There
                // are fewer if fewer patches are covered. Removing each pick from the list keeps
                // one patch from being beamed twice.
                for (int i = holyTier >= 5 ? 3 : 2; i > 0 && covered.Count > 0; i--)
                {
                    int pick = Random.Range(0, covered.Count);

                    KitchenBeam.Play(covered[pick].transform.position, 0.45f + 0.08f * holyTier, 3f + holyTier, c, 0.4f);

                    covered.RemoveAt(pick);
                }
            }
        }

        // The purification wave: a beam and a ring at the centre, and a ring
        // on each patch in reach (at most eight)
        public void HolyWave(Vector3 center, float radius)
        {
            int t = Mathf.Max(1, holyTier);
            Color c = JanitorLooks.Holy(t);
            // The centre is treated as a body position, and the beam is dropped the same 0.9 units
            // to the feet.
            Vector3 feet = center + Vector3.down * 0.9f;

            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                KitchenBeam.Play(feet, 1f + 0.12f * t, 6f + t, c, 0.55f);
                Fx.Ring(feet + Vector3.up * 0.15f, Color.Lerp(c, Color.white, 0.4f), radius * 0.5f, 28, 0.35f);

                int shown = 0;

                foreach (WetPatch w in WetPatch.Active)
                {
                    Vector3 d = w.transform.position - center;
                    d.y = 0f;

                    // Patches outside the horizontal radius are skipped. The count is taken only
                    // after a ring is drawn, and it stops at eight.
                    if (d.sqrMagnitude > radius * radius) continue;

                    Fx.Ring(w.transform.position + Vector3.up * 0.08f, c, w.Radius, 12, 0.25f);

                    if (++shown >= 8) break;
                }
            }

            if (mopLooks != null) mopLooks.Flare(1f);
        }

        // --- Squeegee mops ---

        // Drips off the rubber edge in a trickle
        void WetMop(float dt, Vector3 tip)
        {
            // From 4 drips a second at tier 1 to 12 at tier 5. The stored count is capped at 3.
            dripDebt = Mathf.Min(dripDebt + dt * (2f + 2f * squeegeeTier), 3f);
            while (dripDebt >= 1f)
            {
                dripDebt--;

                Fx.Burst(FxKind.Debris, tip + Vector3.up * 0.05f, Water, 1, 1.2f, 0.05f, 0.35f, 0.1f);
            }
        }

        // Keep one wave per ridden blade, and drive the tide
        void UpdateSqueegees()
        {
            OrbitWeapon blades = JanitorLooks.Blades;
            // Waves and the tide are active only while the orbit blades wear the squeegee skin.
            // Otherwise t is 0, and everything below is wound down.
            bool out_ = blades != null && blades.SkinOverride == BladeSkin.Squeegee;
            int t = out_ ? squeegeeTier : 0;

            roots.Clear();

            // Roots stay empty when the tier is 0. All known waves are then set to tier 0 in the
            // loop below.
            if (t > 0) blades.GetBladeRoots(roots);

            foreach (Transform r in roots)
            {
                // A blade root gets a SqueegeeWave the first time it is seen. Because it is found
                // by GetComponent afterwards, it is never added twice.
                SqueegeeWave w = r.GetComponent<SqueegeeWave>();

                if (w == null)
                {
                    w = r.gameObject.AddComponent<SqueegeeWave>();
                    waves.Add(w);
                }
            }

            float reach = blades != null ? blades.BladeReach : 1f;

            // Walks backwards so RemoveAt does not skip entries. Destroyed waves compare equal to
            // null under Unity's object check and are dropped.
            for (int i = waves.Count - 1; i >= 0; i--)
            {
                SqueegeeWave w = waves[i];

                if (w == null)
                {
                    waves.RemoveAt(i);
                    continue;
                }

                w.Tier = roots.Contains(w.transform) ? t : 0;
                w.Reach = reach;
            }

            if (t <= 0)
            {
                // The tide is kept but set to tier 0 instead of being destroyed. It is made again
                // only if it was never made.
                if (tide != null) tide.Tier = 0;

                return;
            }

            if (tide == null) tide = SqueegeeTide.Make(transform);

            tide.Tier = t;
            tide.Centre = blades.Center;
            tide.Radius = blades.CurrentRadius;

            if (roots.Count > 0)
            {
                // Only the first blade is sampled. Its offset from the centre gives the tangent of
                // the orbit, and the sign of its right axis against that tangent gives the spin
                // direction as +1 or -1.
                Vector3 d = roots[0].position - blades.Center;
                d.y = 0f;

                // The blades' own travel direction
                tide.Turn = Vector3.Dot(roots[0].right,
                    Vector3.Cross(Vector3.up, d)) >= 0f ? 1f : -1f;
            }
        }

        // A sweep whips the tide and pulses the blades
        public void SqueegeeWhip(float yaw)
        {
            // Does nothing until a squeegee tier exists and UpdateSqueegees has made the tide.
            if (squeegeeTier <= 0 || tide == null) return;

            tide.Whip(yaw);

            OrbitWeapon blades = JanitorLooks.Blades;

            if (blades != null) blades.Pulse(0.2f + 0.08f * squeegeeTier);

            Sfx.Play(SfxId.Splash, 0.15f + 0.03f * squeegeeTier, 1.3f, 0.06f);
        }

        // A puddle where it lay, stretched along the direction of travel
        public void SpawnStreak(Vector3 at, Vector3 along, float scale)
        {
            SpawnPatch(at, scale);

            // The newest patch is taken as the last entry in the active list. If SpawnPatch found
            // no floor, the JustLaid check gates the streak and the drops.
            int count = WetPatch.Active.Count;

            if (count == 0) return;

            WetPatch w = WetPatch.Active[count - 1];

            if (!w.JustLaid) return;

            w.Streak(along);

            // Drop count grows with half the tier, rounded down. Tier 1 gives 1 drop, tier 4 gives
            // 3.
            if (squeegeeTier > 0) using (AttackFx.Scope _ = AttackFx.Begin())
                Fx.Burst(FxKind.Debris, w.transform.position + Vector3.up * 0.1f, Water,
                    1 + squeegeeTier / 2, 1.5f, 0.05f, 0.35f, 0.1f);
        }

        // A whip's splash where a ride-along blade struck
        public void SqueegeeSplash(Vector3 at)
        {
            int t = Mathf.Max(1, squeegeeTier);

            using (AttackFx.Scope _ = AttackFx.Begin())
            {
                Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, Water, 6 + 2 * t, 3.5f, 0.06f, 0.5f, 0.2f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.2f, JanitorLooks.Foam, 2 + t, 1.2f, 0.3f, 0.45f, 0.2f);
                Fx.Ring(at + Vector3.up * 0.05f, JanitorLooks.Spray, 0.8f + 0.15f * t, 16, 0.25f);
            }
        }

        public event System.Action<Vector3, Vector3, float> DeepCleaned; // center, direction, reach
        /// <summary>
        /// Public raise helpers let other code fire these events. A null-conditional call means no
        /// subscribers is harmless.
        /// </summary>
        public void RaiseDeepCleaned(Vector3 center, Vector3 dir, float reach)
        {
            DeepCleaned?.Invoke(center, dir, reach);
        }

        public event System.Action<Enemy> Slipped;   // an enemy slid through a puddle
        public void RaiseSlipped(Enemy e)
        {
            Slipped?.Invoke(e);
        }

        public override void ResetFusionMods()
        {
            // Returns every fusion-adjusted field to its neutral value.
            PuddleScale = PatchSizeScale = PatchLifeScale = 1f;
            CircuitHurtsPlayer = false;
        }

        /// <summary>
        /// Filled by OnImpact, emptied by ConsumeDeepClean, and drained slowly in Update after 5 s
        /// with no impact.
        /// </summary>
        public float Streak { get; private set; }    // 0..1 - the "clean streak" meter
        public bool DeepCleanReady => Streak >= 1f;
        public MopLooks ModelLooks => mopLooks; // the mop's looks

        private readonly HashSet<Enemy> slid = new HashSet<Enemy>();

        /// <summary>
        /// Ranks are read by string key. A circuit rank alone also turns on Circuits.
        /// </summary>
        private int Wax => Rank("wax");
        private bool Bowler => Rank("bowler") > 0;
        private bool Keeper => Rank("circuit") > 0;
        private bool Circuits => Rank("wetfloor") > 0 || Keeper;

        /// <summary>
        /// Example: with wax rank 2 and a bowler, SlipSpeed is 9 × 1.8 × 1.35 ≈ 21.9. The keeper
        /// shortens slip time and lowers slip damage, while the bowler raises both.
        /// </summary>
        public float SlipSpeed => 9f * (1f + 0.40f * Wax) * (Bowler ? 1.35f : 1f);
        public float SlipTime => 0.55f * (1f + 0.40f * Wax) * (Bowler ? 1.3f : 1f)
            * (Keeper ? 0.75f : 1f);
        /// <summary>
        /// Grows 1.6 per experience level above 1. At level 6 with no ranks it is 9 + 8 = 17.
        /// </summary>
        public float SlipDamage => (9f + 1.6f * (Player.Experience.Level - 1))
            * (1f + 0.40f * Wax) * (Bowler ? 1.3f : 1f) * (Keeper ? 0.65f : 1f);
        public float PatchRadius => 1.25f * Stats.Get(StatType.Area) * PatchSizeScale;
        /// <summary>
        /// Example: shift rank 1 with the keeper gives 4.5 × 1.5 × 2 = 13.5 s, before
        /// PatchLifeScale. The bowler cuts this to 70%.
        /// </summary>
        float PatchLife => 4.5f * (1f + 0.5f * Rank("shift")) * (Bowler ? 0.7f : 1f)
            * (Keeper ? 2f : 1f) * PatchLifeScale;

        /// <summary>
        /// A patch is laid each time the mop moves this far. The base is 1.1, or 0.8 with shift,
        /// and it is halved again under TrailBoost, down to 0.4.
        /// </summary>
        float TrailSpacing => (Rank("shift") > 0 ? 0.8f : 1.1f)
            * (SigilEffects.TrailBoost ? 0.5f : 1f);

        // Solvent branch: corrode damage per rank
        public float CorrodeDamage => Rank("solvent") > 0
            ? (2.5f + 0.8f * (Player.Experience.Level - 1)) * Rank("solvent") * PuddleScale
            : 0f;

        float CircuitDamage => (6f + 1.6f * (Player.Experience.Level - 1)) * PuddleScale;

        float SlideDamage => (10f + 2f * (Player.Experience.Level - 1)) * AbilityPower;

        public override float AbilityCooldown => 4.5f;
        public override string MeterLabel => "CLEAN STREAK";
        public override float MeterValue => Streak;
        /// <summary>
        /// The thresholds are checked top down, so a full meter always shows the ready text.
        /// </summary>
        public override string MeterText => DeepCleanReady ? "DEEP CLEAN READY"
            : Streak > 0.5f ? "Really shining now"
            : Streak > 0f ? "Making a dent"
            : "Mopping...";
        public override bool MeterAlert => DeepCleanReady;
        public override Color MeterColor => Circuits ? Spark : Yellow;

        static readonly string[] Quips = { "I JUST MOPPED THERE", "CAUTION!", "WHEEE", "ON THE CLOCK" };

        protected override void Awake()
        {
            base.Awake();

            // The pool builds patches with WetPatch.Create. SpawnPatch hands patches.Release to
            // each patch's Init.
            patches = new ComponentPool<WetPatch>(WetPatch.Create);
            // The handler is on a static event, so it must be removed in OnDestroy, or the event
            // would keep calling this kit after it is destroyed.
            Enemy.HurlImpact += OnImpact;
            SetUpLooks();
        }

        private void OnDestroy()
        {
            Enemy.HurlImpact -= OnImpact;
        }

        private void OnImpact(Enemy flying, Enemy hit)
        {
            // A full meter ignores impacts entirely. That also stops the decay timer from being
            // refreshed and the bowler crash patch from being laid.
            if (DeepCleanReady) return; // already spotless - don't stack

            // From empty, 15 plain impacts fill the meter (14 × 0.07 = 0.98). With the bowler it
            // takes 9 (8 × 0.12 = 0.96).
            Streak = Mathf.Min(1f, Streak + (Bowler ? 0.12f : 0.07f));

            // The bowler's crash puddles are throttled to one per 0.15 s, however many impacts
            // arrive at once.
            if (Bowler && hit != null && Time.time - lastCrashPatch > 0.15f)
            {
                lastCrashPatch = Time.time;
                SpawnPatch(hit.FeetPosition, 0.9f); // a second, smaller puddle
            }

            lastImpact = Time.time;

            // Checked again after the increase, so the popup fires only on the impact that fills
            // the meter.
            if (DeepCleanReady)
            {
                Popup("SPOTLESS!", Yellow, 1.2f);
                Sfx.Play(SfxId.Confirm, 0.5f, 1.2f, 0.06f);
            }
        }

        public void ConsumeDeepClean()
        {
            Streak = 0f;
        }

        public void SpawnPatch(Vector3 at, float scale = 1f)
        {
            // The cap of 48 is checked before the floor test. The oldest patch is told to dry even
            // if this call then finds no floor and lays nothing.
            if (WetPatch.Active.Count >= 48)
                WetPatch.Active[0].Dry(); // oldest one dries to make room

            // No floor under the foot means no pool - it would hang in the air
            if (!World.TryGround(at, at.y + 0.6f, out float floor)) return;

            // The patch is snapped to the found floor height, so its y comes from the ground
            // rather than the mop.
            at.y = floor;

            // Radius, lifetime and the solvent flag are read at spawn time. Later rank changes do
            // not resize patches that already exist.
            patches.Get().Init(this, at, PatchRadius * scale, PatchLife, Rank("solvent") > 0, patches.Release);
        }

        private ComponentPool<WetPatch> patches;
        private Vector3 lastTrail;
        private bool trailPrimed;
        private float circuitTimer, dripTimer;
        private float lastCrashPatch;
        private float lastImpact = -10f;

        protected override void Update()
        {
            base.Update();

            float dt = Time.deltaTime;

            // A paused frame with no time step skips the trail, the decay, the circuit and the
            // effects.
            if (dt <= 0) return;

            Vector3 feet = Rig != null
                ? Rig.PointPosition("Mop")
                : transform.position + Vector3.down * 0.9f;

            // The first frame anchors the trail at the current position, so no distance is
            // measured from the origin.
            if (!trailPrimed) { lastTrail = feet; trailPrimed = true; }

            Vector3 moved = feet - lastTrail;
            moved.y = 0f;

            // Distance is measured on the ground plane. While airborne the anchor follows the mop,
            // so landing does not instantly lay a patch for the ground covered in the air.
            if (Controller.IsGrounded && moved.magnitude >= TrailSpacing)
            {
                SpawnPatch(feet);
                lastTrail = feet;

                if (Random.value < 0.25f)
                    Sfx.Play(SfxId.Squeak, 0.12f, Random.Range(0.9f, 1.2f), 0.06f);
            }
            else if (!Controller.IsGrounded)
            {
                lastTrail = feet;
            }

            dripTimer -= dt;

            if (dripTimer <= 0)
            {
                dripTimer = 0.2f;

                Fx.Burst(FxKind.Debris, feet + Vector3.up * 0.1f, Water, 1, 1.2f, 0.05f, 0.3f, 0.1f);
            }

            // Drains 0.05 a second. A half-full meter lasts about 10 s once 5 s pass without
            // impacts. A full meter never drains and waits for ConsumeDeepClean.
            if (Time.time - lastImpact > 5f && !DeepCleanReady)
                Streak = Mathf.Max(0f, Streak - 0.05f * dt);

            if (Rig != null) Rig.Intensity = Streak;

            if (Circuits)
            {
                circuitTimer -= dt;

                if (circuitTimer <= 0)
                {
                    // Restarting the timer before RunCircuit gives a fixed half-second tick
                    // whether or not anything links.
                    circuitTimer = 0.5f;
                    RunCircuit();
                }
            }

            UpdateLooks(dt);

            if (sliding) UpdateSlide(dt);
        }

        /// <summary>
        /// Only the first 64 active patches take part in the circuit, which matches the size of the
        /// two scratch arrays.
        /// </summary>
        const int MaxLinked = 64;
        readonly bool[] live = new bool[MaxLinked];
        readonly int[] links = new int[MaxLinked];

        void RunCircuit()
        {
            List<WetPatch> pool = WetPatch.Active;
            int linked = Mathf.Min(pool.Count, MaxLinked);

            // Even when two or more nodes exist, links start only from patches. With no patches
            // the loops below find nothing and the method returns at the link check.
            if (linked + CircuitNodes.Count < 2) return; // one puddle (or dry) - nothing to link

            float range = 3.4f * Stats.Get(StatType.Area);
            float rangeSq = range * range;
            float hit = CircuitDamage;
            // This local counts every link this tick, both patch to patch and patch to node, and
            // stops new links at 28. The array field of the same name counts links per patch.
            int links = 0;
            using ElementContext.Saved _ = Attunement.Begin(CarrierType.Ground);

            // The per-patch flags and counts are cleared each tick, since the arrays are reused.
            for (int i = 0; i < linked; i++) { live[i] = false; this.links[i] = 0; }

            for (int i = 0; i < linked; i++)
            {
                Vector3 a = pool[i].transform.position;

                for (int j = i + 1; j < linked && links < 28; j++)
                {
                    Vector3 b = pool[j].transform.position;

                    if ((a - b).sqrMagnitude > rangeSq) continue;

                    live[i] = live[j] = true;
                    this.links[i]++;
                    this.links[j]++;
                    links++;

                    ZapArc.Play(a + Vector3.up * 0.12f, b + Vector3.up * 0.12f, Spark, 0.22f, 0.07f);

                    // rivals on the run between the two take a cut
                    AreaHits.Damage(Stats, (a + b) * 0.5f, 0.6f, hit * 0.5f, 0f, null, true, EquipmentDamage.Other, this, Element.None, CarrierType.None);
                }

                // links out to the circuit nodes beyond the pools
                for (int n = 0; n < CircuitNodes.Count && links < 28; n++)
                {
                    Vector3 node = CircuitNodes[n];

                    if ((a - node).sqrMagnitude > rangeSq) continue;

                    live[i] = true;
                    this.links[i]++;
                    links++;

                    ZapArc.Play(a + Vector3.up * 0.12f, node, Spark, 0.22f, 0.07f);
                    AreaHits.Damage(Stats, (a + node) * 0.5f, 0.6f, hit * 0.5f, 0f, null, true, EquipmentDamage.Other, this, Element.None, CarrierType.None);
                }
            }

            if (links == 0) return; // puddles standing alone circuit nothing

            bool shocked = false;
            for (int i = 0; i < linked; i++)
            {
                if (!live[i]) continue;

                // with the keeper, a puddle bites harder per link, up to five
                AreaHits.Damage(Stats, pool[i].transform.position, pool[i].Radius,
                    Keeper ? hit * (1f + 0.2f * Mathf.Min(this.links[i], 5)) : hit,
                    0f, null, true, EquipmentDamage.Other, this, Element.None, CarrierType.None);
                // Collected as a flag so the self-damage below is applied once.
                shocked |= CircuitHurtsPlayer && pool[i].Covers(LookFeet);
            }
            // A player standing in a live pool is hurt once a tick, however many pools cover them.
            if (shocked) Health.TakeDamage(Health.Max * CircuitSelfShare, null);

            Sfx.Play(SfxId.Zap, 0.25f, Random.Range(0.9f, 1.2f), 0.06f);
        }

        // Slide: a quick dash that leaves a deep long wet line behind it
        protected override bool TryActivate()
        {
            Vector3 dir = Controller.AimDirection;

            // The slide is a dash of 21 times the ability reach along the aim direction. While it
            // lasts, UpdateSlide runs each frame.
            Controller.Dash(dir * 21f * AbilityReach, 0.6f, 3f, false, 0.6f);

            Health.GrantInvulnerability(0.4f);

            if (Anim != null) Anim.Slide(0.6f);

            sliding = true;
            // Cleared so each enemy can be struck once per slide. slideDrop at 0 makes the first
            // patch drop on the first slide frame.
            slid.Clear();
            slideDrop = 0f;

            Sfx.Play(SfxId.Squeak, 0.6f, 0.9f, 0.06f);
            Sfx.Play(SfxId.Whoosh, 0.5f, 0.9f, 0.06f);

            // A mastered ability fills the meter at once. Otherwise there is a 50% chance of a
            // random quip.
            if (AbilityMastered && !DeepCleanReady)
            {
                Streak = 1f;
                Popup("SPOTLESS!", Yellow, 1.2f);
            }
            else if (Random.value < 0.5f)
            {
                Popup(Quips[Random.Range(0, Quips.Length)], Yellow, 1f);
            }

            return true;
        }

        private bool sliding;
        private float slideDrop;

        void UpdateSlide(float dt)
        {
            Vector3 vel = Controller.Velocity;
            vel.y = 0f;
            Vector3 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir);

            // Enemies within 1.6 × area × ability size of the body are gathered each frame.
            EnemyRegistry.Query(transform.position, 1.6f * Stats.Get(StatType.Area) * AbilitySize, buffer, true);

            foreach (Enemy e in buffer)
            {
                // The HashSet's Add returns false for an enemy already struck this slide, so it is
                // skipped.
                if (!e.IsAlive || !slid.Add(e)) continue;

                float dmg = Stats.RollDamage(SlideDamage, out bool crit);
                // Which side of the slide's path the enemy is on decides which way it is thrown.
                // The throw is 10 units sideways plus 6 forward.
                float swipe = Vector3.Dot(e.Position - transform.position, side) >= 0f ? 1f : -1f;

                EquipmentCombat.Deal(e, dmg, crit, Vector3.zero, EquipmentDamage.Other, this);

                // every slid foe but bosses and flyers is skidded aside and out
                if (e.IsAlive && !e.IsBoss && !e.Definition.flying)
                    e.Hurl(side * swipe * 10f + dir * 6f, 0.45f, SlipDamage, Stats, 500f);

                Sfx.Play(SfxId.Bonk, 0.4f, 1.2f, 0.06f);
            }

            slideDrop -= dt;

            if (slideDrop <= 0f)
            {
                // Awakened slides drop larger patches (1.3 against 0.9) almost twice as often
                // (every 0.05 s against 0.09 s).
                slideDrop = AbilityAwakened ? 0.05f : 0.09f;

                SpawnPatch(transform.position + Vector3.down * 0.95f, AbilityAwakened ? 1.3f : 0.9f);
                Fx.Burst(FxKind.Puff, transform.position + Vector3.down * 0.8f, new Color(0.9f, 0.95f, 1f, 0.7f),
                    2, 1.5f, 0.3f, 0.5f, 0.1f);
            }

            // The end check runs after this frame's hits and patch, so the last dashing frame
            // still counts.
            if (!Controller.IsDashing) sliding = false;
        }
    }
}
