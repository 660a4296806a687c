/*
 * Keeps the local player's side of coop in step: remote state comes in through OnRemoteState or
 * OnSnapshotState and lands in Apply, which stores it, builds an avatar once the run is ready and
 * feeds it a timed sample. Tick runs each frame during a run: while the local player is down it
 * fills or drains ReviveProgress from teammates standing over them, respawns them beside a
 * grounded teammate when the timer runs out, and points the camera at someone still standing. On
 * the host it also watches for everyone being down and ends the game. The static fields are shared
 * state across these calls; Clear and OnRunBuilt reset most of it. SendHit and OnHit carry damage
 * between machines.
 */
using System.Collections.Generic;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    public static class CoopPlayers
    {
        /// <summary>
        /// Unscaled time at which the downed local player may respawn; set when going down, pushed
        /// later by Hold.
        /// </summary>
        private static float respawnAt;
        private static Transform spectating;
        /// <summary>
        /// Downs taken in the run named by downsRun; the count restarts when the run id changes,
        /// and each earlier down lengthens the next respawn wait.
        /// </summary>
        private static int downs;
        private static string downsRun;

        public static float ReviveProgress { get; private set; }
        public static bool BeingRevived { get; private set; }
        /// <summary>
        /// Clamped at zero, so once the time has passed this reads 0 rather than going negative.
        /// </summary>
        public static float RespawnIn => Mathf.Max(0f, respawnAt - Time.unscaledTime);

        /// <summary>
        /// Drops every player's avatar, state flag and target, so no avatar exists again until
        /// Apply or OnRunBuilt builds one.
        /// </summary>
        public static void Clear()
        {
            ReviveProgress = 0f;
            BeingRevived = false;
            allDownSince = -1f;
            spectating = null;
            CoopRevive.Clear();
            CoopMenus.Clear();
            CoopSession s = Coop.Session;
            if (s == null) return;
            foreach (CoopPlayer p in s.Players)
            {
                if (p.Avatar != null) Object.Destroy(p.Avatar.gameObject);
                p.Avatar = null;
                p.HasState = false;
                p.Target = null;
            }
        }

        /// <summary>A fresh run: avatars rebuilt for every remote player, and the local player back on their feet
        /// if they were down.</summary>
        public static void OnRunBuilt()
        {
            CoopSession s = Coop.Session;
            if (s == null) return;
            ReviveProgress = 0f;
            BeingRevived = false;
            allDownSince = -1f;
            spectating = null;
            CoopRevive.Clear();
            // A player left downed from the last run comes back at full health before the new
            // avatars are built.
            if (s.LocalDowned)
            {
                Revive(1f, "BACK ON YOUR FEET");
            }
            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local) continue;
                // Any old avatar is destroyed first so a player never has two; the new one stays
                // inactive until its first Push.
                if (p.Avatar != null) Object.Destroy(p.Avatar.gameObject);
                p.HasState = false;
                p.Avatar = CoopAvatar.Create(p);
                p.Target = new PlayerTarget(p);
            }
        }

        public static void OnPlayerLeft(CoopPlayer p, string what)
        {
            CoopPause.OnPlayerLeft(p);
            if (p.Avatar != null) Object.Destroy(p.Avatar.gameObject);
            p.Avatar = null;
            p.Target = null;
            // The popup needs a live local player and an active session; the toast is shown either
            // way.
            if (Coop.Active && Player.Instance != null)
            {
                DamagePopups.Spawn(Player.Instance.Position + Vector3.up * 3.5f, p.Name + " " + what,
                    new Color(1f, 0.75f, 0.4f), 2f);
            }
            CoopHud.Toast(p.Name + " " + what);
        }

        /// <summary>Sends our current state to the host, unreliably.</summary>
        public static void SendLocalState(CoopSession s)
        {
            if (Player.Instance == null) return;
            NetWriter w = s.Begin();
            CoopPlayerState.Capture().Write(w);
            // Unreliable is enough because each state message is replaced by the next one.
            s.SendHost(CoopMsg.PlayerState, w, reliable: false);
        }

        public static void OnRemoteState(CoopPlayer p, NetReader r)
        {
            CoopPlayerState state = CoopPlayerState.Read(r);
            // A truncated or malformed message is dropped without touching the player.
            if (r.Failed) return;
            // Direct messages are stamped with the host clock on arrival, while snapshot states
            // keep the time they were sent.
            Apply(p, state, Coop.Session.HostNow);
        }

        /// <summary>A player's state riding along in a snapshot, with the time it was sent.</summary>
        public static void OnSnapshotState(int id, CoopPlayerState state, float hostTime)
        {
            CoopPlayer p = Coop.Session?.Find(id);
            // Our own state echoed back in a snapshot is ignored.
            if (p == null || p.Local) return;
            Apply(p, state, hostTime);
        }

        private static void Apply(CoopPlayer p, CoopPlayerState state, float time)
        {
            // Read before the state is overwritten, so the toast and ring fire once on the step
            // from standing to downed, not on every downed sample.
            bool wasDown = p.HasState && p.State.IsDowned;
            p.State = state;
            p.HasState = true;
            // Builds the avatar late for state that arrives after a Clear or after the run became
            // ready.
            if (p.Avatar == null && Coop.Session.RunReady)
            {
                p.Avatar = CoopAvatar.Create(p);
                if (p.Target == null) p.Target = new PlayerTarget(p);
            }
            if (p.Avatar != null) p.Avatar.Push(time, state);

            if (!wasDown && state.IsDowned)
            {
                CoopHud.Toast(p.Name + " is down! Stand over them to revive.");
                // The knockdown ring shows only where the avatar is actually visible.
                if (p.Avatar != null && p.Avatar.gameObject.activeInHierarchy) CoopRevive.KnockdownSeen(state.Position);
            }
        }

        public static void Tick()
        {
            CoopSession s = Coop.Session;
            if (s == null || !s.InRun) return;
            Player me = Player.Instance;
            if (me == null) return;

            if (s.LocalDowned)
            {
                int standing = 0;
                foreach (CoopPlayer p in s.Players)
                {
                    // Only healthy teammates count as revivers: those with state, not downed, and
                    // not in a menu.
                    if (p.Local || !p.HasState || p.State.IsDowned || (p.State.Flags & CoopPlayerState.InMenu) != 0) continue;
                    // The avatar is needed because the reviver's position is taken from its
                    // interpolated transform, not from the raw state.
                    if (p.Avatar == null) continue;
                    if (CoopRevive.Over(p.Avatar.transform.position, me.Position)) standing++;
                }
                BeingRevived = standing > 0;
                // A coop pause freezes both filling and draining.
                float dt = CoopPause.Frozen ? 0f : Time.unscaledDeltaTime;
                if (standing > 0)
                {
                    // Each extra reviver adds half the base rate: two fill at 1.5 times the speed
                    // of one, three at twice, and the result is capped at 1.
                    ReviveProgress = Mathf.Min(1f, ReviveProgress + dt / Coop.ReviveSeconds * (1f + 0.5f * (standing - 1)));
                }
                else
                {
                    ReviveProgress = Mathf.Max(0f, ReviveProgress - dt * Coop.ReviveDrain);
                }

                // A finished revive wins over an expired respawn timer in the same frame.
                if (ReviveProgress >= 1f)
                {
                    Revive(Coop.ReviveHealth);
                    me.Health.GrantInvulnerability(Coop.ReviveGrace);
                    CoopRevive.GetUp(me);
                }
                else if (RespawnIn <= 0f)
                {
                    TryRespawn(s, me);
                }

                // Checked again because Revive or TryRespawn above may have just stood us up.
                if (s.LocalDowned) UpdateSpectate(s, me);
            }
            else
            {
                BeingRevived = false;
                if (spectating != null) StopSpectating(me);
            }

            CoopRevive.Tick(s);
            // Only the host decides that the whole team is down.
            if (s.IsHost) CheckAllDown(s);
        }

        /// <summary>
        /// Only shifts the current deadline; OnLocalDowned sets respawnAt afresh each time.
        /// </summary>
        public static void Hold(float seconds) => respawnAt += seconds;

        /// <summary>Heading down. Idempotent: a second call while already down does nothing.</summary>
        public static void OnLocalDowned()
        {
            CoopSession s = Coop.Session;
            // A second call while already down returns here, so the wait and the down count stay
            // unchanged.
            if (s == null || s.LocalDowned) return;
            s.LocalDowned = true;
            ReviveProgress = 0f;
            BeingRevived = false;
            GameManager gm = GameManager.Instance;
            string runId = gm != null ? gm.RunId : "";
            if (runId != downsRun)
            {
                downsRun = runId;
                downs = 0;
            }
            // The wait grows with earlier downs in this run: the first uses RespawnSeconds alone,
            // the third adds twice RespawnPerDown.
            respawnAt = Time.unscaledTime + Coop.RespawnSeconds + Coop.RespawnPerDown * downs;
            downs++;
            Sfx.Play(SfxId.Shriek, 0.5f, 0.7f, 0f);
            if (Player.Instance != null) CoopRevive.Knockdown(Player.Instance);
            CoopHud.Toast("You're down! A teammate can revive you.");
        }

        private static void TryRespawn(CoopSession s, Player me)
        {
            GameManager gm = GameManager.Instance;
            // No respawn during game over, victory or a transition; the timer stays expired, so
            // the next Tick tries again.
            if (gm == null || gm.State == GameState.GameOver || gm.State == GameState.Victory ||
                gm.State == GameState.Transition) return;

            CoopPlayer best = null;
            float bestScore = float.MaxValue;
            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local || p.Avatar == null || !p.HasState || p.State.IsDowned) continue;
                if (!p.Avatar.gameObject.activeInHierarchy) continue;
                // Only grounded teammates are respawn anchors.
                if ((p.State.Flags & CoopPlayerState.Grounded) == 0) continue;
                float d = (p.Avatar.transform.position - me.Position).sqrMagnitude;
                // A shielded teammate gets 1e8 added to the squared distance, so any unshielded
                // anchor within 10,000 metres is picked first.
                if (p.State.IsShielded) d += 1e8f;
                if (d < bestScore) { bestScore = d; best = p; }
            }
            // With no grounded, standing, visible teammate the player stays down and is retried on
            // the next Tick.
            if (best == null) return;

            Vector3 near = best.Avatar.transform.position;
            if (!TryRandomRespawnSpot(near, out Vector3 dest))
            {
                // No random spot worked: try a step beside the teammate, and if that is blocked or has no
                // ground under it, land right on them.
                Vector3 behind = Quaternion.Euler(0f, best.Avatar.transform.eulerAngles.y + 90f, 0f) * Vector3.forward * 1.6f;
                // Yaw plus 90 degrees turns forward into the teammate's right, 1.6 metres out.
                dest = near + behind;
                // A hit on the line from the teammate means something is in the way; no ground
                // within 3 metres below rejects the spot too.
                if (Physics.Linecast(near, dest, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
                    !Physics.Raycast(dest, Vector3.down, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    dest = near;
            }
            // Raised 0.3 metres above the chosen point and turned to the anchor's facing.
            me.Controller.Teleport(dest + Vector3.up * 0.3f, best.Avatar.transform.eulerAngles.y);
            Revive(Coop.RespawnHealth, "BACK IN THE FIGHT");
            me.Health.GrantInvulnerability(3f);
            CoopRevive.GetUp(me);
        }

        /// <summary>A random spot 20 to 60 metres around <paramref name="near"/>: in bounds, accessible, reachable,
        /// on ground, and with no live enemy within twelve metres.</summary>
        private static bool TryRandomRespawnSpot(Vector3 near, out Vector3 spot)
        {
            float ground = near.y - 1f;
            StageDirector stage = StageDirector.Current;
            CampaignNavigation nav = CampaignNavigation.Current;
            // The enemy buffer goes back in the finally block, including on the early return with
            // a spot.
            List<Enemy> buf = AreaHits.Rent();
            try
            {
                // Up to 30 tries. The radius is uniform, not the area, so spots nearer 20 metres
                // come up more often than a uniform spread over the ring.
                for (int i = 0; i < 30; i++)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    float r = Random.Range(20f, 60f);
                    Vector3 c = near + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    if (!World.InBounds(c, 2f)) continue;
                    if (stage != null && (!stage.IsAccessible(c) || stage.Hushed(c))) continue;
                    if (nav != null && !nav.Reachable(c)) continue;
                    if (!World.TryGround(c, ground, out float gy)) continue;
                    Vector3 p = new Vector3(c.x, gy, c.z);
                    buf.Clear();
                    // Dead and dormant enemies found here don't make a spot crowded.
                    EnemyRegistry.Query(p, 12f, buf, true);
                    bool crowded = false;
                    foreach (Enemy e in buf) if (e != null && e.IsAlive && !e.Dormant) { crowded = true; break; }
                    if (!crowded) { spot = p; return true; }
                }
            }
            finally { AreaHits.Return(buf); }
            spot = default;
            return false;
        }

        /// <summary>
        /// Clears the downed flag and progress and gives the camera back; respawnAt is left as it
        /// is.
        /// </summary>
        private static void Revive(float fraction, string line = "BACK ON YOUR FEET")
        {
            CoopSession s = Coop.Session;
            if (s == null) return;
            s.LocalDowned = false;
            ReviveProgress = 0f;
            Player me = Player.Instance;
            if (me != null)
            {
                me.Health.Revive(fraction);
                DamagePopups.Spawn(me.Position + Vector3.up * 2f, line,
                    new Color(0.5f, 1f, 0.6f), 1.6f);
                StopSpectating(me);
            }
        }

        /// <summary>Points the camera at the nearest teammate still on their feet, or back at ourselves if there
        /// is none.</summary>
        private static void UpdateSpectate(CoopSession s, Player me)
        {
            ThirdPersonCamera cam = Camera.main != null ? Camera.main.GetComponent<ThirdPersonCamera>() : null;
            if (cam == null) return;
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (CoopPlayer p in s.Players)
            {
                // Unlike respawn anchors, airborne or hidden teammates can be watched.
                if (p.Local || p.Avatar == null || !p.HasState || p.State.IsDowned) continue;
                float d = (p.Avatar.transform.position - me.Position).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p.Avatar.transform; }
            }
            // Falling back to ourselves keeps the camera off a teammate who has just gone down.
            if (best == null) best = me.transform;
            // Also sets spectating when the target is ourselves, so getting up later still runs
            // StopSpectating.
            if (cam.target != best) { cam.target = best; spectating = best; }
        }

        private static void StopSpectating(Player me)
        {
            spectating = null;
            ThirdPersonCamera cam = Camera.main != null ? Camera.main.GetComponent<ThirdPersonCamera>() : null;
            // Reassigns only when the camera is looking elsewhere.
            if (cam != null && me != null && cam.target != me.transform) cam.target = me.transform;
        }

        // ---------------------------------------------------------------- TPK

        private static float allDownSince = -1f;

        /// <summary>
        /// Counts as a wipe only when we and every remote player are downed; a remote with no state
        /// yet counts as standing. The all-down condition must hold for over 1.5 seconds: the first
        /// tick records the start and any standing player resets it.
        /// </summary>
        private static void CheckAllDown(CoopSession s)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.State == GameState.GameOver || gm.State == GameState.Victory ||
                gm.State == GameState.Transition) { allDownSince = -1f; return; }

            bool all = s.LocalDowned;
            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local) continue;
                if (!p.HasState || !p.State.IsDowned) { all = false; break; }
            }
            if (!all) { allDownSince = -1f; return; }
            if (allDownSince < 0f) { allDownSince = Time.unscaledTime; return; }
            if (Time.unscaledTime - allDownSince > 1.5f) { allDownSince = -1f; CoopWorld.SendGameOver(); }
        }

        // ---------------------------------------------------------------- damage sharing

        public static void SendHit(CoopPlayer p, float amount, Enemy by, byte kind)
        {
            CoopSession s = Coop.Session;
            if (s == null) return;
            NetWriter w = s.Begin();
            w.F32(amount);
            // Zero when there is no enemy; the id goes in 24 bits.
            w.U24((uint)(by != null ? by.NetId : 0));
            w.U8(kind);
            // Reliable, so damage isn't lost the way a state update can be.
            s.SendTo(p, CoopMsg.PlayerHit, w, reliable: true);
        }

        public static void OnHit(NetReader r)
        {
            float amount = r.F32();
            int byId = (int)r.U24();
            byte kind = r.U8();
            Player me = Player.Instance;
            // All fields are read before checking Failed, so one check covers the whole message.
            if (r.Failed || me == null) return;
            // Kind 1 treats the amount as a hazard slow rather than damage; any other kind is
            // damage credited to the enemy with that id.
            if (kind == 1) { me.Controller.ApplyHazardSlow(amount); return; }
            me.Health.TakeDamage(amount, CoopEnemies.Find(byId));
        }

    }
}
