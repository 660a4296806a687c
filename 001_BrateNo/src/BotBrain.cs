/*
 * Drives one bot-controlled player each frame by writing BotInput. Tick lets the ace variant track
 * telegraphed strikes, re-runs Decide about ten times a second, checks for being stuck, and then
 * turns the chosen direction into stick, jump, slide, ability and interact presses. Decide
 * measures nearby enemies and picks a goal: a lab target, a linear-stage zone, an open-stage
 * warden or seal, the boss, the portal or an ace errand. It then scores sixteen flat directions by
 * summing floor and wall penalties, region containment, threat, hazards, goal and pickup pulls,
 * inertia and noise, and keeps the best. Goal, route, escape and errand state carry over between
 * decisions, and PickUpgrade chooses level-up options by a named policy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Decides where to go and which way to run, and drives the player by writing
    /// BotInput instead of the device.
    ///
    /// A stage goal (the current unsealed zone's farm region, then the Demon Gate, then
    /// the boss, then the portal), a threat field summed over nearby enemies and hostile
    /// projectiles, a safety veto per direction (no floor or a long drop ahead), and a
    /// little randomness so two runs of the same seed don't play out identically. Each
    /// bot is constructed with its own policy flavour on top.
    /// </summary>
    public class BotBrain
    {
        /// <summary>
        /// Seeded once in the constructor. Every random draw comes from it: the default standoff,
        /// per-direction noise, chaos jumps and slides, escape turns and upgrade tie-breaks. The
        /// same seed and the same call sequence therefore repeat the same choices.
        /// </summary>
        readonly System.Random rng;
        readonly BotConfig cfg;
        /// <summary>
        /// Copied from the config at construction; it selects the genome-tuned branch everywhere
        /// below.
        /// </summary>
        readonly bool ace;
        /// <summary>
        /// Taken from BotGenome.Active when the brain is built, or defaults when there is none. A
        /// later swap of BotGenome.Active does not reach this brain.
        /// </summary>
        readonly BotGenome G;

        /// <summary>
        /// Errand is set only by the ace path. Open and Farm carry no goal pull in Decide, because
        /// ChooseGoal leaves goalPos at the player's own position for them.
        /// </summary>
        public enum Goal { Open, Farm, Advance, Boss, Portal, Errand }
        public Goal CurrentGoal { get; private set; }
        public int EnemiesNear { get; private set; }
        /// <summary>
        /// Mirrors blockedAccum, so it moves in 0.5 s steps and decays by a full second per free
        /// sample.
        /// </summary>
        public float BlockedSeconds { get; private set; }
        public Vector3 BlockedAt { get; private set; }
        public string GoalText { get; private set; } = "";
        public float NearestEnemyDist { get; private set; } = 999f;
        public string BlockerName { get; private set; } = "";
        /// <summary>
        /// Fixed at construction from the style, so it never changes during a run.
        /// </summary>
        public float Standoff { get; }

        /// <summary>
        /// Raised once per pickup, when RefreshPickups gives up on it. Ignored pickups are skipped
        /// afterwards, so the event does not repeat for the same pickup.
        /// </summary>
        public Action<Pickup, Vector3> PickupGivenUp;

        /// <summary>
        /// Sixteen directions are 22.5 degrees apart; dirTable holds their unit vectors.
        /// </summary>
        const int Dirs = 16;
        /// <summary>
        /// Half the side of the square kept around a lab hold point, so the box is 28 m across.
        /// </summary>
        const float LabHoldHalf = 14f;

        /// <summary>
        /// goal, goalPos, hasRegion and routed are reset by ChooseGoal on every decision and may
        /// then be overridden by AceGoal.
        /// </summary>
        Goal goal;
        Vector3 goalPos;
        bool hasRegion;
        /// <summary>
        /// When set, Decide replaces the straight goal direction with the navigation field's
        /// direction.
        /// </summary>
        bool routed;
        /// <summary>
        /// Result of the last field Fill. While false, RouteDirection falls back to the straight
        /// direction.
        /// </summary>
        bool routeValid;
        int[] route;
        CampaignNavigation routeNav;
        float regionMinX, regionMaxX, regionMinZ, regionMaxZ;
        /// <summary>
        /// Set by Decide from the winning direction's obstacle test, and read by Extras when it
        /// presses jump.
        /// </summary>
        bool wantJump;
        float time;
        float decideTimer;
        float pickupRefresh;
        float abilityTimer;
        /// <summary>
        /// Absolute clock time until which SlideHeld stays true.
        /// </summary>
        float slideUntil;
        float lastJump;
        /// <summary>
        /// Accumulates frame time until a 0.5 s stuck sample is due.
        /// </summary>
        float stuckClock;
        float blockedAccum;
        /// <summary>
        /// While the clock is below this, Decide ignores its scoring, steers along escapeDir and
        /// asks for jumps.
        /// </summary>
        float escapeUntil;
        Vector3 lastSamplePos;
        Vector3 escapeDir;
        bool panic;
        /// <summary>
        /// The direction ApplyMovement sends to BotInput. It still holds the previous decision when
        /// AceDodgeSetup reads it.
        /// </summary>
        Vector3 desired = Vector3.forward;
        /// <summary>
        /// Smoothed heading used for the inertia bonus and as the base of escape turns.
        /// </summary>
        Vector3 lastDir = Vector3.forward;
        /// <summary>
        /// Written by ObstaclePenalty for the direction being scored and read by AceDodge for that
        /// same direction. ObstaclePenalty must therefore run before AceHazard inside each loop
        /// pass.
        /// </summary>
        float wallAt = float.MaxValue;

        /// <summary>
        /// Reused buffer that EnemyRegistry.Query fills with enemies within 20 m on each decision.
        /// </summary>
        readonly List<Enemy> near = new List<Enemy>();
        /// <summary>
        /// Snapshot from FindObjectsByType. Entries can be destroyed between refreshes, which is
        /// why every reader checks for null.
        /// </summary>
        Pickup[] pickups = new Pickup[0];

        // Ace's own job this run: a torch to light or a station to use.
        bool aceHolding;        // standing in its torch's ring, not chasing kills
        /// <summary>
        /// Set by AceGoal when within 3.5 m of the errand station, and read by AceInteract.
        /// </summary>
        bool aceAtStation;      // close enough to press interact
        /// <summary>
        /// Holds either a ChargeTorch or an EquipmentStation. AceGoal casts anything that is not a
        /// torch to a station.
        /// </summary>
        UnityEngine.Object errand;
        /// <summary>
        /// Clock time when the current errand was chosen, for the 30 s timeout.
        /// </summary>
        float errandSince;
        const float ErrandTimeout = 30f;
        /// <summary>
        /// Starts far in the past so the first interact press is not held back by the 0.6 s
        /// spacing.
        /// </summary>
        float aceInteractAt = -10f;
        /// <summary>
        /// Maps an errand object to the clock time its ban lifts. float.MaxValue makes the ban
        /// permanent.
        /// </summary>
        readonly Dictionary<UnityEngine.Object, float> errandBanned = new Dictionary<UnityEngine.Object, float>();

        // Vomit falls on gravity alone, so its arrival time at a player's feet has a
        // closed form.
        const float VomitGravity = 20f;

        // Strike dodging and own-fire avoidance weights.
        const float ExitMax = 7f;
        /// <summary>
        /// ExitStep is the stride of the exit search, and ExitMax its farthest distance in metres.
        /// </summary>
        const float ExitStep = 0.25f;
        /// <summary>
        /// DodgeExit scales the ratio of exit time to time left. DodgeLate and DodgeLatePerSecond
        /// add a flat and a per-second charge when the exit cannot finish in time. DodgeEnter
        /// charges stepping into a strike.
        /// </summary>
        const float DodgeExit = 30f;
        const float DodgeLate = 50f;
        const float DodgeLatePerSecond = 60f;
        const float DodgeEnter = 25f;
        const float DodgeCommit = 30f;
        /// <summary>
        /// FireExit is the cost per metre of the way out of an own zone, FireStep the cost per
        /// lookahead step that lands inside one, and FireMargin the metres added to each zone
        /// radius.
        /// </summary>
        const float FireExit = 12f;
        const float FireStep = 25f;
        const float FireMargin = 0.4f;

        /// <summary>
        /// Set by AceWatch each tick when the bot is within reach plus dodgeClear of a live strike;
        /// AceDecideNow reads it.
        /// </summary>
        bool aceInStrike;
        bool aceDodging;
        /// <summary>
        /// The previous decision's direction, kept only while the bot stays inside a strike, so
        /// AceDodge can favour sticking with it.
        /// </summary>
        Vector3 aceDodgeWay;
        /// <summary>
        /// The dodge and own-fire part of the last AceHazard call. Decide keeps the winner's value
        /// so the panic test can add it back.
        /// </summary>
        float aceDodgePart;
        /// <summary>
        /// Reused per-cell buffer for route avoidance, sized to the navigation map.
        /// </summary>
        bool[] aceFireMask;

        /// <summary>
        /// Fractions of G.lookAhead, in seconds, at which AceThreat samples the future.
        /// </summary>
        static readonly float[] AceLook = { 0.2f, 0.45f, 0.75f, 1.1f };
        /// <summary>
        /// Distances in metres ahead at which AceGround samples the floor.
        /// </summary>
        static readonly float[] AceGroundLook = { 1.2f, 2.6f, 4.5f };
        /// <summary>
        /// Distances in metres ahead that AceOwnFire tests against each zone.
        /// </summary>
        static readonly float[] FireLook = { 0.6f, 1.2f, 2.6f, 4.5f };

        /// <summary>
        /// Builds the direction table with k=0 pointing along +z and k=4 along +x, turning
        /// clockwise seen from above. It then fixes the standoff from the style.
        /// </summary>
        public BotBrain(BotConfig config, int seed)
        {
            cfg = config;
            rng = new System.Random(seed);
            for (int k = 0; k < Dirs; k++)
            {
                float angle = k * Mathf.PI * 2f / Dirs;
                dirTable[k] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
            }
            ace = cfg.Ace;
            G = BotGenome.Active ?? new BotGenome();
            switch (cfg.Style)
            {
                case "ace": Standoff = G.standoff; break;
                case "kite": Standoff = 6.5f; break;
                case "brawl": Standoff = 3.2f; break;
                // Other styles draw a standoff uniformly from 3.2 to 6.8 m, which uses the first
                // rng draw.
                default: Standoff = 3.2f + (float)rng.NextDouble() * 3.6f; break;
            }
        }

        /// <summary>
        /// Minutes of run time, taken from the simulation while RunFastForward reports busy,
        /// otherwise from GameManager. It is 0 when neither applies.
        /// </summary>
        static float RunMinutes
        {
            get
            {
                if (RunFastForward.Busy) return RunFastForward.SimMinutes;
                return GameManager.Instance != null ? GameManager.Instance.RunTime / 60f : 0f;
            }
        }

        /// <summary>
        /// The order matters. AceWatch refreshes aceInStrike before the decision check, Decide sets
        /// desired before ApplyMovement, and TrackStuck reads the BotInput.Move left by the
        /// previous tick's ApplyMovement.
        /// </summary>
        public void Tick(float dt)
        {
            Player player = Player.Instance;
            GameManager gm = GameManager.Instance;
            if (player == null || gm == null || dt <= 0f) return;
            time += dt;
            Vector3 pos = player.Position;
            if (ace) AceWatch(player, dt);
            decideTimer -= dt;
            // && binds tighter than ||, so the ace can decide early under a strike regardless of
            // the timer.
            if (decideTimer <= 0f || ace && AceDecideNow)
            {
                // The timer is reset rather than carried over. With frames longer than 0.1 s the
                // bot decides on every tick.
                decideTimer = 0.1f;
                Decide(player, gm, pos);
            }
            TrackStuck(dt, player, pos);
            ApplyMovement(player);
            Extras(dt, player);
        }

        /// <summary>
        /// Clears the shared BotInput state; it holds no brain state.
        /// </summary>
        public static void Release()
        {
            BotInput.Reset();
        }

        /// <summary>
        /// Without a ban, the dropped errand can be picked again at the next decision.
        /// </summary>
        public void ForgetErrand(bool ban)
        {
            if (errand != null & ban) errandBanned[errand] = float.MaxValue;
            errand = null;
        }

        /// <summary>
        /// Runs after ChooseGoal on ace decisions outside the lab and may override its goal. It
        /// keeps or replaces the errand, then either sets a hold box around a torch or heads for
        /// the errand's position.
        /// </summary>
        void AceGoal(Player player, GameManager gm, Vector3 pos, float hp)
        {
            // Whether the previous decision was holding a torch. ErrandValid uses it to pick the
            // hold or the go health threshold, giving hysteresis.
            bool held = aceHolding;
            aceHolding = false;
            aceAtStation = false;
            // With the boss down in survive mode, hold the ground against the endless
            // horde instead of making for the portal.
            if (goal == Goal.Portal && cfg.Survive)
            {
                goal = Goal.Open;
                routed = false;
                GoalText = "the boss is down: hold out against the endless horde";
            }
            // Boss and portal goals drop any errand and keep ChooseGoal's goal.
            if (goal == Goal.Boss) { errand = null; return; }
            if (goal == Goal.Portal) { errand = null; return; }
            if (errand != null)
            {
                // Re-judged every tick; an errand that takes too long is banned for a while.
                if (!ErrandValid(errand, hp, held) || time - errandSince > ErrandTimeout)
                {
                    // Only a timeout bans, and only for 90 s. An errand that has merely turned
                    // invalid is dropped and can be chosen again.
                    if (time - errandSince > ErrandTimeout) errandBanned[errand] = time + 90f;
                    errand = null;
                }
            }
            // errandSince restarts whenever a pick is made, even when it finds nothing.
            if (errand == null) { errand = PickErrand(pos, hp); errandSince = time; }
            if (errand == null) return;
            // Errand travel uses the navigation route and drops any region box ChooseGoal set.
            routed = true;
            hasRegion = false;

            var torch = errand as ChargeTorch;
            if (torch != null)
            {
                Vector3 at = torch.transform.position;
                float off = Flat(at - pos).magnitude;
                string tier = ChargeTorch.RarityName(torch.Rarity).ToLowerInvariant();
                // Within 9.76 m the bot switches to holding. The goal becomes Farm with a 13.42 m
                // square box centred on the torch and no route, so only the region penalty keeps
                // it there. For example, a torch at x=10 gives an x range of 3.29 to 16.71.
                if (off < 9.76f)
                {
                    aceHolding = true;
                    goal = Goal.Farm;
                    routed = false;
                    hasRegion = true;
                    float half = 6.71f;
                    regionMinX = at.x - half; regionMaxX = at.x + half;
                    regionMinZ = at.z - half; regionMaxZ = at.z + half;
                    GoalText = $"hold the {tier} torch's ring ({torch.Charge01 * 100f:0}%)";
                }
                else
                {
                    goal = Goal.Errand;
                    goalPos = at;
                    GoalText = $"light the {tier} torch ({off:0} m)";
                }
                return;
            }

            // Anything that is not a torch is taken to be a station.
            var station = (EquipmentStation)errand;
            var econ = RunEconomy.Instance;
            float distance = Flat(station.transform.position - pos).magnitude;
            goal = Goal.Errand;
            goalPos = station.transform.position;
            // Close enough for AceInteract to press, once the economy also reports the station as
            // nearby.
            aceAtStation = distance < 3.5f;
            GoalText = station.Kind == StationKind.Vendor
                ? $"shop at {station.Title} ({distance:0} m)"
                : station.Free
                    ? $"open the free chest ({distance:0} m)"
                    : $"buy a chest for ${(econ != null ? econ.ChestPrice : 0)} ({distance:0} m)";
        }

        /// <summary>
        /// A torch stays valid while unlit and health is above the hold or the go threshold. A
        /// station needs to be listed, not exhausted, and affordable, with health at or above
        /// stationHp.
        /// </summary>
        bool ErrandValid(UnityEngine.Object e, float hp, bool held)
        {
            if (e == null) return false;
            if (e is ChargeTorch lantern)
                return !lantern.Lit && hp > (held ? G.torchHoldHp : G.torchGoHp);
            var station = e as EquipmentStation;
            var econ = RunEconomy.Instance;
            if (station == null || econ == null || station.Exhausted
                || !econ.Stations.Contains(station) || hp < G.stationHp) return false;
            if (station.Kind == StationKind.Chest) return station.Free || econ.Wallet.Cash >= econ.ChestPrice;
            // A negative cheapest price is treated as nothing worth buying.
            int price = AceDraft.CheapestUsefulPrice(station, econ);
            return price >= 0 && econ.Wallet.Cash >= price;
        }

        /// <summary>
        /// Picks the cheapest errand, where a torch's cost is its plain distance. Free chests cost
        /// 0.6 times their distance, paid chests 0.9 times, vendors 1.1 times, each capped by its
        /// own range. For example, a torch at 20 m costs 20 and loses to a free chest at 30 m,
        /// which costs 18.
        /// </summary>
        UnityEngine.Object PickErrand(Vector3 pos, float hp)
        {
            // Below errandHp no errand is chosen at all.
            if (hp < G.errandHp) return null;
            var director = StageDirector.Current;
            UnityEngine.Object best = null;
            float bestCost = float.MaxValue;
            // Torches are considered only when healthy enough and with fewer than torchCrowd
            // enemies near.
            if (hp > G.torchHp && EnemiesNear < G.torchCrowd)
                foreach (var torch in ChargeTorch.All)
                {
                    if (torch == null || torch.Lit || Banned(torch)) continue;
                    Vector3 at = torch.transform.position;
                    if (director != null && !director.IsAccessible(at)) continue;
                    float off = Flat(at - pos).magnitude;
                    if (off < G.torchRange && off < bestCost) { bestCost = off; best = torch; }
                }
            var econ = RunEconomy.Instance;
            if (econ != null)
                foreach (var station in econ.Stations)
                {
                    if (station == null || station.Exhausted || Banned(station)) continue;
                    Vector3 at = station.transform.position;
                    if (director != null && !director.IsAccessible(at)) continue;
                    float off = Flat(at - pos).magnitude;
                    float cost;
                    if (station.Kind == StationKind.Chest)
                    {
                        if (!station.Free && econ.Wallet.Cash < econ.ChestPrice) continue;
                        if (off > G.chestRange) continue;
                        cost = off * (station.Free ? 0.6f : 0.9f);
                    }
                    else
                    {
                        int price = AceDraft.CheapestUsefulPrice(station, econ);
                        if (price < 0 || econ.Wallet.Cash < price) continue;
                        if (off > G.vendorRange) continue;
                        cost = off * 1.1f;
                    }
                    if (cost < bestCost) { bestCost = cost; best = station; }
                }
            return best;
        }

        /// <summary>
        /// Expired entries stay in the dictionary but no longer block.
        /// </summary>
        bool Banned(UnityEngine.Object o) => errandBanned.TryGetValue(o, out float until) && time < until;

        /// <summary>
        /// Presses interact only when standing at the station, when the economy reports this errand
        /// as its Nearby object, and at most every 0.6 s.
        /// </summary>
        void AceInteract(Player player)
        {
            var econ = RunEconomy.Instance;
            if (!aceAtStation || econ == null || econ.Nearby == null
                || !ReferenceEquals(econ.Nearby, errand) || time - aceInteractAt < 0.6f) return;
            BotInput.InteractPressed = true;
            aceInteractAt = time;
        }

        // True danger, not mere proximity: a near enemy only counts at low health, while
        // locked dragons and telegraphed strikes that can no longer be outrun count at
        // any health.
        bool AceInDanger(Player player)
        {
            // Health as a fraction of max; treated as full when max is zero.
            float hp = player.Health.Max > 0f ? player.Health.Current / player.Health.Max : 1f;
            if (hp < G.escapeHp && NearestEnemyDist < G.escapeNear) return true;
            Vector3 pos = player.Position;
            foreach (var d in DragonTarget.Live)
            {
                if (d == null || !d.Locked) continue;
                Vector3 gap = Flat(d.transform.position - pos);
                // A locked dragon within 6.5 m always counts.
                if (gap.magnitude < 6.5f) return true;
            }
            float speed = AceRunSpeed(player);
            foreach (var attack in CampaignAttack.All)
            {
                if (attack == null || !attack.Telegraphing) continue;
                // Strikes more than 3.5 m above or below are ignored, here and in every strike
                // scan.
                if (Mathf.Abs(pos.y - attack.StrikeFrom.y) > 3.5f) continue;
                float miss = StrikeMiss(attack, pos);
                float dodgeTo = attack.StrikeReach + player.HitRadius;
                // Already outside reach plus hit radius, so this strike cannot hit.
                if (miss >= dodgeTo) continue;
                if (attack.StrikeIn <= G.strikeEscapeIn) return true;
                // Escape-time test. With 1.5 m to go at 6 m/s that is 0.25 s; adding a dodgeReact
                // of 0.2 gives 0.45, and with dodgeAbility 1 this beats a StrikeIn of 0.4, so the
                // bot is in danger.
                if (G.dodgeAbility > 0f
                    && ((dodgeTo - miss) / speed + G.dodgeReact) * G.dodgeAbility > attack.StrikeIn) return true;
            }
            return false;
        }

        // The run speed from the move-speed stat, scaled by the terrain under the player.
        static float AceRunSpeed(Player player)
        {
            // The 3 m/s floor keeps later divisions by speed in the dodge timing bounded.
            float speed = player.Stats.Get(StatType.MoveSpeed);
            if (player.Controller != null) speed *= player.Controller.TerrainSpeedScale;
            return Mathf.Max(3f, speed);
        }

        static bool AceHazardsNear(Vector3 pos)
        {
            // Ground hazards are looked for only while a surface map is active and liquid lies
            // near the feet.
            return SurfaceMap.Active.Count > 0 && Liquids.AnyNear(pos + Vector3.down, 6f, 4f);
        }

        // Scores lookahead step positions along a direction against each enemy's
        // predicted approach: a contact inside the lookahead costs most, a near pass
        // inside the standoff a little.
        float AceThreat(Vector3 pos, Vector3 d, float speed, float standoff, float hitRadius)
        {
            // The bot moves straight along d at run speed. Each enemy moves toward where the bot
            // was at the previous sample, never past it. Each interval tests whether the two come
            // within contact distance.
            float score = 0f;
            Vector3 here = Flat(pos);
            foreach (var e in near)
            {
                if (e == null || !e.IsAlive || e.Dormant) continue;
                // The damage factor is clamped, so a 40-damage enemy weighs 3 and a 5-damage one
                // 0.6, before the boss and elite multipliers.
                float weight = (e.IsBoss ? G.bossWeight : e.IsElite ? G.eliteWeight : 1f)
                               * Mathf.Clamp(e.Damage / 10f, 0.6f, 3f);
                float gap = e.Radius + hitRadius + G.reachSlack;     // where contact is
                Vector3 a = here, mine = Flat(e.Position);
                float took = 0f, landBy = 0f, closest = 999f;
                for (int k = 0; k < AceLook.Length; k++)
                {
                    float now = AceLook[k] * G.lookAhead;
                    Vector3 off = a - mine;
                    float range = off.magnitude;
                    // The enemy closes on a, the bot's earlier sample, so it lags one interval
                    // behind the bot. A near-zero range leaves the enemy in place and avoids
                    // dividing by zero.
                    Vector3 theirs = range > 0.001f
                        ? mine + off * (Mathf.Min(e.Speed * (now - took), range) / range)
                        : mine;
                    Vector3 yours = here + d * (speed * now);
                    // This is the closest approach of the relative position over the interval,
                    // assuming both move in straight lines.
                    if (FlatSegmentDistance(Vector3.zero, a - mine, yours - theirs) < gap)
                        landBy += 1f - 0.18f * k;
                    a = yours;
                    mine = theirs;
                    took = now;
                    // The near-pass distance is taken at the second sample, as edge distance minus
                    // contact distance.
                    if (k == 1) closest = (a - mine).magnitude - gap;
                }
                // A contact outweighs any near pass. Otherwise, with a standoff of 4 and a closest
                // distance of 1, far is 0.75 and the cost is 0.5625 times dangerNear times the
                // weight.
                if (landBy > 0f) score += G.dangerHit * landBy * weight;
                else if (closest < standoff)
                {
                    float far = (standoff - closest) / standoff;
                    score += G.dangerNear * far * far * weight;
                }
            }
            return score;
        }

        // Toxic and hot ground along a direction, weighted near to far. Water is mildly
        // avoided by depth, but sought while burning.
        static float AceGround(Vector3 pos, Vector3 d)
        {
            // Samples at 1.2, 2.6 and 4.5 m weigh 1, 0.8 and 0.6. Toxic ground costs 30, and hot
            // ground 30, or 12 while wet. Water costs 3 to 9 by depth, full at 0.85 m, but scores
            // -8 while burning so a burning bot is drawn to it.
            float score = 0f;
            bool wading = ElementalGround.PlayerWet;
            bool hot = ElementalGround.PlayerBurning;
            for (int k = 0; k < AceGroundLook.Length; k++)
            {
                Vector3 at = pos + d * AceGroundLook[k];
                // Points with no ground are skipped.
                if (!World.TryGround(at, pos.y, out float y)) continue;
                var g = Liquids.Sample(new Vector3(at.x, y, at.z));
                float w = 1f - 0.2f * k;
                if (g.liquid == LiquidKind.Toxic) score += 30f * w;
                else if (g.hot) score += (wading ? 12f : 30f) * w;
                else if (g.liquid == LiquidKind.Water)
                    score += hot ? -8f * w : (3f + 6f * Mathf.Clamp01(g.depth / 0.85f)) * w;
            }
            return score;
        }

        // Cached per navigation and refreshed every 30 s.
        bool[] aceAvoid;
        /// <summary>
        /// aceAvoid, aceAvoidNav and aceAvoidTime cache the hostile-floor node mask for the
        /// navigation it was built on.
        /// </summary>
        CampaignNavigation aceAvoidNav;
        float aceAvoidTime = -100f;

        /// <summary>
        /// Returns null when no surface map is active. Otherwise it rebuilds the mask when the
        /// navigation changes or 30 s have passed, handing the previous array back to NodeMask.
        /// </summary>
        bool[] AceAvoidMask(CampaignNavigation nav)
        {
            if (SurfaceMap.Active.Count == 0) return null;
            if (!ReferenceEquals(aceAvoidNav, nav) || time - aceAvoidTime > 30f)
            {
                aceAvoid = nav.NodeMask(AceAvoidFloor, aceAvoid);
                aceAvoidNav = nav;
                aceAvoidTime = time;
            }
            return aceAvoid;
        }

        // Toxic or hot floors are kept off the route.
        static bool AceAvoidFloor(Vector3 floor)
        {
            var g = Liquids.Sample(floor);
            return g.liquid == LiquidKind.Toxic || g.hot;
        }

        // Everything that hurts besides enemy bodies: ground, telegraphed strikes,
        // dashing and winding-up flies, falling vomit, arrows, hostile projectiles,
        // dragons, plus the strike-dodge and own-fire terms.
        float AceHazard(Vector3 pos, Vector3 d, float speed, float hitRadius, bool groundNear)
        {
            // Ground costs are scaled by groundScale, the other hazards by hazardScale, and the
            // dodge term is scaled inside too. The own-fire term is added unscaled.
            float ground = groundNear ? AceGround(pos, d) * G.groundScale : 0f;
            float score = 0f;
            foreach (var attack in CampaignAttack.All)
            {
                if (attack == null || !attack.Telegraphing) continue;
                Vector3 from = attack.StrikeFrom;
                Vector3 at = attack.StrikeAt;
                if (Mathf.Abs(pos.y - from.y) > 3.5f) continue;
                // The bot's position when the strike lands, using a countdown clamped to 0.05 to
                // 1.2 s.
                Vector3 then = pos + d * (speed * Mathf.Clamp(attack.StrikeIn, 0.05f, 1.2f));
                float miss = attack.StrikeIsLane ? FlatSegmentDistance(then, from, at) : Flat(then - at).magnitude;
                float reach = attack.StrikeReach + hitRadius + 0.8f;
                // For example, a reach of 2, a hit radius of 0.5 and a miss of 1.3 give a reach of
                // 3.3 and a cost of 40 plus 2 times 12, which is 64.
                if (miss < reach) score += 40f + (reach - miss) * 12f;
            }
            foreach (var fly in near)
            {
                if (fly == null || !fly.IsFly || !fly.IsAlive) continue;
                if (fly.IsFlyDashing)
                {
                    // The dash length grows with the fly's current speed relative to its defined
                    // speed, for example 11 m at the base speed.
                    float dash = 11f * fly.Speed / Mathf.Max(0.1f, fly.Definition.speed);
                    Vector3 from = fly.Position;
                    float gap = FlatSegmentDistance(pos + d * (speed * 0.25f), from,
                        from + fly.transform.forward * (dash * 0.8f));
                    float clear = fly.Radius + hitRadius + 0.6f;
                    if (gap < clear) score += (clear - gap) * 25f;
                }
                else if (fly.IsFlyWindingUp && !fly.IsFlySpitting)
                {
                    Vector3 to = Flat(fly.Position - pos);
                    float dist = to.magnitude;
                    if (dist > 0.1f && dist < 8.5f) score += Mathf.Abs(Vector3.Dot(d, to / dist)) * 6f;
                }
            }
            // Treated as one metre below the player's position.
            float feetY = pos.y - 1f;
            foreach (var vomit in FlyVomit.Live)
            {
                if (vomit == null) continue;
                Vector3 at = vomit.transform.position;
                Vector3 v = vomit.Velocity;
                float drop = at.y - feetY;
                // Time to fall to feet height under VomitGravity alone, the positive root of the
                // fall equation. With no vertical speed and a 2.5 m drop this gives 10/20, or 0.5
                // s.
                float land = (v.y + Mathf.Sqrt(Mathf.Max(0f, v.y * v.y + 2f * VomitGravity * drop))) / VomitGravity;
                if (land > 1.5f) continue;
                // Compares where the bot will be with where the vomit lands in the ground plane.
                float miss = Flat(pos + d * (speed * land) - (at + v * land)).magnitude;
                if (miss < 1.8f) score += (1.8f - miss) * 20f;
            }
            // Projectiles are tested against one fixed point 2.5 m ahead, not against a timed
            // position.
            Vector3 ahead = pos + d * 2.5f;
            foreach (var arrow in ArrowProjectile.Live)
            {
                if (arrow == null) continue;
                Vector3 v = arrow.Velocity;
                if (v.sqrMagnitude < 1f) continue;
                Vector3 from = arrow.transform.position;
                // Arrows slower than 1 m/s are skipped; the rest are tested along their next 1.2 s
                // of flight.
                float miss = FlatSegmentDistance(ahead, from, from + v * 1.2f);
                if (miss < 1.8f) score += (1.8f - miss) * 30f;
            }
            foreach (var shot in HostileProjectile.Live)
            {
                if (shot == null) continue;
                Vector3 from = shot.transform.position;
                float miss = FlatSegmentDistance(ahead, from, from + shot.Velocity * 2f);
                if (miss < 1.6f) score += (1.6f - miss) * 25f;
            }
            foreach (var dragon in DragonTarget.Live)
            {
                if (dragon == null) continue;
                float range = 14.5f;
                float dist = Flat(ahead - dragon.transform.position).magnitude;
                // Each metre inside 14.5 m of a dragon costs 18 when it is locked and 8 otherwise.
                if (dist < range) score += (range - dist) * (dragon.Locked ? 18f : 8f);
            }
            // Dodge and own-fire terms run only when AceDodgeSetup found strikes or zones this
            // decision.
            float dodge = aceStrikes.Count > 0 ? AceDodge(pos, d, speed, hitRadius) * G.hazardScale : 0f;
            float fire = aceFires.Count > 0 ? AceOwnFire(pos, d) : 0f;
            aceDodgePart = dodge + fire;
            return ground + score * G.hazardScale + dodge + fire;
        }

        /// <summary>
        /// Reused buffer for the 36 m crowd query.
        /// </summary>
        readonly System.Collections.Generic.List<Enemy> aceFar = new System.Collections.Generic.List<Enemy>();
        readonly float[] aceCrowd = new float[16];
        /// <summary>
        /// Filled in the constructor and read by every direction loop.
        /// </summary>
        readonly Vector3[] dirTable = new Vector3[Dirs];

        // How much of the wider crowd (past 6 m, out to 36 m) lies in each direction,
        // weighted by rank and falling off with distance.
        float[] AceCrowd(Vector3 pos)
        {
            // Each enemy adds to directions within 60 degrees of its bearing, rising linearly from
            // 0 at 60 degrees to 1 when head-on. This is multiplied by its rank over 1 plus 0.08
            // times its distance. A boss 25 m straight ahead adds 3/3, which is 1, and the
            // directions 22.5 degrees either side get 0.85.
            System.Array.Clear(aceCrowd, 0, Dirs);
            EnemyRegistry.Query(pos, 36f, aceFar, true);
            foreach (var e in aceFar)
            {
                if (e == null || e.Dormant) continue;
                Vector3 from = Flat(e.Position - pos);
                float dist = from.magnitude;
                if (dist < 6f) continue;
                Vector3 u = from / dist;
                float bias = (e.IsBoss ? 3f : e.IsElite ? 1.5f : 1f) / (1f + dist * 0.08f);
                for (int k = 0; k < Dirs; k++)
                {
                    float dot = Vector3.Dot(dirTable[k], u);
                    if (dot > 0.5f) aceCrowd[k] += (dot - 0.5f) * 2f * bias;
                }
            }
            return aceCrowd;
        }

        // How much room each of the 16 directions has, 0 closed to 1 open, out to 10 m.
        readonly float[] aceRoom = new float[Dirs];
        /// <summary>
        /// Rays start 0.6 m up. Only steep hits, with a normal y below 0.6, count as walls, so
        /// floors and ramps leave a direction open. A wall 4 m away scores 0.4.
        /// </summary>
        float[] AceRoom(Vector3 pos)
        {
            Vector3 src = pos + Vector3.up * 0.6f;
            for (int k = 0; k < Dirs; k++)
            {
                bool wall = Physics.Raycast(src, dirTable[k], out RaycastHit hit, 10f,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore) && hit.normal.y < 0.6f;
                aceRoom[k] = wall ? hit.distance / 10f : 1f;
            }
            return aceRoom;
        }

        /// <summary>
        /// These counters and OwnFireSeconds are updated only by AceWatch.
        /// </summary>
        public int StrikesAimed { get; private set; }
        public int StrikesLanded { get; private set; }
        public int StrikesDodged { get; private set; }
        public float OwnFireSeconds { get; private set; }

        // Distance from a point to a strike's threatened centre or lane.
        static float StrikeMiss(CampaignAttack a, Vector3 p)
        {
            // A slam is measured from its centre point, a lane from its segment, both in the
            // ground plane.
            if (!a.StrikeIsLane) return Flat(p - a.StrikeAt).magnitude;
            return FlatSegmentDistance(p, a.StrikeFrom, a.StrikeAt);
        }

        // How far along a unit direction the bot clears a strike by the given margin
        // (0.25 m steps out to 7 m; 8 when it can't be cleared).
        static float StrikeExit(CampaignAttack a, Vector3 pos, Vector3 d, float clear)
        {
            // Returns the first 0.25 m step that clears. The value 8 lies beyond any step, so
            // callers can treat it as no way out.
            for (float s = ExitStep; s <= ExitMax; s += ExitStep)
                if (StrikeMiss(a, pos + d * s) >= clear) return s;
            return 8f;
        }

        /// <summary>
        /// Strikes seen aimed at the bot, with their countdown at the previous tick. Entries are
        /// settled as landed or dodged once the countdown stops falling.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<CampaignAttack, Watched> aceWatch
            = new System.Collections.Generic.Dictionary<CampaignAttack, Watched>();
        readonly System.Collections.Generic.List<CampaignAttack> aceWatchDone
            = new System.Collections.Generic.List<CampaignAttack>();

        /// <summary>
        /// FirstIn is the warning when first seen, In the countdown at the last look, Inside
        /// whether the bot was within reach then, and From where the bot stood at first sight.
        /// </summary>
        struct Watched
        {
            public float FirstIn;
            public float In;
            public bool Inside;
            public Vector3 From;
        }

        /// <summary>
        /// Settles watched strikes, rescans live ones, and adds time spent standing in the player's
        /// own hurting zones.
        /// </summary>
        void AceWatch(Player player, float dt)
        {
            Vector3 pos = player.Position;
            float hit = player.HitRadius;
            aceWatchDone.Clear();
            foreach (var kv in aceWatch)
            {
                var a = kv.Key;
                var w = kv.Value;
                // A strike still telegraphing with a countdown that has not risen is still
                // rolling. A gone or restarted strike is settled.
                if (a != null && a.Telegraphing && a.StrikeIn <= w.In + 0.01f) continue; // rolling
                aceWatchDone.Add(a);
                // Only strikes last seen within about one and a half frames of landing are
                // counted. At dt 0.016 that is 0.044 s; an entry last seen at 0.3 s is dropped
                // uncounted.
                if (w.In > dt * 1.5f + 0.02f) continue; // went away before it struck
                if (!w.Inside) { StrikesDodged++; continue; }
                StrikesLanded++;
                var ctrl = player.Controller;
                Debug.Log($"[Dodge] {RunMinutes * 60f:0.0}s {(a != null && a.StrikeIsLane ? "lane" : "slam")} landed: " +
                    $"{w.FirstIn:0.00}s warning, moved {Flat(pos - w.From).magnitude:0.0} m, " +
                    $"{(a != null ? StrikeMiss(a, pos) : 0f):0.0} m from its " +
                    $"{(a != null && a.StrikeIsLane ? "line" : "centre")} (reach {(a != null ? a.StrikeReach + hit : 0f):0.0}), " +
                    $"speed {(ctrl != null ? ctrl.Speed : 0f):0.0}, {EnemiesNear} near (nearest {NearestEnemyDist:0.0} m), " +
                    $"blocked {BlockedSeconds:0.0}s, {goal}{(aceHolding ? " holding a torch" : "")}{(aceAtStation ? " at a station" : "")}" +
                    $": {GoalText}");
            }
            // Removal waits until after the loop, because removing entries while enumerating a
            // Dictionary throws.
            foreach (var a in aceWatchDone) aceWatch.Remove(a);

            aceInStrike = false;
            foreach (var a in CampaignAttack.All)
            {
                if (a == null || !a.Telegraphing) continue;
                if (Mathf.Abs(pos.y - a.StrikeFrom.y) > 3.5f) continue;
                float miss = StrikeMiss(a, pos);
                bool inside = miss < a.StrikeReach + hit;
                // aceInStrike uses the wider margin with dodgeClear, while Inside uses the bare
                // reach.
                if (miss < a.StrikeReach + hit + G.dodgeClear) aceInStrike = true;
                if (aceWatch.TryGetValue(a, out var w))
                {
                    w.In = a.StrikeIn;
                    w.Inside = inside;
                    // Watched is a struct, so the updated copy must be written back.
                    aceWatch[a] = w;
                }
                else if (inside)
                {
                    // A strike enters the watch only if the bot is inside it when it is first
                    // seen.
                    StrikesAimed++;
                    aceWatch[a] = new Watched { FirstIn = a.StrikeIn, In = a.StrikeIn, Inside = true, From = pos };
                }
            }

            Vector3 feet = pos + Vector3.down;
            foreach (var zone in StatusZone.Active)
            {
                if (zone == null || !zone.HurtsPlayer || zone.ZoneKind == StatusZone.Kind.Baptism) continue;
                // Overlapping zones add dt once per tick.
                if (!zone.Contains(feet)) continue;
                OwnFireSeconds += dt;
                break;
            }
        }

        // While a strike threatens, decisions can come faster than the usual 10 Hz.
        bool AceDecideNow => aceInStrike && G.dodgeTick < 0.1f && time - aceDecidedAt >= G.dodgeTick;

        /// <summary>
        /// The time since the last ace decision, capped at 0.1 s. RefreshPickups reads it before
        /// AceDodgeSetup resets aceDecidedAt, so it measures the real gap between decisions.
        /// </summary>
        float AceDecideStep => G.dodgeTick < 0.1f ? Mathf.Clamp(time - aceDecidedAt, 0f, 0.1f) : 0.1f;

        float aceDecidedAt = -10f;
        readonly List<CampaignAttack> aceStrikes = new List<CampaignAttack>();
        readonly List<StatusZone> aceFires = new List<StatusZone>();

        /// <summary>
        /// Runs once per ace decision, before the direction loop. It collects strikes within reach
        /// plus 10 m and own hurting zones within radius plus margin plus 5 m of the feet, and
        /// marks dodging when inside reach plus hit plus dodgeClear.
        /// </summary>
        void AceDodgeSetup(Vector3 pos, float hitRadius)
        {
            aceDecidedAt = time;
            aceStrikes.Clear();
            aceFires.Clear();
            // desired still holds the previous decision's direction here. It is kept as the
            // preferred way only if the bot was dodging before and still is.
            aceDodgeWay = aceDodging ? desired : Vector3.zero; // keep the way it was dodging
            aceDodging = false;
            if (G.slamDodge > 0f)
            {
                foreach (var attack in CampaignAttack.All)
                {
                    if (attack == null || !attack.Telegraphing) continue;
                    if (Mathf.Abs(pos.y - attack.StrikeFrom.y) > 3.5f) continue;
                    float miss = StrikeMiss(attack, pos);
                    if (miss >= attack.StrikeReach + 7f + 3f) continue; // too far to matter
                    aceStrikes.Add(attack);
                    if (miss < attack.StrikeReach + hitRadius + G.dodgeClear) aceDodging = true;
                }
            }
            if (!aceDodging) aceDodgeWay = Vector3.zero;

            if (G.ownFireAvoid > 0f)
            {
                Vector3 feet = pos + Vector3.down;
                foreach (var zone in StatusZone.Active)
                {
                    if (zone == null || !zone.HurtsPlayer || zone.ZoneKind == StatusZone.Kind.Baptism) continue;
                    Vector3 c = zone.transform.position;
                    if (Mathf.Abs(feet.y - c.y) >= 2.5f) continue;
                    if (Flat(feet - c).magnitude < zone.Radius + FireMargin + 5f) aceFires.Add(zone);
                }
            }
        }

        // Cost of a direction against the telegraphed strikes: inside one, how long the
        // way out takes against the time left; outside, whether the step walks into one.
        float AceDodge(Vector3 pos, Vector3 d, float speed, float hitRadius)
        {
            // Consistency term: 0 for the kept way and up to 30 for its opposite.
            float score = aceDodgeWay != Vector3.zero ? 15f * (1f - Vector3.Dot(d, aceDodgeWay)) : 0f;
            foreach (var attack in aceStrikes)
            {
                if (attack == null || !attack.Telegraphing) continue;
                float clear = attack.StrikeReach + hitRadius + G.dodgeClear;
                float left = Mathf.Max(0.05f, attack.StrikeIn);
                if (StrikeMiss(attack, pos) < clear)
                {
                    float exit = StrikeExit(attack, pos, d, clear);
                    // An exit that would pass within 0.3 m of the wall ahead is treated as
                    // blocked.
                    if (exit > wallAt - 0.3f) exit = 8f;
                    float need = exit / speed + G.dodgeReact;
                    // For example, a 2 m exit at 8 m/s with 0.15 s reaction needs 0.4 s. With 0.5
                    // s left that costs 30 times 0.8, which is 24. With 0.3 s left it costs 40,
                    // plus the late charge of 50 plus 6.
                    score += DodgeExit * Mathf.Min(need / left, 3f);
                    if (need > left) score += DodgeLate + DodgeLatePerSecond * Mathf.Min(need - left, 1f);
                }
                else
                {
                    // Steps of 0.5 m from 0.25 m, out to the distance reachable before landing, at
                    // most 7 m. The first step inside costs more the nearer it is: with a reach of
                    // 4, a hit at 0.25 m costs 23.75.
                    float reach = Mathf.Min(speed * left, ExitMax);
                    for (float s = ExitStep; s <= reach; s += 0.5f)
                    {
                        if (StrikeMiss(attack, pos + d * s) < clear)
                        {
                            score += DodgeEnter * (1f - s / (reach + 1f));
                            break;
                        }
                    }
                }
            }
            return score * G.slamDodge;
        }

        // Cost of a direction against the player's own hurting zones: the way out when
        // standing in one, and the steps ahead that would enter one.
        float AceOwnFire(Vector3 pos, Vector3 d)
        {
            // Inside a zone, the cost is the distance along d to the circle's edge. For a 3 m
            // radius, standing 1 m from the centre, moving outward costs 2 m and moving inward
            // costs 4 m, each times FireExit. Each lookahead step inside also adds FireStep, less
            // for farther steps.
            float score = 0f;
            Vector3 feet = pos + Vector3.down;
            foreach (var zone in aceFires)
            {
                if (zone == null || !zone.isActiveAndEnabled) continue;
                Vector3 off = Flat(feet - zone.transform.position);
                float radius = zone.Radius + FireMargin;
                float along = Vector3.Dot(off, d);
                float inside = off.sqrMagnitude - radius * radius;
                if (inside < 0f) score += FireExit * (Mathf.Sqrt(along * along - inside) - along);
                for (int k = 0; k < FireLook.Length; k++)
                    if ((off + d * FireLook[k]).sqrMagnitude < radius * radius) score += FireStep * (1f - 0.2f * k);
            }
            return score * G.ownFireAvoid;
        }

        /// <summary>
        /// routeTime and routeTarget record when and toward what the field was last filled.
        /// </summary>
        float routeTime = -10f;
        Vector3 routeTarget;
        /// <summary>
        /// Merges the hostile-floor mask with cells around each own hurting zone, on layers within
        /// 2.5 m of the zone's height. Cells are indexed by column times layers plus layer.
        /// </summary>
        bool[] AceRouteAvoid(CampaignNavigation nav, Vector3 pos)
        {
            var hostile = AceAvoidMask(nav);
            if (G.ownFireAvoid <= 0f) return hostile;

            int layers = nav.MapLayers;
            int cells = nav.MapWidth * nav.MapDepth * layers;
            bool any = false;
            foreach (var zone in StatusZone.Active)
            {
                if (zone == null || !zone.HurtsPlayer || zone.ZoneKind == StatusZone.Kind.Baptism) continue;
                if (!any)
                {
                    if (aceFireMask == null || aceFireMask.Length != cells) aceFireMask = new bool[cells];
                    // The hostile mask is copied in first so both apply; when its size does not
                    // match, the buffer starts clear.
                    if (hostile != null && hostile.Length == cells) System.Array.Copy(hostile, aceFireMask, cells);
                    else System.Array.Clear(aceFireMask, 0, cells);
                    any = true;
                }
                // The cell size comes from the map width, so square cells are assumed in z.
                float cell = nav.MapBounds.width / Mathf.Max(1, nav.MapWidth);
                Vector3 c = zone.transform.position;
                float keep = zone.Radius + cell * FireMargin;
                // The margin is a fraction of a cell. For a 3 m radius and 2 m cells, keep is 3.8
                // and span is 2, and the circle test leaves the 3 by 3 block around the centre.
                int span = Mathf.CeilToInt(keep / cell);
                int here = nav.MapColumn(pos);
                for (int i = -span; i <= span; i++)
                    for (int j = -span; j <= span; j++)
                    {
                        if ((i * i + j * j) * cell * cell > keep * keep) continue; // circle, not square
                        int cx = nav.MapColumn(c + new Vector3(i * cell, 0f, j * cell));
                        // A negative column lies off the map. The player's own column stays open
                        // so the route can start.
                        if (cx < 0 || cx == here) continue;
                        for (int rr = 0; rr < layers; rr++)
                            if (nav.MapWalkable(cx, rr)
                                && Mathf.Abs(nav.MapHeight(cx, rr) - c.y) < 2.5f)
                                aceFireMask[cx * layers + rr] = true;
                    }
            }
            // With no qualifying zone, the hostile mask, possibly null, is returned unchanged.
            return any ? aceFireMask : hostile;
        }

        // Distance from point p to segment a-b in the ground plane.
        static float FlatSegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            // Projects onto the segment and clamps to its ends. A segment shorter than 0.01 m is
            // treated as the point a.
            Vector3 ab = Flat(b - a);
            Vector3 ap = Flat(p - a);
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0.0001f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / len2) : 0f;
            return (ap - ab * t).magnitude;
        }

        // Lab runs: a single target to hit, or a spot to hold.
        public Enemy LabTarget { get; set; }
        /// <summary>
        /// LabTarget, LabStandoff and LabHold are set from outside. LabGoal gives them precedence
        /// over every stage goal.
        /// </summary>
        public float LabStandoff { get; set; }
        public Vector3? LabHold { get; set; }
        public bool InLab => LabTarget != null || LabHold.HasValue;
        public float BossStandoff => Standoff + 3f;
        /// <summary>
        /// The distance beyond which a Boss goal pulls toward goalPos: the lab standoff plus the
        /// target's radius plus 2 m, otherwise 45 m.
        /// </summary>
        float BossPullFrom => LabTarget != null ? LabStandoff + LabTarget.Radius + 2f : 45f;

        /// <summary>
        /// Returns true when it set the goal, which makes ChooseGoal stop there.
        /// </summary>
        bool LabGoal(Vector3 pos)
        {
            if (LabTarget != null)
            {
                if (!LabTarget.IsAlive)
                {
                    goal = Goal.Open;
                    GoalText = "lab: target down";
                    return true;
                }
                // Aiming at a lab target sets Boss, so Decide uses LabStandoff as the standoff.
                goal = Goal.Boss;
                goalPos = LabTarget.Position;
                GoalText = $"lab: hit the {LabTarget.Definition.name} (standoff {LabStandoff:0.#} m)";
                return true;
            }
            if (LabHold.HasValue)
            {
                Vector3 hold = LabHold.Value;
                goal = Goal.Farm;
                goalPos = hold;
                hasRegion = true;
                regionMinX = hold.x - LabHoldHalf;
                regionMaxX = hold.x + LabHoldHalf;
                regionMinZ = hold.z - LabHoldHalf;
                regionMaxZ = hold.z + LabHoldHalf;
                GoalText = "lab: hold the ground against the horde";
                return true;
            }
            return false;
        }

        // The chart's attempts drift-guard: a pickup that stays out of reach gets ignored.
        readonly Dictionary<Pickup, float> pickupTries = new Dictionary<Pickup, float>();
        /// <summary>
        /// pickupTries holds the decision seconds each pickup has spent within 12 m. A pickup moved
        /// into ignoredPickups stays there for the brain's lifetime.
        /// </summary>
        readonly HashSet<Pickup> ignoredPickups = new HashSet<Pickup>();

        /// <summary>
        /// Measures nearby enemies, picks and possibly overrides the goal, prepares the ace terms,
        /// scores the 16 directions, and then applies the escape override, heading smoothing and
        /// the panic test. Each step needs the state set by the one before.
        /// </summary>
        void Decide(Player player, GameManager gm, Vector3 pos)
        {
            EnemyRegistry.Query(pos, 20f, near, true);
            NearestEnemyDist = 999f;
            EnemiesNear = 0;
            Vector3 nearestPos = pos;
            foreach (var e in near)
            {
                // Dormant enemies count toward neither the nearest distance nor EnemiesNear.
                if (e.Dormant) continue;
                // Edge distance, which goes negative when the bot overlaps an enemy.
                float dist = Flat(e.Position - pos).magnitude - e.Radius;
                if (dist < NearestEnemyDist)
                {
                    NearestEnemyDist = dist;
                    nearestPos = e.Position;
                }
                if (dist < 8f) EnemiesNear++;
            }

            ChooseGoal(gm, pos);
            RefreshPickups(player, pos);
            float hp = player.Health.Max > 0f ? player.Health.Current / player.Health.Max : 1f;
            if (ace && !InLab) AceGoal(player, gm, pos, hp);

            bool rushing = goal == Goal.Advance || goal == Goal.Portal;
            // While rushing, non-ace threat is scaled by 0.45. The ace uses rushDanger unless
            // health is below 60%.
            float dangerScale = rushing ? (ace ? (hp < 0.6f ? 1f : G.rushDanger) : 0.45f) : 1f;
            float standoff = goal == Goal.Boss
                ? (LabTarget != null ? LabStandoff : Standoff + (ace ? G.bossStandoff : 3f))
                : Standoff;
            // Hurt bots keep farther back: with hurtBelow 0.5, health 0.3 and hurtBerth 10, the
            // standoff grows by 2 m.
            if (ace && hp < G.hurtBelow) standoff += (G.hurtBelow - hp) * G.hurtBerth;
            float hitRadius = player.HitRadius;
            float runSpeed = ace ? AceRunSpeed(player) : 0f;
            bool groundNear = ace && AceHazardsNear(pos);
            // This must run before the loop, since AceHazard reads the strike and zone lists it
            // fills.
            if (ace) AceDodgeSetup(pos, player.HitRadius);

            Vector3 toGoal = Flat(goalPos - pos);
            // Open and Farm goals leave goalPos at the player, so goalDir is zero for them.
            Vector3 goalDir = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : Vector3.zero;
            if (routed) goalDir = RouteDirection(pos, goalDir);
            Vector3 toEnemy = Flat(nearestPos - pos);
            Vector3 enemyDir = toEnemy.sqrMagnitude > 0.01f ? toEnemy.normalized : Vector3.zero;

            float gemWeight = ace ? G.gemWeight : cfg.Style == "brawl" ? 7f : 5f;
            float gemCap = ace ? G.gemCap : float.MaxValue;
            // Beyond gemSafeDist from the nearest enemy, both gem weight and cap are multiplied.
            if (ace && NearestEnemyDist > G.gemSafeDist)
            {
                gemWeight *= G.gemSafeBoost;
                gemCap *= G.gemSafeBoost;
            }
            float[] crowd = ace && G.crowdAvoid > 0f ? AceCrowd(pos) : null;
            float[] room = ace && G.roomPull > 0f ? AceRoom(pos) : null;

            float bestScore = float.NegativeInfinity;
            float bestDodge = 0f;
            int best = 0;
            bool bestJump = false;
            for (int k = 0; k < Dirs; k++)
            {
                Vector3 dir = dirTable[k];
                float score = 0f;

                // Safety veto: no floor or a long drop ahead.
                float edgeFear = ace ? G.edgeFear : 1f;
                // Checks 3 m and 7 m out: no floor costs 120 and 60, a drop over 3.5 m or 4.5 m
                // costs 50 and 25. For the ace every figure is scaled by edgeFear.
                if (!World.TryGround(pos + dir * 3f, pos.y, out float nearY)) score -= 120f * edgeFear;
                else if (pos.y - nearY > 3.5f) score -= 50f * edgeFear;
                if (!World.TryGround(pos + dir * 7f, pos.y, out float farY)) score -= 60f * edgeFear;
                else if (pos.y - farY > 4.5f) score -= 25f * edgeFear;

                // This also sets wallAt for this direction, which AceHazard reads below.
                score -= ObstaclePenalty(pos, dir, out bool jumpable);

                if (hasRegion)
                {
                    // The point 6 m ahead is charged 3 per metre it lies outside the box on each
                    // axis. With the box ending at x=10, a point at x=14 costs 12.
                    Vector3 at = pos + dir * 6f;
                    float outside = Mathf.Max(0f, regionMinX - at.x) + Mathf.Max(0f, at.x - regionMaxX)
                                  + Mathf.Max(0f, regionMinZ - at.z) + Mathf.Max(0f, at.z - regionMaxZ);
                    score -= outside * 3f;
                }
                if (!World.InBounds(pos + dir * 5f, 3f)) score -= 40f;

                float threat = 0f;
                if (ace) threat = AceThreat(pos, dir, runSpeed, standoff, hitRadius);
                else
                {
                    // The enemy is assumed to close 0.7 s of its speed straight at the bot, and is
                    // compared with a point 4 m ahead. Contact costs 30; a gap inside the standoff
                    // costs up to 10, quadratically.
                    Vector3 ahead = pos + dir * 4f;
                    foreach (var e in near)
                    {
                        Vector3 away = Flat(pos - e.Position);
                        Vector3 predicted = e.Position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero) * (e.Speed * 0.7f);
                        float gap = Flat(ahead - predicted).magnitude - e.Radius - hitRadius - 0.6f;
                        float weight = (e.IsBoss ? 2.5f : e.IsElite ? 1.8f : 1f) * Mathf.Clamp(e.Damage / 10f, 0.6f, 3f);
                        if (gap < 0f) threat += 30f * weight;
                        else if (gap < standoff)
                        {
                            float t = (standoff - gap) / standoff;
                            threat += 10f * t * t * weight;
                        }
                    }
                }
                score -= threat * dangerScale;
                // Hazards are not reduced by dangerScale while rushing.
                if (ace) score -= AceHazard(pos, dir, runSpeed, hitRadius, groundNear);
                if (crowd != null) score -= G.crowdAvoid * crowd[k];
                if (room != null) score += G.roomPull * room[k];

                // Close in on enemies that are too far away to fight.
                if (NearestEnemyDist < 900f && NearestEnemyDist > standoff + 3f && goal != Goal.Portal)
                {
                    // This pull applies only beyond standoff plus 3 m and reaches full strength 8
                    // m further out. With a standoff of 4 and the nearest enemy at 11 m it is
                    // half, and it is cut to 30% while rushing or on an errand.
                    float pull = Mathf.Clamp01((NearestEnemyDist - standoff - 3f) / 8f) * (ace ? G.engagePull : 8f);
                    score += Vector3.Dot(dir, enemyDir) * pull * (rushing || goal == Goal.Errand ? 0.3f : 1f);
                }

                // Only rushing, errand and distant-boss goals pull toward goalDir; Farm and Open
                // rely on the region box and other terms.
                if (rushing) score += Vector3.Dot(dir, goalDir) * (ace ? G.goalPull : 16f);
                else if (goal == Goal.Errand) score += Vector3.Dot(dir, goalDir) * G.errandPull;
                else if (goal == Goal.Boss && goalPos != Vector3.zero && toGoal.magnitude > BossPullFrom)
                    score += Vector3.Dot(dir, goalDir) * 10f;

                // Heading for the portal ignores gems and pickups.
                if (goal != Goal.Portal)
                {
                    float gems = 0f;
                    foreach (var gem in XpGem.Active)
                    {
                        Vector3 to = Flat(gem.transform.position - pos);
                        float dist = to.magnitude;
                        if (dist > 22f || dist < 0.01f) continue;
                        // Only gems in the forward half count. A gem 10 m straight ahead with
                        // weight 5 adds 5/2.2, about 2.3, and the sum is capped at gemCap.
                        gems += Mathf.Max(0f, Vector3.Dot(dir, to / dist)) * gemWeight / (1f + dist * 0.12f);
                    }
                    score += Mathf.Min(gems, gemCap);

                    foreach (var p in pickups)
                    {
                        if (p == null || ignoredPickups.Contains(p)) continue;
                        // Nukes are left alone in lab runs.
                        if (InLab && p.Kind == PickupKind.Nuke) continue;
                        Vector3 to = Flat(p.transform.position - pos);
                        float dist = to.magnitude;
                        if (dist < 0.01f || dist > 90f) continue;
                        float pull;
                        // Hearts pull nothing at full health, strongly below 60%, and weakly in
                        // between.
                        if (p.Kind == PickupKind.Health)
                            pull = hp >= 1f ? 0f : hp < 0.6f ? (ace ? G.heartPull : 14f) : (ace ? G.heartPullHigh : 2f);
                        else
                            pull = ace ? G.pickupPull : 4f;
                        // Falloff is gentler than for gems: a pickup 25 m straight ahead with pull
                        // 4 adds 2.
                        score += Mathf.Max(0f, Vector3.Dot(dir, to / dist)) * pull / (1f + dist * 0.04f);
                    }
                }

                score += Vector3.Dot(dir, lastDir) * (ace ? G.inertia : 3f);
                // Tie-breaking noise: 0 to 0.2 for the ace, and 0 to 0.5 plus 4 times Chaos for
                // others.
                score += (float)rng.NextDouble() * (ace ? 0.2f : 0.5f + cfg.Chaos * 4f);

                // Strict comparison, so on equal scores the lower index wins.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = k;
                    bestJump = jumpable;
                    bestDodge = ace ? aceDodgePart : 0f;
                }
            }

            desired = dirTable[best];
            wantJump = bestJump;
            // An active escape overrides the scoring and always asks to jump.
            if (time < escapeUntil)
            {
                desired = escapeDir;
                wantJump = true;
            }
            // A half blend toward the new direction. When opposite directions cancel, it snaps to
            // desired.
            lastDir = Vector3.Lerp(lastDir, desired, 0.5f);
            if (lastDir.sqrMagnitude < 0.01f) lastDir = desired;
            lastDir.Normalize();

            // The winner's dodge part is added back, so a score low only from dodging costs does
            // not raise panic. Extras uses panic and clears it.
            if (bestScore + bestDodge < (ace ? G.panicScore : -60f)
                && NearestEnemyDist < (ace ? G.panicNear : 3f))
                panic = true;
        }

        // A low obstacle can be jumped; a wall costs more the closer it is.
        float ObstaclePenalty(Vector3 pos, Vector3 d, out bool jumpable)
        {
            // Two 3.5 m sphere casts run, at body height and 1.7 m higher. A low hit facing upward
            // is a slope and costs nothing. A low hit alone is a step, costing 3 per metre of
            // closeness and jumpable within 2.2 m. Hits at both heights are a wall costing 14 per
            // metre, so a wall at 1.5 m costs 28.
            jumpable = false;
            wallAt = float.MaxValue;
            if (!Physics.SphereCast(pos, 0.45f, d, out RaycastHit low, 3.5f,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
                return 0f;
            if (low.normal.y > 0.6f) return 0f;
            if (!Physics.SphereCast(pos + Vector3.up * 1.7f, 0.45f, d, out RaycastHit high, 3.5f,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            {
                jumpable = low.distance < 2.2f;
                return (3.5f - low.distance) * 3f;
            }
            wallAt = low.distance;
            return (3.5f - low.distance) * 14f;
        }

        /// <summary>
        /// Resets region, route and goalPos every decision, so each goal must set whatever it
        /// needs.
        /// </summary>
        void ChooseGoal(GameManager gm, Vector3 pos)
        {
            hasRegion = false;
            routed = false;
            goalPos = pos;
            if (LabGoal(pos)) return;

            var director = StageDirector.Current;
            if (director == null || director.zones.Count == 0)
            {
                goal = Goal.Open;
                GoalText = "open field: kite and collect";
                return;
            }
            if (director is OpenStageDirector open)
            {
                ChooseOpenGoal(open, gm, pos);
                return;
            }

            // The current zone is the unlocked one, clamped into the zone list.
            int index = Mathf.Clamp(director.UnlockedZone, 0, director.zones.Count - 1);
            StageDirector.Zone zone = director.zones[index];
            // The zone is still sealed. Just past a gate, the bot first advances into the zone;
            // then it farms a box spanning the zone's width.
            if (zone.killQuota > 0)
            {
                if (index > 0 && pos.z < zone.startZ + 8f)
                {
                    goal = Goal.Advance;
                    goalPos = GateWaypoint(zone.startZ, pos);
                    GoalText = "advance into " + zone.name;
                    return;
                }
                goal = Goal.Farm;
                hasRegion = true;
                // Without a bot width, the farm box keeps 8 m off each side.
                float half = zone.botHalfWidth > 0f ? zone.botHalfWidth : zone.halfWidth - 8f;
                regionMinX = -half;
                regionMaxX = half;
                // The box starts 6 m into the first zone or 10 m into later ones, and stops 14 m
                // before the zone's end.
                regionMinZ = zone.startZ + (index == 0 ? 6f : 10f);
                regionMaxZ = zone.endZ - 14f;
                GoalText = "farm the seal in " + zone.name;
                return;
            }

            // With the quota met, goals are taken in this order: a live boss, an active portal, a
            // spawned boss still rising, then the ritual circle 3 m past the boss trigger on x=0.
            Enemy boss = gm.Boss;
            if (boss != null && boss.IsAlive)
            {
                goal = Goal.Boss;
                goalPos = director.bossPoint;
                GoalText = "fight the boss";
                return;
            }
            if (director.portal != null && director.portal.IsActive)
            {
                goal = Goal.Portal;
                goalPos = director.portal.transform.position;
                GoalText = "enter the portal";
                return;
            }
            if (gm.BossSpawned)
            {
                goal = Goal.Boss;
                goalPos = director.bossPoint;
                GoalText = "boss is rising";
                return;
            }
            goal = Goal.Advance;
            goalPos = pos.z < zone.startZ + 8f && index > 0
                ? GateWaypoint(zone.startZ, pos)
                : new Vector3(0f, pos.y, director.bossTriggerZ + 3f);
            GoalText = "approach the ritual circle";
        }

        // Line up on the gate's centre before going through it.
        static Vector3 GateWaypoint(float gateZ, Vector3 pos)
        {
            // Far before the gate and more than 3 m off centre, the waypoint is 10 m before the
            // gate on x=0; otherwise it is 14 m past the gate. From (5, y, 40) with the gate at 50
            // it aims at (0, y, 40).
            if (pos.z < gateZ - 6f && Mathf.Abs(pos.x) > 3f)
                return new Vector3(0f, pos.y, gateZ - 10f);
            return new Vector3(0f, pos.y, gateZ + 14f);
        }

        /// <summary>
        /// Open-stage priority: the ace grows first, then wardens, then seals, then the boss,
        /// portal and gate. Every branch except growing uses the route.
        /// </summary>
        void ChooseOpenGoal(OpenStageDirector d, GameManager gm, Vector3 pos)
        {
            int level = Player.Instance != null ? Player.Instance.Experience.Level : 0;
            var warden = d.NearestWarden(pos);
            // Growing leaves the goal at Farm with no region and no route, so no goal term pulls.
            if (ace && level < G.huntFromLevel && (warden != null || d.SealsRemaining > 0))
            {
                goal = Goal.Farm;
                GoalText = $"grow before hunting (Lv {level} of {G.huntFromLevel:0})";
                return;
            }
            if (warden != null)
            {
                routed = true;
                goal = Goal.Advance;
                // An awake warden is chased at its enemy; a sleeping one at its post.
                goalPos = warden.Awake ? warden.enemy.Position : warden.post;
                GoalText = "slay " + warden.name + " (" + warden.where + ")";
                return;
            }

            if (d.SealsRemaining > 0)
            {
                OpenStageDirector.Seal seal = null;
                float bestRank = float.MaxValue;
                int zone = d.ZoneIndexAt(pos);
                foreach (var s in d.seals)
                {
                    if (s.broken) continue;
                    // Any unbroken seal in the current zone ranks -1, beating every distance; the
                    // first such seal listed wins.
                    float rank = s.zone == zone ? -1f : (s.point - pos).sqrMagnitude;
                    if (rank < bestRank) { bestRank = rank; seal = s; }
                }
                routed = true;
                if (zone != seal.zone)
                {
                    goal = Goal.Advance;
                    goalPos = seal.point;
                    GoalText = "head for " + seal.where;
                    return;
                }

                Enemy marked = null;
                float markedDist = float.MaxValue;
                // The nearest living required enemy becomes the target.
                foreach (var e in seal.required)
                {
                    if (e == null || !e.IsAlive) continue;
                    float dist = (e.Position - pos).sqrMagnitude;
                    if (dist < markedDist) { markedDist = dist; marked = e; }
                }
                if (marked != null)
                {
                    goal = Goal.Advance;
                    goalPos = marked.Position;
                    GoalText = "attack the marked " + marked.Definition.name + " (" + seal.name + ")";
                    return;
                }
                // An event still at its default status is woken by going to its wake point.
                if (seal.evt != null && seal.evt.Status == default)
                {
                    goal = Goal.Advance;
                    goalPos = seal.evt.wakePoint;
                    GoalText = "wake " + seal.name;
                    return;
                }

                // Otherwise the bot farms the first volume of the seal's zone, inset 6 m.
                goal = Goal.Farm;
                Bounds[] volumes = d.zones[seal.zone].volumes;
                if (volumes != null && volumes.Length != 0)
                {
                    hasRegion = true;
                    regionMinX = volumes[0].min.x + 6f;
                    regionMaxX = volumes[0].max.x - 6f;
                    regionMinZ = volumes[0].min.z + 6f;
                    regionMaxZ = volumes[0].max.z - 6f;
                }
                GoalText = "farm " + seal.name;
                return;
            }

            // Set here for the boss, portal and gate goals; the level check below turns it back
            // off.
            routed = true;
            Enemy boss = gm.Boss;
            if (boss != null && boss.IsAlive)
            {
                goal = Goal.Boss;
                goalPos = d.bossPoint;
                GoalText = "fight the boss";
                return;
            }
            if (d.portal != null && d.portal.IsActive)
            {
                goal = Goal.Portal;
                goalPos = d.portal.transform.position;
                GoalText = "enter the portal";
                return;
            }
            if (gm.BossSpawned)
            {
                goal = Goal.Boss;
                goalPos = d.bossPoint;
                GoalText = "boss is rising";
                return;
            }
            if (ace && level < G.bossFromLevel)
            {
                routed = false;
                goal = Goal.Farm;
                GoalText = $"grow before calling the boss (Lv {level} of {G.bossFromLevel:0})";
                return;
            }
            goal = Goal.Advance;
            goalPos = new Vector3(d.bossPoint.x, d.bossPoint.y, d.bossTriggerZ + 3f);
            GoalText = "make for the Demon Gate";
        }

        // Follows the navigation field toward the goal, refilled every 2 s or when the
        // goal moves by more than 6 m.
        Vector3 RouteDirection(Vector3 pos, Vector3 straight)
        {
            // The field is refilled when the navigation changes, after 2 s, or when the goal moves
            // more than 6 m (36 is 6 squared). A new field array is made only for a new
            // navigation.
            var nav = CampaignNavigation.Current;
            if (nav == null) return straight;
            if (!ReferenceEquals(routeNav, nav) || time - routeTime > 2f || (goalPos - routeTarget).sqrMagnitude > 36f)
            {
                if (!ReferenceEquals(routeNav, nav))
                {
                    route = nav.NewField();
                    routeNav = nav;
                }
                routeTarget = goalPos;
                routeTime = time;
                // Only the ace passes an avoid mask.
                bool[] avoid = ace ? AceRouteAvoid(nav, pos) : null;
                routeValid = nav.Fill(goalPos, route, true, avoid);
                // Standing inside avoided ground leaves no route: fill without the mask.
                if (avoid != null && routeValid && nav.FieldDistance(route, pos) < 0)
                    routeValid = nav.Fill(goalPos, route, true, null);
            }
            // With no route the bot follows the straight direction.
            if (!routeValid) return straight;
            return nav.Direction(route, pos, straight);
        }

        /// <summary>
        /// The snapshot and the try counters advance by decision time, not frame time. A pickup
        /// within 12 m (144 is 12 squared) for more than 12 decision seconds is ignored and
        /// reported. Health pickups accrue nothing at full health.
        /// </summary>
        void RefreshPickups(Player player, Vector3 pos)
        {
            float step = ace ? AceDecideStep : 0.1f;
            pickupRefresh -= step;
            if (pickupRefresh <= 0f)
            {
                pickupRefresh = 0.5f;
                pickups = UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None);
            }
            bool full = player.Health.Current >= player.Health.Max;
            foreach (var p in pickups)
            {
                if (p == null || ignoredPickups.Contains(p)) continue;
                if (full && p.Kind == PickupKind.Health) continue;
                if ((p.transform.position - pos).sqrMagnitude > 144f) continue;
                pickupTries.TryGetValue(p, out float tries);
                tries += step;
                pickupTries[p] = tries;
                if (tries > 12f)
                {
                    ignoredPickups.Add(p);
                    PickupGivenUp?.Invoke(p, p.transform.position);
                }
            }
        }

        /// <summary>
        /// Projects desired onto the camera's flat right and forward, so the stick is
        /// camera-relative. With the camera facing +x, desired +x becomes Move (0, 1). Without a
        /// ThirdPersonCamera, world axes are used.
        /// </summary>
        void ApplyMovement(Player player)
        {
            Camera cam = Camera.main;
            ThirdPersonCamera view = cam != null ? cam.GetComponent<ThirdPersonCamera>() : null;
            Vector3 forward = view != null ? view.FlatForward : Vector3.forward;
            Vector3 right = view != null ? view.FlatRight : Vector3.right;
            BotInput.Move = Vector2.ClampMagnitude(
                new Vector2(Vector3.Dot(desired, right), Vector3.Dot(desired, forward)), 1f);
        }

        /// <summary>
        /// Presses jump, slide, ability and interact from this tick's state. Chaos terms are
        /// per-second rates scaled by dt, so with Chaos 1 and dt 0.02 a chaos jump has a 0.003
        /// chance per tick.
        /// </summary>
        void Extras(float dt, Player player)
        {
            PlayerController controller = player.Controller;
            bool chaosJump = rng.NextDouble() < cfg.Chaos * 0.15 * dt;
            // A wanted jump needs the ground and 0.5 s since the last jump. A chaos jump needs
            // neither the ground nor more than 0.3 s.
            if (controller != null
                && (wantJump && controller.IsGrounded && time - lastJump > 0.5f || chaosJump && time - lastJump > 0.3f))
            {
                BotInput.JumpPressed = true;
                lastJump = time;
            }
            // A random 0.7 s slide happens only while grounded and moving faster than 5.
            if (controller != null && controller.IsGrounded && controller.Speed > 5f
                && rng.NextDouble() < cfg.Chaos * 0.08 * dt)
                slideUntil = time + 0.7f;
            BotInput.SlideHeld = time < slideUntil;

            abilityTimer -= dt;
            CharacterKit kit = player.Kit;
            if (kit != null && kit.CanUseAbility && abilityTimer <= 0f)
            {
                // Swarmed means enough enemies within 8 m with the nearest close.
                bool swarmed = ace
                    ? EnemiesNear >= G.swarmCount && NearestEnemyDist < G.swarmNear
                    : EnemiesNear >= 5 && NearestEnemyDist < 3.5f;
                bool danger = panic || swarmed || ace && AceInDanger(player);
                // Advancing, or travelling to an errand without holding, triggers the ability at
                // random as a per-second rate.
                bool rush = (goal == Goal.Advance || ace && goal == Goal.Errand && !aceHolding)
                            && rng.NextDouble() < (ace ? G.rushAbility : 0.6f) * dt;
                bool chaos = rng.NextDouble() < cfg.Chaos * 0.2 * dt;
                if (danger | rush | chaos)
                {
                    BotInput.AbilityPressed = true;
                    abilityTimer = 0.6f;
                }
            }
            // panic lasts only until this tick's ability check.
            panic = false;
            if (ace) AceInteract(player);
        }

        // Every 0.5 s: if the bot wants to move but barely does, count it as blocked and,
        // after 2.5 s, run off to one side for a while.
        void TrackStuck(float dt, Player player, Vector3 pos)
        {
            // Every 0.5 s, a push of more than half stick that moves under 0.6 m while not dashing
            // adds 0.5 s of blocking; a free sample removes 1 s. Five blocked samples in a row
            // reach 2.5 s. That starts a 1.5 s escape if none is running, and records what is in
            // front for diagnostics.
            stuckClock += dt;
            if (stuckClock < 0.5f) return;
            // The clock is zeroed rather than carried over, so samples are at least 0.5 s apart.
            stuckClock = 0f;
            float moved = Flat(pos - lastSamplePos).magnitude;
            lastSamplePos = pos;
            PlayerController controller = player.Controller;
            if (BotInput.Move.sqrMagnitude > 0.25f && controller != null && !controller.IsDashing && moved < 0.6f)
                blockedAccum += 0.5f;
            else
                blockedAccum = Mathf.Max(0f, blockedAccum - 1f);
            BlockedSeconds = blockedAccum;

            if (blockedAccum >= 2.5f && time >= escapeUntil)
            {
                if (Physics.Raycast(pos, lastDir, out RaycastHit hit, 3f,
                        ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
                {
                    Transform blocker = hit.collider.transform;
                    BlockerName = blocker.parent != null ? blocker.parent.name + "/" + blocker.name : blocker.name;
                    BlockedAt = pos;
                }
                else
                {
                    BlockerName = "(nothing in front: pinned or in a crevice)";
                    BlockedAt = pos;
                }
                // Turns 90 to 180 degrees to a random side. Draws of 0.3 and then 0.5 give -135
                // degrees.
                float turn = (rng.NextDouble() < 0.5 ? -1f : 1f) * (90f + (float)rng.NextDouble() * 90f);
                escapeDir = Quaternion.Euler(0f, turn, 0f) * lastDir;
                escapeUntil = time + 1.5f;
            }
        }

        /// <summary>
        /// The ace policy hands off to AceDraft with run minutes. Other policies add up to 0.5 of
        /// noise, so only options scoring within 0.5 of each other can swap. An empty list returns
        /// 0.
        /// </summary>
        public int PickUpgrade(IList<UpgradeOption> options, string policy)
        {
            if (policy == "ace") return AceDraft.Pick(options, RunMinutes);
            int best = 0;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < options.Count; i++)
            {
                float score = ScoreOption(options[i], policy) + (float)rng.NextDouble() * 0.5f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        static float ScoreOption(UpgradeOption o, string policy)
        {
            // Everything is judged from the title text and the label. An unknown policy scores
            // every option 0, leaving the pick to noise.
            string title = o.Title ?? "";
            bool isNew = title.StartsWith("NEW:");
            bool levelUp = title.Contains(" Lv ");
            bool perk = !string.IsNullOrEmpty(o.Label);
            // Rarity is used as its enum's integer value.
            float rarity = (int)o.Rarity;
            switch (policy)
            {
                case "weapons":
                    if (isNew) return 10f;
                    if (levelUp) return 8f;
                    return perk ? 5f : rarity;
                case "perks":
                    if (perk) return 10f;
                    if (isNew) return 7f;
                    if (levelUp) return 6f;
                    return rarity;
                case "tank":
                    if (HasAny(title, "Ox", "Leech", "Iron", "Hare")) return 9f + rarity;
                    if (levelUp) return 5f;
                    if (isNew) return 4f;
                    return perk ? 3f : rarity * 0.5f;
                case "glass":
                    if (HasAny(title, "Wrath", "Frenzy", "Maw", "Legion", "Viper", "Gale")) return 9f + rarity;
                    if (levelUp) return 6f;
                    if (isNew) return 5f;
                    return perk ? 4f : rarity * 0.5f;
                case "rarity":
                    return rarity * 3f + (levelUp ? 1f : 0f);
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Case-sensitive substring match; true on the first word found.
        /// </summary>
        static bool HasAny(string text, params string[] words)
        {
            foreach (var word in words)
                if (text.Contains(word)) return true;
            return false;
        }

        /// <summary>
        /// v is a struct copy, so the caller's vector keeps its y.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
