/*
 * Tracks the castle's optional room objectives and runs them each frame, from marking rooms found
 * and ticking them to picking the nearest one in reach and firing its interaction when the
 * interact input is pressed. The instance registers itself as Current on Awake and subscribes to
 * enemy kill and hit events, handing them to trials and brood nests. Wave courts spawn enemies
 * only where this process is not a coop client. Keys, burned nests and cache payouts are kept
 * here, and burned nests cut the final boss's max health once it has spawned. Networked room
 * actions leave through Net and arrive through ApplyNet and HostRequest, identified by room index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The castle's optional rooms: wave courts, trials, brood nests, keys and caches.
    /// </summary>
    public sealed class CastleRooms : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a
        /// replacement that woke first is not wiped.
        /// </summary>
        public static CastleRooms Current { get; private set; }
        public readonly List<RoomObjective> rooms = new List<RoomObjective>();
        private static readonly List<RoomObjective> none = new List<RoomObjective>();
        /// <summary>
        /// With no instance this returns one shared empty list, so callers can iterate without a
        /// null check, but anything added to it would show up for every later caller.
        /// </summary>
        public static List<RoomObjective> All => Current == null ? none : Current.rooms;

        public static TrialRoom RunningTrial => Current == null ? null : Current.Trial;

        public OpenStageDirector Director { get; private set; }
        public TrialRoom Trial { get; internal set; }

        /// <summary>
        /// Action codes sent with a room index through Net and received by ApplyNet.
        /// </summary>
        public const int NetDone = 0, NetBegin = 1, NetLapse = 2;

        public readonly List<CastleCourt> courts = new List<CastleCourt>();
        /// <summary>
        /// HasKey and KeyLine index this by the CastleKey value, so each key must cast to 0 or 1.
        /// </summary>
        private readonly bool[] keys = new bool[2];
        public bool HasKey(CastleKey k) => keys[(int)k];
        public static string KeyName(CastleKey k) => k == CastleKey.IronRing ? "Iron Ring" : "King's Signet";
        public static string KeySource(CastleKey k) => k == CastleKey.IronRing
                                                          ? "the Gaoler carries it"
                                                          : "it's on the dead king's hand";

        public int NestCount { get; private set; }
        public int Burned { get; private set; }
        public static float NestShare = 0.08f;            // the boss loses this share of his max health per nest burned
        public static float TrialPressure = 0.35f;

        /// <summary>True while no event, warden, lair or boss phase is running.</summary>
        public bool Allowed
        {
            // False also when no director is attached.
            get
            {
                if (Director == null || Director.RunningEvent != null) return false;
                if (Director.ActiveWarden != null || Director.ActiveLair != null) return false;
                return Director.Phase != CampaignPhase.Boss;
            }
        }

        private void Awake()
        {
            Current = this;
            // The same three handlers are removed in OnDestroy, so static events keep no reference
            // to a destroyed instance.
            Enemy.Killed += OnKilled;
            Enemy.KilledByTeammate += OnKilled;
            Enemy.Hit += OnHit;
        }

        private void OnDestroy()
        {
            Enemy.Killed -= OnKilled;
            Enemy.KilledByTeammate -= OnKilled;
            Enemy.Hit -= OnHit;
            if (Current == this) Current = null;
        }

        private void Start()
        {
            Director = GetComponent<OpenStageDirector>();
            // Each room's position in this list becomes its index, which is the id used by Net,
            // ApplyNet, HostRequest and reward keys, so the list order must match on every peer.
            for (int i = 0; i < rooms.Count; i++) rooms[i].Attach(this, i);
            // Counts BroodNest entries; it is the denominator shown in the burn and starvation
            // banners.
            NestCount = 0;
            foreach (RoomObjective r in rooms)
                if (r is BroodNest) NestCount++;
        }

        RoomObjective reach;

        private void Update()
        {
            // Cleared every frame so OnGUI only prompts for a room chosen in this frame's scan.
            reach = null;
            GameManager gm = GameManager.Instance;
            Player p = Player.Instance;
            if (gm == null || p == null || Director == null || !gm.WorldActive) return;
            // True offline as well as on the coop host.
            bool host = !Coop.IsClient;

            WatchGaoler();
            StarveTheKing(gm);
            if (host)
                foreach (CastleCourt c in courts) TickCourt(c, p.Position, Time.deltaTime);

            float dt = Time.deltaTime;
            float best = float.MaxValue;
            Vector3 me = p.Position;
            foreach (RoomObjective r in rooms)
            {
                // A room is found once the player is within findRange horizontally and its point
                // is within 6 of the player's height minus 1; with the player at y 11 and the
                // point at y 4, the gap is exactly 6 and the room stays unfound.
                if (!r.Found && Mathf.Abs(me.y - 1f - r.point.y) < 6f && Flat(me, r.point) < r.findRange) r.Found = true;
                r.Tick(p, dt, host);
                // Finished rooms and rooms with no positive Reach still tick but are never chosen
                // for interaction.
                if (r.Done || r.Reach <= 0f) continue;
                Vector3 at = r.InteractPoint;
                float d = Flat(me, at);
                // Keeps the horizontally closest room in its own reach, with a tighter vertical
                // band of 3.
                if (d < r.Reach && d < best && Mathf.Abs(me.y - 1f - at.y) < 3f) { best = d; reach = r; }
            }

            RunEconomy economy = RunEconomy.Instance;
            // The key is left to the economy when it has something nearby, and a room whose Prompt
            // is null offers nothing; a room that is not Ready only plays a click.
            if (reach != null && gm.IsPlaying && (economy == null || economy.Nearby == null) && GameInput.InteractPressed && reach.Prompt(p) != null)
            {
                if (reach.Ready(p)) reach.Interact(p);
                else Sfx.Play(SfxId.Click, 0.7f, 0.6f, 0.06f);
            }
        }

        /// <summary>
        /// Horizontal distance that ignores height.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // -------------------------------------------------------------- kills / hits

        private void OnKilled(Enemy e)
        {
            // Every kill is offered to every trial and nest, and each one decides whether it
            // counts.
            foreach (RoomObjective r in rooms)
            {
                if (r is TrialRoom t) t.Killed(e);
                else if (r is BroodNest n) n.Killed(e);
            }
        }

        private void OnHit(Enemy e, float amount)
        {
            foreach (RoomObjective r in rooms)
                if (r is BroodNest n) n.Hit(e);
        }

        // -------------------------------------------------------------- wave courts

        private void TickCourt(CastleCourt c, Vector3 p, float dt)
        {
            EnemySpawner s = EnemySpawner.Instance;
            if (s == null || c.points == null || c.points.Length == 0 || c.species == null || c.species.Length == 0) return;
            // Leaving the court or a hold on events resets the clock, so a spawn needs `every`
            // unbroken seconds inside the area.
            if (!c.area.Contains(p) || Director.HoldEvents) { c.clock = 0f; return; }
            if ((c.clock += dt) < c.every) return;
            c.clock = 0f;

            // Dead or destroyed enemies are pruned before the cap checks, so the court's count
            // frees up as its spawns die.
            c.alive.RemoveAll(e => e == null || !e.IsAlive);
            // Both the court's own max and the spawner's global population limit must have room.
            if (c.alive.Count >= c.max || EnemyRegistry.All.Count >= s.CurrentPopulationLimit) return;

            // Up to six random points are tried; a point must lie 14 to 45 units away
            // horizontally, be reachable and have ground. If all six fail, nothing spawns and the
            // clock has already restarted.
            for (int tries = 0; tries < 6; tries++)
            {
                Vector3 at = c.points[Random.Range(0, c.points.Length)];
                float d = Flat(at, p);
                if (d < 14f || d > 45f) continue;
                if (CampaignNavigation.Current != null && !CampaignNavigation.Current.Reachable(at + Vector3.up)) continue;
                float ground;
                if (!World.TryGround(at, at.y, out ground)) continue;
                // The enemy is placed at the found ground height, not at the point's stored y.
                Enemy e = s.Spawn(CampaignDefinition.Enemy(c.species[Random.Range(0, c.species.Length)]), new Vector3(at.x, ground, at.z), s.RollElite());
                c.alive.Add(e);
                return;
            }
        }

        // -------------------------------------------------------------- wardens / keys

        private void WatchGaoler()
        {
            // Once the Iron Ring is held, the warden scan is skipped for good.
            if (keys[(int)CastleKey.IronRing]) return;
            int n = Director.wardens.Count;
            for (int i = 0; i < n; i++)
            {
                OpenStageDirector.Warden w = Director.wardens[i];
                if (!w.slain || w.model != EnemyModel.Gaoler) continue;
                GiveKey(CastleKey.IronRing, 3.5f);
                return;
            }
        }

        /// <summary>
        /// Repeat calls for a key already held do nothing, so the banner shows once per key.
        /// </summary>
        public void GiveKey(CastleKey k, float announceAfter = 0f)
        {
            if (keys[(int)k]) return;
            keys[(int)k] = true;
            StartCoroutine(Announce(k, announceAfter));
        }

        private IEnumerator Announce(CastleKey k, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Director?.ShowBanner(k == CastleKey.IronRing ? "THE IRON RING" : "THE KING'S SIGNET",
                                 k == CastleKey.IronRing ? "The Gaoler's keys open the cells in the crypts" : "The king's seal opens the old lords' barred tombs");
            Stingers.Play(StingerId.Clank, 0.8f, 1.2f, AudioBus.Effects);
        }

        // -------------------------------------------------------------- nests

        public void NestBurned(BroodNest nest)
        {
            Burned++;
            // A burned nest pays 40% of the current chest price, subject to CacheAmount's floor of
            // 15.
            RunEconomy.Instance?.Award("brood:" + nest.Index, CacheAmount(0.4f));
            Player p = Player.Instance;
            if (p != null) DamagePopups.Spawn(p.Position + Vector3.up * 3.4f, "BROOD BURNED (" + Burned + " / " + NestCount + "): THE RAT KING STARVES", new Color(1f, 0.55f, 0.2f), 2f);
            // Only the heart nest sets HeartBurned and drops the prize chest.
            if (!nest.isHeart) return;
            HeartBurned = true;
            RunEconomy.Instance?.DropChest(nest.prizePoint, true);
            Director?.ShowBanner("THE BROOD HEART BURNS", "The Rat King's brood is ash: he will call one rat where he called three");
        }

        /// <summary>True once the brood heart has been burned.</summary>
        public bool HeartBurned { get; private set; }

        /// <summary>True when the current castle's brood heart has been burned.</summary>
        public static bool KingsHeartBurned => Current != null && Current.HeartBurned;

        /// <summary>Burning the nests starves the final boss of brood: once he has a body, every nest already burned shows in his health.</summary>
        private bool bossStarved;
        /// <summary>
        /// Polled every frame until a live boss exists, then latched by bossStarved so the scaling
        /// runs once; nests burned after that never reach the boss's health. Clients latch too but
        /// leave the scaling to the host.
        /// </summary>
        private void StarveTheKing(GameManager gm)
        {
            if (bossStarved || !gm.BossSpawned || gm.Boss == null || !gm.Boss.IsAlive) return;
            bossStarved = true;
            if (Coop.IsClient) return;   // the host's boss carries the numbers
            if (Burned <= 0) return;
            // Three nests burned give 1 - 0.08 * 3 = 0.76, shown as 24% gone; from ten nests on,
            // the factor is held at 0.2.
            float f = Mathf.Max(0.2f, 1f - NestShare * Burned);
            gm.Boss.ScaleMaxHealth(f);
            string name = gm.Boss.Definition != null ? gm.Boss.Definition.name.ToUpperInvariant() : "THE BOSS";
            Director.ShowBanner(name + " STARVES", Burned + " of " + NestCount + " brood nests burned: " + Mathf.RoundToInt((1f - f) * 100f) + "% of its strength gone");
        }

        // -------------------------------------------------------------- caches

        /// <summary>
        /// A cache's pay as a share of the current chest price, never below 15.
        /// </summary>
        public static int CacheAmount(float share)
        {
            // Without an economy this returns 0, not the floor of 15.
            if (RunEconomy.Instance == null) return 0;
            // With a chest price of 50 and a share of 0.4 this pays 20; at a price of 30 the
            // result of 12 is raised to 15.
            return Mathf.Max(15, Mathf.RoundToInt(RunEconomy.Instance.ChestPrice * share));
        }

        public void PayCache(RoomObjective from, Vector3 at, float share)
        {
            RunEconomy.Instance?.Award("cache:" + from.Index, CacheAmount(share));
            Fx.Burst(FxKind.Spark, at + Vector3.up, new Color(1f, 0.82f, 0.3f), 28, 5f, 0.16f, 0.9f, 0.5f);
            Sfx.Play(SfxId.Jackpot, 0.5f, 1.4f, 0.06f);
        }

        // -------------------------------------------------------------- net / requests

        public static void Net(RoomObjective room, int action) { if (Coop.Active && !CoopWorld.Applying && room != null) CoopWorld.Room(room.Index, action); }

        /// <summary>
        /// Out-of-range indices are ignored, as in HostRequest.
        /// </summary>
        public void ApplyNet(int index, int action) { if (index >= 0 && index < rooms.Count) rooms[index].ApplyNet(action); }
        public void HostRequest(int index, int action) { if (index >= 0 && index < rooms.Count) rooms[index].HostRequest(action); }

        // -------------------------------------------------------------- HUD and cheats

        public string KeyLine
        {
            // A dash stands for each key not yet held.
            get { return (keys[(int)CastleKey.IronRing] ? "Iron Ring" : "-") + " / " + (keys[(int)CastleKey.Signet] ? "Signet" : "-"); }
        }

        public void CheatGiveKeys() { GiveKey(CastleKey.IronRing); GiveKey(CastleKey.Signet); }

        /// <summary>
        /// Completes only the first unfinished nest in list order.
        /// </summary>
        public void CheatBurnNest()
        {
            foreach (RoomObjective r in rooms)
                if (r is BroodNest n && !n.Done) { n.CheatComplete(); return; }
        }

        /// <summary>
        /// Unlike the reach and hint scans, this uses full 3D squared distance and ignores whether
        /// a room is found; it returns null when every room is done.
        /// </summary>
        public RoomObjective NearestOpen(Vector3 p)
        {
            RoomObjective best = null; float bestD = float.MaxValue;
            foreach (RoomObjective r in rooms)
            {
                if (r.Done) continue;
                float d = (r.point - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = r; }
            }
            return best;
        }

        public static bool DrawTrialBar(float w)
        {
            TrialRoom t = RunningTrial;
            // False tells the caller that no trial bar was drawn.
            if (t == null) return false;
            HudKit.TopBar(w, t.title + "  ·  " + t.Slain + " / " + t.Count, t.Detail, t.Progress01, new Color(0.88f, 0.28f, 0.12f), MapIcon.Skull, -1f);
            return true;
        }

        /// <summary>The hint of the nearest open room near the player.</summary>
        public static bool DrawRoomHint(float w)
        {
            Player p = Player.Instance;
            if (Current == null || p == null) return false;
            RoomObjective best = null; float bestD = float.MaxValue;
            foreach (RoomObjective r in Current.rooms)
            {
                // Only unfinished rooms with a hint title and a point within 6 of the player's
                // height minus 1 are considered.
                if (r.Done || r.HintTitle == null || Mathf.Abs(p.Position.y - 1f - r.point.y) > 6f) continue;
                float d = Flat(p.Position, r.point);
                if (d < r.HintRange && d < bestD) { bestD = d; best = r; }
            }
            if (best == null) return false;
            HudKit.TopHint(w, best.HintTitle, best.HintLine + "  ·  optional", best.HintColor, MapIcon.Count);
            return true;
        }

        // -------------------------------------------------------------- gui

        private void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            Player p = Player.Instance;
            // Nothing is drawn during transitions, or in any state other than playing or paused.
            if (gm == null || p == null || Director == null || gm.State == GameState.Transition) return;
            if (!gm.IsPlaying && gm.State != GameState.Paused) return;
            float s = UIKit.Begin();
            float w = 1080f;

            RunEconomy economy = RunEconomy.Instance;
            // The prompt follows the room chosen by the last Update and stays hidden while the
            // economy owns the interact key.
            if (gm.IsPlaying && reach != null && (economy == null || economy.Nearby == null))
            {
                string prompt = reach.Prompt(p);
                // Drawn only on the Repaint event, so it is painted once per frame and not for
                // every other GUI event.
                if (prompt != null && Event.current.type == EventType.Repaint)
                    HudKit.Prompt(s, w, KeyBindings.Prompt(GameAction.Interact, "?"), prompt, reach.Ready(p));
            }
        }
    }
}
