/*
 * Runs a booster-pack animation on its own clock, Now, which is real unscaled time plus a skew
 * that grows while skipping. Begin rolls an optional chase card, picks a speed, ranks the hand by
 * flair and works out every timestamp in advance: landing, tear, rip, each card leaving, glowing
 * and flipping, the chase card's rise, flip and collect, and the end. Tick runs once per frame. It
 * reads input, sets the clock rate, advances the tear, and fires each sound and PackEvent once
 * when Now passes its time, with a flag per step. Grab, Pull, LetGo and Hurry change how the tear
 * finishes or re-time what remains. Once the last flip and any chase card are done, Tick clears
 * Opening and calls the game manager's PackOpened.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The booster pack between a chest opening and its cards being on the table: the pack lands,
    /// its seal is torn (on a planned curve, by hand, or zipped open when skipped), the cards fly
    /// out and flip in rising order of flair, and a rolled collectible chase card may rise,
    /// reveal and be collected before the pack is done.
    /// </summary>
    public sealed class CardPack
    {
        /// <summary>The debug menu sees these without compiling against this class.</summary>
        public static readonly string[] SpeedNames = { "FULL", "QUICK", "OFF" };
        public static readonly string[] SkipNames = { "OFF", "STACKED", "ALWAYS" };

        // Clock rate while skip is held, and while auto-skipping.
        public const float HoldRate = 5f;
        /// <summary>
        /// Tick grows skew by (Rate - 1) per real second, so at SkipRate the pack clock moves eight
        /// seconds for each real one.
        /// </summary>
        public const float SkipRate = 8f;

        // Nickle and rip lengths of a chase pack.
        private const float ChaseNick = 0.5f;
        /// <summary>
        /// These replace the per-tier NickTime and RipTime when the pack carries a chase card, and
        /// are still scaled by Speed.
        /// </summary>
        private const float ChaseRip = 1.1f;

        // The stretch of the rip where the paper catches before it gives.
        private const float HangFrom = 0.36f;
        /// <summary>
        /// Fractions of rip progress. Between them Planned moves the rip only from 0.45 to 0.50,
        /// and Straining reports true.
        /// </summary>
        private const float HangTo = 0.64f;

        /// <summary>
        /// Tick appends land, rip, reveal and chase events in the order they fire. Begin clears
        /// whatever was left in the queue.
        /// </summary>
        public readonly System.Collections.Generic.Queue<PackEvent> Events = new System.Collections.Generic.Queue<PackEvent>();

        // Per tier: how long the nickle and the rip take. The nickle tears up to NickTo.
        private static readonly float[] NickTime = { 0.15f, 0.20f, 0.26f, 0.34f };
        /// <summary>
        /// Indexed by Best, the highest flair in the hand. For example, Best 2 at full speed nicks
        /// for 0.26 and rips for 0.60.
        /// </summary>
        private static readonly float[] RipTime = { 0.30f, 0.36f, 0.60f, 0.78f };
        /// <summary>
        /// Tear fraction reached when the nickle ends. The rip covers the remaining 0.92.
        /// </summary>
        public const float NickTo = 0.08f;

        public const float RiseTime = 0.30f;
        /// <summary>
        /// The highest tear fraction per pack-clock second while the seal is held, so a full tear
        /// by hand takes at least about 0.18 s.
        /// </summary>
        private const float MaxTearRate = 5.5f;
        /// <summary>
        /// Turns tear fraction into pixels for the grain clicks: 6 px, one click, is 0.02 of the
        /// tear.
        /// </summary>
        private const float StripWidth = 300f;
        private const float ArriveTime = 0.3f;

        /// <summary>
        /// Chase timing: ChaseUp is the rise plus 0.75 s, and the flip waits out the glow. The face
        /// shows at the flip's midpoint, and is collected ChaseHold after that. Hurry can cut the
        /// hold only once ChaseSkipAfter has passed since the face showed.
        /// </summary>
        public const float ChaseRiseTime = 0.75f;
        public const float ChaseGlowTime = 1.05f;
        public const float ChaseFlipTime = 0.32f;
        public const float ChaseHold = 3.4f;
        public const float ChaseCollectTime = 0.6f;
        public const float ChaseSkipAfter = 0.9f;

        /// <summary>
        /// Cycled in turn by the grain counter.
        /// </summary>
        private static readonly SfxId[] TearGrains = { SfxId.PackTearA, SfxId.PackTearB, SfxId.PackTearC };

        // Per flair: the glow before a card flips, and the pause after it.
        private static readonly float[] Anticipation = { 0f, 0.16f, 0.4f, 0.65f };
        /// <summary>
        /// Both arrays are indexed by flair 0 to 3 and scaled by Speed. Anticipation sets the delay
        /// from glow to flip. Gap is added after a flip's midpoint before the next glow. A hurried
        /// replan ignores both.
        /// </summary>
        private static readonly float[] Gap = { 0.05f, 0.12f, 0.3f, 0.45f };

        /// <summary>
        /// Plan follows the Planned curve, Hand moves toward handTo, and Zip follows Zipped from
        /// zipP0 to 1.
        /// </summary>
        private enum TearBy
        {
            Plan,
            Hand,
            Zip,
        }

        /// <summary>
        /// Each of these flags lets its sound or event fire once per pack. Begin resets all of
        /// them.
        /// </summary>
        private bool landFired;
        private bool chargeFired;
        private bool ripFired;
        private bool chaseRiseFired;
        private bool chaseGlowFired;
        private bool chaseShownFired;
        private bool chaseCollectFired;
        private bool pinchFired;
        private bool slideFired;
        private bool dropFired;
        private float nextRustle;
        private TearBy tearBy;
        private bool hang;
        private bool autoSkip;
        /// <summary>
        /// Added to unscaled time to give Now. Begin and the end of the pack set it back to zero.
        /// </summary>
        private float skew;
        private float realAt;
        private float tearFrom;
        private float nickTime;
        private float ripTime;
        private float zipFrom;
        private float zipP0;
        private float zipTime;
        private float handTo;
        /// <summary>
        /// Pixels of strip torn since the last grain click. grainAt holds the pack time of that
        /// click.
        /// </summary>
        private float grainRun;
        private float grainAt;
        private int grain;

        /// <summary>
        /// Sized for four cards. Begin grows them for a larger hand and never shrinks them, so
        /// slots past Count keep stale values.
        /// </summary>
        private float[] leave = new float[4];
        private float[] glow = new float[4];
        private float[] flip = new float[4];
        private int[] flair = new int[4];
        /// <summary>
        /// Card indices sorted by flair, then by hand position. Flips follow this order.
        /// </summary>
        private int[] order = new int[4];
        private bool[] leftFired = new bool[4];
        private bool[] glowFired = new bool[4];
        private bool[] shownFired = new bool[4];

        public bool Opening { get; private set; }
        public float Start { get; private set; }

        /// <summary>The pack's own clock: real time plus whatever skipping has gained.</summary>
        public float Now
        {
            get
            {
                return UnityEngine.Time.unscaledTime + skew;
            }
        }
        public bool Skipping
        {
            get
            {
                // True while skip is held, or while auto-skip is running.
                return Rate > 1f;
            }
        }
        public float Landed { get; private set; }
        public float RipAt { get; private set; }
        public float RiseAt
        {
            get
            {
                // The cards begin leaving the pack RiseTime, scaled by Speed, after the rip.
                return RipAt + RiseTime * Speed;
            }
        }
        public float Tear { get; private set; }
        public float TearRate { get; private set; }
        public bool Held { get; private set; }
        public float FlyTime { get; private set; }
        public float FlipTime { get; private set; }
        public int Count { get; private set; }
        /// <summary>
        /// Highest flair in the hand. BestColor is taken from the last card with that flair,
        /// because the comparison uses &gt;=.
        /// </summary>
        public int Best { get; private set; }
        public string Title { get; private set; }
        public int Level { get; private set; }
        public int Queued { get; private set; }
        public bool HasChase { get; private set; }
        public Collectibles.Pull Chase { get; private set; }
        public float ChaseRise { get; private set; }
        public float ChaseUp
        {
            get
            {
                return ChaseRise + ChaseRiseTime;
            }
        }
        public float ChaseFlip { get; private set; }
        public float ChaseShown
        {
            get
            {
                // The chase card's face counts as shown halfway through its flip, the same rule
                // ShownAt uses for ordinary cards.
                return ChaseFlip + ChaseFlipTime * 0.5f;
            }
        }
        public float ChaseCollect { get; private set; }
        public float ChaseGone
        {
            get
            {
                return ChaseCollect + ChaseCollectTime;
            }
        }
        public float Rate { get; private set; } = 1f;
        /// <summary>
        /// These start at -10, which is earlier than any unscaled time, so they read as already
        /// past until Begin sets them.
        /// </summary>
        public float HandAt { get; private set; } = -10f;
        public float DoneAt { get; private set; } = -10f;
        public float Speed { get; private set; } = 1f;
        public Color BestColor { get; private set; } = Color.white;

        public float Leave(int i)
        {
            return leave[i];
        }

        public float Land(int i)
        {
            return leave[i] + FlyTime;
        }

        public float GlowAt(int i)
        {
            return glow[i];
        }

        public float FlipAt(int i)
        {
            return flip[i];
        }

        public float ShownAt(int i)
        {
            return flip[i] + FlipTime * 0.5f;
        }

        public int Flair(int i)
        {
            return flair[i];
        }

        // A transformation or a completion is top flair, a character one; breakpoints and evolutions
        // can lift a card past its rarity.
        public static int Flair(UpgradeOption o)
        {
            // Transformations and completions rank 3, character cards rank 1, and every other card
            // uses its rarity value. The result is the maximum of that, the breakpoint rank and
            // the card's evolve level. For example, a character card with Breakpoint 1 ends at 2.
            int kind = o.Transformation || o.Completes != null ? 3 : o.Character ? 1 : (int)o.Rarity;
            int breakpoint = o.Breakpoint == 2 ? 3 : o.Breakpoint == 1 ? 2 : 0;
            return Mathf.Max(kind, Mathf.Max(breakpoint, UpgradeCards.Look(o).Evolve));
        }

        public static Color FlairColor(UpgradeOption option)
        {
            return UpgradeCards.FrameColor(option);
        }

        public void Begin(GameManager gm, List<UpgradeOption> hand, string title, float bonusLuck, int queued, bool redeal = false)
        {
            Events.Clear();
            Opening = false;
            HasChase = false;
            HandAt = -10f;
            skew = 0f;
            Rate = 1f;
            float now = UnityEngine.Time.unscaledTime;
            // Set before the early returns, so a pack that is skipped still reports being done at
            // this moment.
            DoneAt = now;

            Count = hand.Count;
            // A pure watcher sees packs normally.
            if ((BotInput.Active && !BotInput.ShowPacks) || Count == 0)
            {
                return;
            }

            Player player = Player.Instance;

            // The chase roll comes before the speed setting: turning packs off can never bar it.
            Collectibles.Pull rolled = default(Collectibles.Pull);
            // A redeal never rolls a chase card. Luck adds the player's Luck stat to the bonus.
            bool chase = !redeal && Collectibles.RollPack(Luck(bonusLuck), out rolled);

            // The setting is clamped to 0..2 before the cast. In co-op, Full drops to Quick.
            PackSpeed speed = (PackSpeed)Mathf.Clamp(GameSettings.PackOpening, 0, 2);
            if (Coop.Active && speed == PackSpeed.Full)
            {
                speed = PackSpeed.Quick;
            }

            // With packs off and no chase card, Opening stays false and the cards skip the
            // animation.
            if (speed == PackSpeed.Off && !chase)
            {
                return;
            }

            if (chase)
            {
                // The pull is collected here, at Begin. The pack only animates a card that is
                // already collected.
                Chase = Collectibles.Collect(rolled);
                HasChase = true;
                // Prewarmed so the rise never shows a card before its art is ready.
                CardArt.Get(Chase.Card);

                // OFF still plays a chase pack, short and clean.
                if (speed == PackSpeed.Off)
                {
                    speed = PackSpeed.Quick;
                }
            }

            // Quick runs at 0.55. A pack with more queued behind it is cut by a further 0.85, so
            // Quick with a queue runs at 0.4675.
            Speed = speed == PackSpeed.Quick ? 0.55f : 1f;
            if (queued > 0)
            {
                Speed *= 0.85f;
            }

            // The floors keep very fast packs readable. For example, at Speed 0.4675 the fly time
            // is max(0.16, 0.14) = 0.16.
            FlyTime = Mathf.Max(0.16f, 0.30f * Speed);
            FlipTime = Mathf.Max(0.10f, 0.18f * Speed);
            Title = title;
            Level = player != null && player.Experience != null ? player.Experience.Level : 0;
            Queued = queued;

            if (leave.Length < Count)
            {
                leave = new float[Count];
                glow = new float[Count];
                flip = new float[Count];
                flair = new int[Count];
                order = new int[Count];
                leftFired = new bool[Count];
                glowFired = new bool[Count];
                shownFired = new bool[Count];
            }

            Best = 0;
            BestColor = UpgradeSystem.RarityColors[0];
            for (int i = 0; i < Count; i++)
            {
                flair[i] = Flair(hand[i]);
                if (flair[i] >= Best)
                {
                    Best = flair[i];
                    BestColor = FlairColor(hand[i]);
                }
                leftFired[i] = glowFired[i] = shownFired[i] = false;
            }

            // Cards flip lowest flair first, ties in hand order.
            for (int i = 0; i < Count; i++)
            {
                order[i] = i;
            }
            // Example: flairs [2, 0, 2] give the order [1, 0, 2].
            Array.Sort(order, 0, Count, Comparer<int>.Create((x, y) => flair[x] != flair[y] ? flair[x].CompareTo(flair[y]) : x.CompareTo(y)));

            landFired = chargeFired = ripFired = chaseRiseFired = chaseGlowFired = chaseShownFired = chaseCollectFired = false;
            pinchFired = slideFired = dropFired = false;
            Start = now;
            Landed = now + ArriveTime * Speed;
            nextRustle = Landed;
            Tear = TearRate = 0f;
            Held = false;
            realAt = now;
            // Setting 2 always auto-skips. Setting 1 auto-skips only when more packs are queued.
            autoSkip = GameSettings.PackSkip == 2 || (GameSettings.PackSkip == 1 && queued > 0);
            grainRun = 0f;
            grainAt = -1f;

            tearBy = TearBy.Plan;
            // The tear starts 0.06 × Speed after landing. The nickle and then the rip follow, and
            // Plan receives the time the rip completes.
            tearFrom = Landed + 0.06f * Speed;
            nickTime = (HasChase ? ChaseNick : NickTime[Best]) * Speed;
            ripTime = (HasChase ? ChaseRip : RipTime[Best]) * Speed;
            // A pack with a chase card, or with Best of at least 2, catches in the middle of its
            // rip.
            hang = HasChase || Best >= 2;
            Plan(tearFrom + nickTime + ripTime);

            HandAt = gm.ChoiceShownAt;
            Opening = true;

            Sfx.Prewarm(new SfxId[] { SfxId.PackLand, SfxId.PackRustle, SfxId.PackTearA, SfxId.PackTearB, SfxId.PackTearC, SfxId.PackRip, SfxId.CardSlide, SfxId.CardFlip, SfxId.CardCharge });
            if (Best >= 2)
            {
                // The epic or legendary sound is prewarmed according to the best flair, matching
                // the flip sounds Tick plays for flair 2 or 3.
                Sfx.Prewarm(new SfxId[] { Best >= 3 ? SfxId.CardLegendary : SfxId.CardEpic });
            }
            if (HasChase)
            {
                Sfx.Prewarm(new SfxId[] { SfxId.ChaseHit, SfxId.CardCollect, SfxId.PackRustle });
            }
            Sfx.Play(SfxId.Whoosh, 0.5f, 0.85f, 0.06f);
        }

        private static float Luck(float bonusLuck)
        {
            Player player = Player.Instance;
            return bonusLuck + (player != null && player.Stats != null ? player.Stats.Get(StatType.Luck) : 0f);
        }

        /// <summary>Rolls and collects a chase card without any pack being shown.</summary>
        public static bool RollQuiet(float bonusLuck, out Collectibles.Pull pull)
        {
            // The same roll, collection and art prewarm as Begin, but no timeline is built.
            pull = default(Collectibles.Pull);
            Collectibles.Pull rolled;
            if (!Collectibles.RollPack(Luck(bonusLuck), out rolled))
            {
                return false;
            }
            pull = Collectibles.Collect(rolled);
            CardArt.Get(pull.Card);
            return true;
        }

        // Lays out everything after the rip: the cards leaving, the chase card, and the flips.
        private void Plan(float rip)
        {
            // Example at Speed 1 with three cards and the rip at 2.0: RiseAt is 2.3, the cards
            // leave at 2.32, 2.39 and 2.46, landedAll is 2.76, and the flips start from 2.81.
            RipAt = rip;
            float landedAll = rip;
            for (int i = 0; i < Count; i++)
            {
                leave[i] = RiseAt + (0.02f + 0.07f * i) * Speed;
                landedAll = Mathf.Max(landedAll, leave[i] + FlyTime);
            }

            float flipsFrom = landedAll + 0.05f * Speed;
            if (HasChase)
            {
                // The chase card rises 0.1 after the rip. It flips after its glow, at rip + 1.9,
                // but not before the dealt cards have been down for 0.2 s. The ordinary flips wait
                // until the chase card is gone.
                ChaseRise = rip + 0.1f;
                ChaseFlip = Mathf.Max(ChaseUp + ChaseGlowTime, landedAll + 0.2f);
                ChaseCollect = ChaseShown + ChaseHold;
                flipsFrom = Mathf.Max(flipsFrom, ChaseGone + 0.1f);
            }
            PlanFlips(flipsFrom, false, rip);
        }

        // Hurrying keeps the cards already shown (or already flipping) and turns the rest quickly.
        private void PlanFlips(float from, bool hurry, float now)
        {
            // Walks the cards in flip order. A card already shown, or when hurrying one already
            // past its flip time, keeps its times and only pushes done later. The others get
            // back-to-back glow and flip slots. Example at Speed 1 from 2.81 with flairs [0, 2]:
            // the first card flips at 2.81, the next glows at 2.95 and flips at 3.35, and DoneAt
            // is 3.65.
            float at = from;
            float done = from;
            for (int n = 0; n < Count; n++)
            {
                int i = order[n];
                if (shownFired[i] || (hurry && now >= flip[i]))
                {
                    done = Mathf.Max(done, flip[i] + FlipTime);
                }
                else
                {
                    // When hurried, only a flair-3 card keeps a short 0.22 glow. Every other card
                    // flips at once, and the gap drops to 0.06.
                    float wait = hurry ? (flair[i] >= 3 ? 0.22f : 0f) : Anticipation[flair[i]] * Speed;
                    glow[i] = at;
                    flip[i] = at + wait;
                    glowFired[i] = false;
                    at = flip[i] + FlipTime * 0.5f + (hurry ? 0.06f : Gap[flair[i]] * Speed);
                    done = Mathf.Max(done, flip[i] + FlipTime);
                }
            }
            DoneAt = done + 0.12f;
        }

        // The unheld tear: a smooth nickle up to NickTo, then the rip — accelerating, or for a
        // hanging pack a catch in the middle before it gives.
        private float Planned(float now)
        {
            // Before tearFrom the tear stays at 0.
            float t = now - tearFrom;
            if (t <= 0f)
            {
                return 0f;
            }
            if (t < nickTime)
            {
                return NickTo * Mathf.SmoothStep(0f, 1f, t / nickTime);
            }

            float p = Mathf.Clamp01((t - nickTime) / ripTime);
            float rip;
            if (!hang)
            {
                // Accelerating curve. At p = 0.5 the rip is 0.325, so Tear is 0.08 + 0.92 × 0.325
                // ≈ 0.38.
                rip = 0.3f * p + 0.7f * p * p;
            }
            else if (p < HangFrom)
            {
                rip = 0.45f * Mathf.SmoothStep(0f, 1f, p / HangFrom);
            }
            else if (p < HangTo)
            {
                rip = 0.45f + 0.05f * (p - HangFrom) / (HangTo - HangFrom);
            }
            else
            {
                // From 0.5 the last stretch accelerates to 1. The segments meet at 0.45 and 0.5,
                // so the curve has no jumps.
                float q = (p - HangTo) / (1f - HangTo);
                rip = 0.5f + 0.5f * (0.15f * q + 0.85f * q * q);
            }
            return NickTo + (1f - NickTo) * rip;
        }

        private float Zipped(float now)
        {
            // The same accelerating curve as an unheld rip, starting from the tear as it stood
            // when the zip began.
            float p = Mathf.Clamp01((now - zipFrom) / zipTime);
            return zipP0 + (1f - zipP0) * (0.3f * p + 0.7f * p * p);
        }

        /// <summary>True while an unheld pack is caught in the middle of its rip.</summary>
        public bool Straining(float now)
        {
            // Only the planned, unheld tear can strain, and only before the rip.
            if (!hang || tearBy != TearBy.Plan || now >= RipAt)
            {
                return false;
            }
            float p = (now - tearFrom - nickTime) / ripTime;
            return p >= HangFrom && p < HangTo;
        }

        // Finishes the tear from wherever it is, over the remaining share of `time`.
        private void Zip(float now, float time)
        {
            tearBy = TearBy.Zip;
            // The zip never starts earlier than 0.18 s after Begin, so an immediate skip still
            // shows the pack briefly.
            zipFrom = Mathf.Max(now, Start + 0.18f);
            zipP0 = Tear;
            // Scaled by the share still untorn, with Speed floored at 0.7. Example: Tear 0.5, time
            // 0.22 and Speed 0.55 give 0.22 × 0.5 × 0.7 = 0.077, which sits above the 0.06 floor.
            zipTime = Mathf.Max(0.06f, time * (1f - Tear) * Mathf.Max(Speed, 0.7f));
            if (HasChase)
            {
                // A chase pack does not rip open until 0.6 s after it lands.
                zipTime = Mathf.Max(zipTime, Landed + 0.6f - zipFrom);
            }
            // Moves the rip to the end of the zip, and every later time moves with it.
            Plan(zipFrom + zipTime);
        }

        /// <summary>The pointer takes the seal: the tear follows the hand until let go.</summary>
        public void Grab()
        {
            float now = Now;
            if (!Opening || now >= RipAt)
            {
                return;
            }
            Held = true;
            tearBy = TearBy.Hand;
            // The hand target starts from the current tear, so grabbing causes no jump.
            handTo = Tear;
            // Pushing the rip an hour away means only the hand, LetGo or Hurry can finish the
            // tear.
            Plan(now + 3600f);
        }

        public void Pull(float by)
        {
            if (Held && by > 0f)
            {
                // The pull only moves forward, and is capped at a full tear.
                handTo = Mathf.Min(1f, handTo + by);
            }
        }

        public void LetGo()
        {
            if (!Held)
            {
                return;
            }
            Held = false;
            // The rest of the tear zips over its share of 0.4 s for a chase pack, or 0.24 s
            // otherwise.
            Zip(Now, HasChase ? 0.4f : 0.24f);
        }

        private void AdvanceTear(float now, float dt)
        {
            // dt is already multiplied by Rate in Tick. Tear never goes backwards, because of the
            // Max below.
            float before = Tear;
            if (ripFired)
            {
                Tear = 1f;
            }
            else
            {
                float target = tearBy == TearBy.Hand ? Mathf.MoveTowards(Tear, handTo, MaxTearRate * dt)
                             : tearBy == TearBy.Zip ? Zipped(now)
                             : Planned(now);
                Tear = Mathf.Max(Tear, Mathf.Clamp01(target));

                // Torn all the way by hand: rip now.
                if (tearBy == TearBy.Hand && Tear >= 1f)
                {
                    Held = false;
                    tearBy = TearBy.Zip;
                    zipFrom = now;
                    zipP0 = 1f;
                    zipTime = 0.06f;
                    // Setting the rip to now lets the rip step in Tick fire in this same frame,
                    // since that step runs after AdvanceTear.
                    Plan(now);
                }
            }

            // Measured per second of pack time.
            TearRate = dt > 0f ? (Tear - before) / dt : 0f;
            if (Tear <= before)
            {
                return;
            }

            if (!pinchFired)
            {
                pinchFired = true;
                Sfx.Play(SfxId.PackRustle, 0.5f, 1.15f, 0.05f);
            }

            // One grain click per few pixels of strip torn, louder and higher the faster it goes.
            grainRun += (Tear - before) * StripWidth;
            // A click needs 6 px of new tear and at least 14 ms since the last one. The leftover
            // is capped at 12 px so a fast tear cannot queue a backlog. A TearRate of 4 or more
            // gives full volume (0.82) and pitch (1.2).
            if (grainRun >= 6f && now - grainAt >= 0.014f)
            {
                float speed = Mathf.Clamp01(TearRate / 4f);
                Sfx.Play(TearGrains[grain++ % TearGrains.Length], 0.32f + 0.5f * speed, 0.86f + 0.34f * speed, 0.08f);
                grainRun = Mathf.Min(grainRun - 6f, 12f);
                grainAt = now;
            }
        }

        /// <summary>Confirm or a card key: finish the tear, move the chase card along, or flip the rest.</summary>
        public void Hurry()
        {
            if (!Opening)
            {
                return;
            }
            float now = Now;
            // Before the rip, Hurry zips the tear unless the seal is held, in which case it does
            // nothing.
            if (now < RipAt)
            {
                if (!Held)
                {
                    Zip(now, HasChase ? 0.5f : 0.22f);
                }
                return;
            }

            if (HasChase && now < ChaseGone)
            {
                if (now < ChaseFlip)
                {
                    // Brings the chase flip forward, but never before the card has finished
                    // rising, and moves the collect and the ordinary flips after it.
                    ChaseFlip = Mathf.Max(now + 0.05f, ChaseUp);
                    ChaseCollect = ChaseShown + ChaseHold;
                    PlanFlips(ChaseGone + 0.1f, false, now);
                    return;
                }
                // The hold can be cut only once ChaseSkipAfter has passed since the face showed.
                // Presses before that are ignored.
                if (now >= ChaseShown + ChaseSkipAfter && now < ChaseCollect)
                {
                    ChaseCollect = now;
                    PlanFlips(ChaseGone + 0.1f, false, now);
                }
                return;
            }

            // After the chase card, and in packs without one, Hurry flips every unshown card
            // quickly from now.
            PlanFlips(now, true, now);
        }

        public void Tick(GameManager gm)
        {
            if (!Opening)
            {
                return;
            }

            // Confirm, jump or any card key hurries the pack.
            bool hurry = GameInput.ConfirmPressed || GameInput.JumpPressed;
            for (int i = 0; i < Count; i++)
            {
                hurry |= GameInput.ChoicePressed(i);
            }
            if (hurry)
            {
                Hurry();
            }
            // LetGo runs before the tear advances, so a release takes effect in this frame.
            if (Held && !GameInput.PointerHeld)
            {
                LetGo();
            }

            float real = UnityEngine.Time.unscaledTime;
            // Clamped to 0.1 so a frame hitch cannot make the pack jump.
            float dt = Mathf.Clamp(real - realAt, 0f, 0.1f);
            realAt = real;

            // Auto-skip never rushes the chase card while it is on screen.
            bool chaseOnScreen = HasChase && Now >= ChaseRise && Now < ChaseGone;
            // Holding the seal keeps the rate at 1. Held skip runs at 5. Auto-skip runs at 8
            // except while the chase card is on screen.
            Rate = Held ? 1f : GameInput.SkipHeld ? HoldRate : autoSkip && !chaseOnScreen ? SkipRate : 1f;
            skew += (Rate - 1f) * dt;

            float now = Now;
            // The tear advances by pack time, not real time.
            AdvanceTear(now, dt * Rate);

            // Fires 0.04 early so the sound lines up with the landing.
            if (!landFired && now >= Landed - 0.04f)
            {
                landFired = true;
                Sfx.Play(SfxId.PackLand, 0.7f, 1f, 0.03f);
                Events.Enqueue(new PackEvent { Kind = PackEventKind.Land });
            }

            if (now >= Landed && now < RipAt)
            {
                // Only a legendary-flair pack or a chase pack gets the charge sound during its
                // tear.
                if (!chargeFired && (Best >= 3 || HasChase))
                {
                    chargeFired = true;
                    Sfx.Play(SfxId.CardCharge, HasChase ? 0.75f : 0.5f, HasChase ? 0.62f : 0.85f, 0f);
                }
                if (Straining(now) && now >= nextRustle)
                {
                    Sfx.Play(SfxId.PackRustle, 0.45f, 1.1f, 0.06f);
                    // A rustle plays every 0.15 s while the pack strains, or every 0.11 s for a
                    // chase pack.
                    nextRustle = now + (HasChase ? 0.11f : 0.15f);
                }
            }

            if (!ripFired && now >= RipAt)
            {
                ripFired = true;
                Tear = 1f;
                Held = false;
                Sfx.Play(SfxId.PackRip, 0.85f, 1f, 0.04f);
                if (Best >= 2 || HasChase)
                {
                    Sfx.Play(SfxId.CardRare, 0.5f, HasChase ? 1.5f : 1.2f, 0f);
                }
                // A chase pack reports flair 4, above any ordinary card.
                Events.Enqueue(new PackEvent { Kind = PackEventKind.Rip, Flair = HasChase ? 4 : Best });
            }

            if (ripFired && !slideFired && now >= RipAt + 0.03f)
            {
                slideFired = true;
                Sfx.Play(SfxId.CardSlide, 0.6f, Speed < 0.8f ? 1.25f : 1f, 0.04f);
            }

            if (ripFired && !dropFired && now >= RiseAt)
            {
                dropFired = true;
                Sfx.Play(SfxId.Whoosh, 0.3f, 0.7f, 0.06f);
            }

            for (int i = 0; i < Count; i++)
            {
                if (!leftFired[i] && now >= leave[i])
                {
                    leftFired[i] = true;
                    Sfx.Play(SfxId.CardDeal, 0.45f, 1f + 0.05f * i, 0.03f);
                }
                // The glow sound plays only for flair 1 or above, and only when a real wait comes
                // before the flip. Hurried cards with no wait stay silent.
                if (!glowFired[i] && now >= glow[i] && flip[i] - glow[i] > 0.01f && flair[i] >= 1)
                {
                    glowFired[i] = true;
                    Sfx.Play(SfxId.CardCharge, 0.25f + 0.13f * flair[i], flair[i] == 1 ? 1.35f : flair[i] == 2 ? 1.12f : 0.92f, 0f);
                }
                if (!shownFired[i] && now >= ShownAt(i))
                {
                    shownFired[i] = true;
                    Sfx.Play(SfxId.CardFlip, 0.6f, 1f + 0.04f * i, 0.06f);
                    if (flair[i] == 1)
                    {
                        Sfx.Play(SfxId.CardRare, 0.45f, 1f, 0f);
                    }
                    else if (flair[i] == 2)
                    {
                        Sfx.Play(SfxId.CardEpic, 0.75f, 1f, 0f);
                    }
                    else if (flair[i] == 3)
                    {
                        Sfx.Play(SfxId.CardLegendary, 0.95f, 1f, 0f);
                    }
                    Events.Enqueue(new PackEvent { Kind = PackEventKind.Reveal, Card = i, Flair = flair[i] });
                }
            }

            if (HasChase)
            {
                if (!chaseRiseFired && now >= ChaseRise)
                {
                    chaseRiseFired = true;
                    Sfx.Play(SfxId.Whoosh, 0.7f, 0.6f, 0f);
                }
                if (!chaseGlowFired && now >= ChaseUp && now < ChaseFlip)
                {
                    chaseGlowFired = true;
                    Sfx.Play(SfxId.CardCharge, 0.9f, 0.72f, 0f);
                }
                if (!chaseShownFired && now >= ChaseShown)
                {
                    chaseShownFired = true;
                    Sfx.Play(SfxId.ChaseHit, 1f, 1f, 0f);
                    Sfx.Play(SfxId.CardFlip, 0.7f, 0.8f, 0f);
                    // Chase reveals report 4 plus the pull's finish value.
                    Events.Enqueue(new PackEvent { Kind = PackEventKind.ChaseReveal, Card = -1, Flair = 4 + (int)Chase.Finish });
                }
                if (!chaseCollectFired && now >= ChaseCollect)
                {
                    chaseCollectFired = true;
                    Sfx.Play(SfxId.CardCollect, 0.85f, 1f, 0f);
                    Events.Enqueue(new PackEvent { Kind = PackEventKind.ChaseCollect, Card = -1 });
                }
            }

            // The pack ends only when the flips are done and any chase card is gone. skew goes
            // back to zero so Now equals real time again, and DoneAt is recorded in real time.
            if (now >= DoneAt && (!HasChase || now >= ChaseGone))
            {
                Opening = false;
                DoneAt = real;
                skew = 0f;
                Rate = 1f;
                gm.PackOpened();
            }
        }

        public bool IsShown(int i)
        {
            // Indices out of range are never shown. Once the pack is closed, every in-range card
            // counts as shown.
            return i >= 0 && i < Count && (!Opening || Now >= ShownAt(i));
        }
    }
}
