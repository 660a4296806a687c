// Host-authoritative copies of world changes the client mods own themselves:
//   seals      OpenStageDirector  SealBroken / LinearSeal
//   wardens    OpenStageDirector  WardenSlain
//   stage flow Victory / GameOver / NextStage / BossDefeated
//   bosses     GameManager.Boss   (proxy Enemy)
// Plus the run meters (kills, seals broken, ritual).
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using VelraLia.Net;

namespace BrateNo
{
    /// <summary>
    /// Static hub for co-op world sync. Host-side calls write a kind byte plus arguments and
    /// broadcast them, and clients apply them in OnWorld. Clients ask the host through Request, and
    /// the host handles that in OnRequest. Tick and OnProgress carry the run meters, while Tell and
    /// Shot carry enemy warnings and projectiles.
    /// </summary>
    public static class CoopWorld
    {
        /// <summary>
        /// Unscaled time before which Tick will not send progress again. Tick moves it 0.5 s ahead,
        /// and Clear sets it to 0 so the first tick after a reset may send at once.
        /// </summary>
        static float nextProgress;
        /// <summary>
        /// Stage a client was told to go to while mid-transition. A value of 0 means nothing is
        /// queued, which is safe because the host clamps sent stages to 1..255.
        /// </summary>
        static int queuedStage;
        /// <summary>
        /// Unscaled time the stage was queued. Together with QueuedStageWait it limits how long
        /// StartQueuedStage waits on GameState.Transition.
        /// </summary>
        static float queuedAt;
        const float QueuedStageWait = 15f;
        /// <summary>
        /// Byte caps for banner text: Banner clips to them on the host and Apply reads with the
        /// same caps, so both sides must keep the same values.
        /// </summary>
        const int BannerTitleBytes = 128;
        const int BannerSubBytes = 256;
        /// <summary>
        /// Used as the send radius for Tell (plus the warning's radius) and for Shot.
        /// </summary>
        public const float AttackSightRange = 80f;

        /// <summary>
        /// Copy of the last progress payload Tick broadcast, compared byte by byte so unchanged
        /// meters are not resent. Clear empties it.
        /// </summary>
        static readonly NetWriter lastProgress = new NetWriter(128);

        // True while a host event is being applied here, so it is not echoed back.
        public static bool Applying { get; private set; }

        /// <summary>
        /// True while a deferred stage change waits for StartQueuedStage.
        /// </summary>
        public static bool StageQueued => queuedStage > 0;

        /// <summary>
        /// Resets every piece of per-run state here and destroys the visual copies held by
        /// CoopVisuals and CoopCues.
        /// </summary>
        public static void Clear()
        {
            Applying = false;
            nextProgress = 0f;
            lastProgress.Clear();
            queuedStage = 0;
            CoopVisuals.Clear();
            CoopCues.Clear();
        }

        static CoopSession S => Coop.Session;

        /// <summary>
        /// Host-side sender. It silently drops the event when there is no session, this peer is not
        /// host, or no run is active. The kind byte comes first, and Apply reads it back before
        /// anything else.
        /// </summary>
        static void Send(CoopWorldEvent kind, System.Action<NetWriter> args = null)
        {
            var s = S;
            if (s == null || !s.IsHost || !s.InRun) return;
            var w = s.Begin();
            w.U8((byte)kind);
            args?.Invoke(w);
            s.Broadcast(CoopMsg.World, w, true);
        }

        /// <summary>
        /// Client-side mirror of Send: it returns on the host and sends to the host only. Argument
        /// order must match the reads in OnRequest.
        /// </summary>
        static void Request(CoopRequest kind, System.Action<NetWriter> args = null)
        {
            var s = S;
            if (s == null || s.IsHost || !s.InRun) return;
            var w = s.Begin();
            w.U8((byte)kind);
            args?.Invoke(w);
            s.SendHost(CoopMsg.Request, w, true);
        }

        // Enter runs a real seal / wind-up on the clients: host-only so it cannot be spoofed or doubled.
        public static void SealBroken(OpenStageDirector d, OpenStageDirector.Seal seal)
        {
            if (!Coop.IsHost) return;
            // Seals travel as their index in d.seals, so host and client must list seals in the
            // same order. A seal not in the list (-1) sends nothing.
            int idx = d.seals.IndexOf(seal);
            if (idx >= 0) Send(CoopWorldEvent.SealBroken, w => w.U8((byte)idx));
        }

        public static void LinearSealBroken()
        {
            if (Coop.IsHost) Send(CoopWorldEvent.LinearSeal, null);
        }

        public static void WardenSlain(OpenStageDirector d, OpenStageDirector.Warden warden)
        {
            if (!Coop.IsHost) return;
            // Same index scheme as seals. The client ignores wardens it already marks slain, so a
            // repeated event cannot slay twice.
            int idx = d.wardens.IndexOf(warden);
            if (idx >= 0) Send(CoopWorldEvent.WardenSlain, w => w.U8((byte)idx));
        }

        public static void BossDefeated()
        {
            if (Coop.IsHost) Send(CoopWorldEvent.BossDefeated, null);
        }

        public static void Victory()
        {
            if (Coop.IsHost) Send(CoopWorldEvent.Victory, null);
        }

        public static void NextStage(int stage)
        {
            // Clamped so the stage fits one byte and never becomes 0, the client's "nothing
            // queued" value. For example, 300 sends 255 and 0 sends 1.
            if (Coop.IsHost) Send(CoopWorldEvent.NextStage, w => w.U8((byte)Mathf.Clamp(stage, 1, 255)));
        }

        // Broadcast first, then end the run here.
        public static void SendGameOver()
        {
            if (!Coop.IsHost) return;
            Send(CoopWorldEvent.GameOver, null);
            // Send checks InRun at the moment of the call, so the broadcast is made before the
            // local game-over runs.
            GameManager.Instance?.CoopGameOver();
        }

        // Clients restart the run with the host's seed.
        public static void SendRestart(int seed)
        {
            // No own host check: Send's IsHost test keeps clients from sending this. Clients pass
            // the seed to ApplyRestart.
            Send(CoopWorldEvent.Restart, w => w.I32(seed));
        }

        // A shortcut door opened here: the host tells everyone, a client asks the host to open it.
        public static void DoorOpened(ShortcutDoor door)
        {
            // While Apply opens a door from a host event, Applying is set, so a call back into
            // here from that opening returns instead of echoing.
            if (!Coop.Active || Applying) return;
            var d = StageDirector.Current as OpenStageDirector;
            // Without an OpenStageDirector, or for a door not in its list, nothing is sent.
            int idx = d != null ? d.doors.IndexOf(door) : -1;
            if (idx < 0) return;

            if (Coop.IsHost) { Send(CoopWorldEvent.DoorOpened, w => w.U8((byte)idx)); return; }
            // The leading 0 selects the door region in OnRequest; other region values are read
            // there but do nothing.
            Request(CoopRequest.Region, w => { w.U8(0); w.U8((byte)idx); });
        }

        public static void Room(int index, int action)
        {
            // The index must fit one byte; action is written as its low byte.
            if (!Coop.Active || Applying || index < 0 || index > 255) return;

            if (Coop.IsHost) { Send(CoopWorldEvent.Room, w => { w.U8((byte)index); w.U8((byte)action); }); return; }
            Request(CoopRequest.Room, w => { w.U8((byte)index); w.U8((byte)action); });
        }

        /// <summary>
        /// The host decides what this means: continue endless after victory, or advance only from a
        /// cleared stage.
        /// </summary>
        public static void RequestNextStage()
        {
            Request(CoopRequest.NextStage, null);
        }

        public static void RequestAmbush(Vector3 point)
        {
            // The host spawns only if the point is in world bounds with a 2-unit margin.
            Request(CoopRequest.Ambush, w => CoopWire.Pos(w, point));
        }

        // On the host: a client asks for something only the host may do.
        public static void OnRequest(CoopPlayer from, NetReader r)
        {
            // The first byte picks the request; an unknown kind matches no case and does nothing.
            var kind = (CoopRequest)r.U8();
            switch (kind)
            {
                case CoopRequest.NextStage:
                {
                    var manager = GameManager.Instance;
                    var boot = GameBootstrap.Instance;
                    // Requests arriving during a transition are dropped, so repeated asks cannot
                    // start a second stage load.
                    if (boot == null || manager == null || boot.IsTransitioning) return;
                    var director = StageDirector.Current;
                    // Victory takes precedence and continues the endless run. Otherwise the stage
                    // advances only when the director's phase is Cleared; any other state ignores
                    // the request.
                    if (manager.State == GameState.Victory) { manager.ContinueEndless(); return; }
                    if (director != null && director.Phase == CampaignPhase.Cleared) boot.NextStage();
                    break;
                }
                case CoopRequest.Ambush:
                {
                    var point = CoopWire.Pos(r);
                    // Failed is checked after reading, so a truncated message never spawns at a
                    // half-read point.
                    if (!r.Failed && World.InBounds(point, 2f)) Ambush.SpawnAt(point);
                    break;
                }
                case CoopRequest.Region:
                {
                    int region = r.U8();
                    int idx = r.U8();
                    if (r.Failed) return;
                    if (region == 0)
                    {
                        var open = StageDirector.Current as OpenStageDirector;
                        // The index comes from a client, so it is bounds-checked against the
                        // host's own door list before opening.
                        if (open != null && idx < open.doors.Count && open.doors[idx] != null)
                            open.doors[idx].Open();
                    }
                    break;
                }
                case CoopRequest.Room:
                {
                    int index = r.U8();
                    int action = r.U8();
                    // Index and action are passed unchecked here; CastleRooms.HostRequest decides.
                    // Nothing happens when no CastleRooms is current.
                    if (!r.Failed) CastleRooms.Current?.HostRequest(index, action);
                    break;
                }
            }
        }

        public static void OnWorld(CoopSession s, NetReader r)
        {
            var kind = (CoopWorldEvent)r.U8();
            // Applying stays true for the whole Apply and is reset in finally, so a throwing
            // handler cannot leave DoorOpened and Room blocked.
            Applying = true;
            try { Apply(s, kind, r); }
            finally { Applying = false; }
        }

        static void Apply(CoopSession s, CoopWorldEvent kind, NetReader r)
        {
            var director = StageDirector.Current;
            var open = director as OpenStageDirector;
            switch (kind)
            {
                case CoopWorldEvent.SealBroken:
                {
                    int idx = r.U8();
                    // The index is checked against this client's seal list; on a non-open director
                    // the event is ignored.
                    if (open != null && idx < open.seals.Count) open.Break(open.seals[idx]);
                    break;
                }
                case CoopWorldEvent.LinearSeal:
                    // Applies only to a director that is not an OpenStageDirector, whose seals are
                    // broken in sequence rather than by index.
                    if (director != null && open == null) director.BreakSeal();
                    break;
                case CoopWorldEvent.WardenSlain:
                {
                    int idx = r.U8();
                    if (open != null && idx < open.wardens.Count && !open.wardens[idx].slain) open.Slay(open.wardens[idx]);
                    break;
                }
                case CoopWorldEvent.BossDefeated:
                    director?.OnBossDefeated();
                    break;
                case CoopWorldEvent.NextStage:
                {
                    int stage = r.U8();
                    var boot = GameBootstrap.Instance;
                    if (boot == null || r.Failed) return;
                    // The session is marked as building before choosing between going now and
                    // queuing. When the queued stage turns out to be current already,
                    // StartQueuedStage later marks it built.
                    s.OnRunBuilding();
                    if (MidTransition(boot))
                    {
                        // A newer stage overwrites an older queued one. If stages 3 and then 4
                        // arrive mid-transition, only 4 is run.
                        queuedStage = stage;
                        queuedAt = Time.unscaledTime;
                        return;
                    }
                    // Runs under the Applying flag set in OnWorld.
                    boot.GoToStage(stage);
                    break;
                }
                case CoopWorldEvent.Victory:
                    GameManager.Instance?.CompleteCampaign();
                    break;
                case CoopWorldEvent.GameOver:
                    GameManager.Instance?.CoopGameOver();
                    break;
                case CoopWorldEvent.Restart:
                    s.ApplyRestart(r.I32());
                    break;
                case CoopWorldEvent.Banner:
                {
                    // Reads with the same byte caps Banner clips to. Nothing is shown if either
                    // string fails to read.
                    string title = r.Str(BannerTitleBytes);
                    string sub = r.Str(BannerSubBytes);
                    if (r.Failed) return;
                    director?.ShowBanner(title, sub);
                    break;
                }
                case CoopWorldEvent.DoorOpened:
                {
                    int idx = r.U8();
                    if (open != null && idx < open.doors.Count && open.doors[idx] != null) open.doors[idx].Open();
                    break;
                }
                case CoopWorldEvent.Room:
                {
                    int index = r.U8();
                    int action = r.U8();
                    // Clients apply the host's room change through ApplyNet; the host path goes
                    // through HostRequest instead.
                    if (!r.Failed) CastleRooms.Current?.ApplyNet(index, action);
                    break;
                }
            }
        }

        static bool MidTransition(GameBootstrap boot)
        {
            // Counts as mid-transition if either the bootstrap is loading or the game manager is
            // in its Transition state.
            return boot.IsTransitioning
                || (GameManager.Instance != null && GameManager.Instance.State == GameState.Transition);
        }

        // Run the stage a client deferred while it was mid-transition.
        public static void StartQueuedStage(CoopSession s)
        {
            if (queuedStage <= 0) return;
            var b = GameBootstrap.Instance;
            // With no bootstrap, the queued stage is dropped rather than kept.
            if (b == null) { queuedStage = 0; return; }
            // Waits with no limit while the bootstrap is transitioning, but waits on the manager's
            // Transition state only for 15 s. For example, if queued at 100 s and the manager is
            // still in Transition at 116 s, the stage starts anyway.
            if (b.IsTransitioning || (MidTransition(b) && Time.unscaledTime < queuedAt + QueuedStageWait)) return;

            int go = queuedStage;
            queuedStage = 0;
            // Already on that stage, so it only reports the run as built.
            if (go == b.Stage) { s.OnRunBuilt(); return; }
            s.OnRunBuilding();
            // Applying is set here too, because this stage jump also comes from a host event.
            Applying = true;
            try { b.GoToStage(go); }
            finally { Applying = false; }
        }

        // Shows a banner here and, on the host, relays it to everyone.
        public static void Banner(StageDirector director, string title, string sub, bool here = true)
        {
            // Passing here as false lets a caller relay a banner it already showed, without
            // drawing it twice.
            if (here) director?.ShowBanner(title, sub);
            if (!Coop.IsHost) return;
            Send(CoopWorldEvent.Banner, w => { w.Str(Clip(title, BannerTitleBytes)); w.Str(Clip(sub, BannerSubBytes)); });
        }

        // Cut a string to at most maxBytes of UTF-8 without splitting a surrogate pair.
        static string Clip(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var enc = Encoding.UTF8;
            if (enc.GetByteCount(s) <= maxBytes) return s;
            // Each char is at least one UTF-8 byte, so at most maxBytes chars can fit. The loop
            // then drops one char at a time until the byte count fits. For example, ten 3-byte
            // chars with maxBytes 16 start at n = 10 and stop at n = 5 (15 bytes).
            int n = Mathf.Min(s.Length, maxBytes);
            while (n > 0 && enc.GetByteCount(s.Substring(0, n)) > maxBytes) n--;
            // If the last kept char is the first half of a surrogate pair, it is dropped as well.
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        // A boss proxy arrived from the host: make it the run's boss and show the awakening banner once.
        public static void OnBossProxy(Enemy e)
        {
            var manager = GameManager.Instance;
            if (manager == null) return;
            // Set on every proxy. The banner is limited by NetBossSummoned, which lives on the
            // director, so it shows once per director.
            manager.BossSpawned = true;
            manager.Boss = e;
            var director = StageDirector.Current;
            if (director != null && !director.NetBossSummoned)
            {
                director.NetBossSummoned = true;
                director.ShowBanner("IT AWAKENS", director.BossName + " awakens");
            }
        }

        // Runs the client visuals, then on the host sends the 2 Hz run meters:
        // kills, seals broken, each seal's progress, ritual charge.
        public static void Tick()
        {
            // Runs on every peer before the host check, so clients animate their copies here too.
            CoopVisuals.Tick();
            if (!Coop.IsHost || Time.unscaledTime < nextProgress) return;
            // The timer moves on before the session and director checks, so a missing one also
            // waits the full half second.
            nextProgress = Time.unscaledTime + 0.5f;

            var s = S;
            var d = StageDirector.Current;
            if (s == null || d == null) return;

            var w = s.Begin();
            var open = d as OpenStageDirector;
            if (open != null)
            {
                // Kind 1 layout: the seal count, then per seal U16 kills, U8 done bits and U16
                // ritual in tenths, then the warden count and one U24 enemy id each. OnProgress
                // reads in exactly this order.
                w.U8(1);
                w.U8((byte)open.seals.Count);
                foreach (var seal in open.seals)
                {
                    byte bits = 0;
                    for (int i = 0; i < seal.done.Length; i++)
                        if (seal.done[i]) bits |= (byte)(1 << i);
                    w.U16((ushort)Mathf.Clamp(seal.kills, 0, 65535));
                    w.U8(bits);
                    // Ritual goes in tenths, clamped to 0..65535. For example, 3.47 becomes 35,
                    // which the client reads as 3.5.
                    w.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(seal.ritual * 10f), 0, 65535));
                }
                w.U8((byte)open.wardens.Count);
                foreach (var warden in open.wardens)
                    w.U24((uint)(warden.enemy != null && warden.enemy.IsAlive ? warden.enemy.NetId : 0));
            }
            else
            {
                // Kind 2 is for non-open directors: kills, the first eight completed flags as
                // bits, and ritual in tenths.
                w.U8(2);
                w.U16((ushort)Mathf.Clamp(d.NetKills, 0, 65535));
                var completed = d.NetCompleted;
                byte cbits = 0;
                for (int i = 0; i < completed.Length && i < 8; i++) if (completed[i]) cbits |= (byte)(1 << i);
                w.U8(cbits);
                w.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(d.NetRitual * 10f), 0, 65535));
            }

            // Only send when something changed since the last broadcast.
            bool same = w.Length == lastProgress.Length;
            // Compares every byte, so any change in a seal, warden id or ritual tenth triggers a
            // send, while ritual changes smaller than a tenth do not.
            for (int i = 0; same && i < w.Length; i++) same = w.Buffer[i] == lastProgress.Buffer[i];
            if (same) return;
            lastProgress.Clear();
            // Stored only when a send happens, so the next tick compares against what clients last
            // received.
            lastProgress.Bytes(w.Buffer, 0, w.Length);
            s.Broadcast(CoopMsg.Progress, w, true);
        }

        public static void OnProgress(NetReader r)
        {
            var d = StageDirector.Current;
            int kind = r.U8();
            // The kind byte is read before this check, but nothing else is read or applied without
            // a director.
            if (d == null) return;

            if (kind == 1)
            {
                var open = d as OpenStageDirector;
                if (open != null)
                {
                    int seals = r.U8();
                    // Every sent seal is read even past the local list, so the reader stays
                    // aligned for the warden section; extra entries are skipped by the continue.
                    for (int i = 0; i < seals && !r.Failed; i++)
                    {
                        int kills = r.U16();
                        int bits = r.U8();
                        float ritual = r.U16() / 10f;
                        if (i >= open.seals.Count || r.Failed) continue;
                        var seal = open.seals[i];
                        seal.kills = kills;
                        seal.ritual = ritual;
                        // Each local done flag takes the bit at its own index.
                        for (int k = 0; k < seal.done.Length; k++) seal.done[k] = (bits & (1 << k)) != 0;
                    }
                    int wardens = r.U8();
                    for (int i = 0; i < wardens; i++)
                    {
                        if (r.Failed) return;
                        // The id is read before the index check for the same alignment reason.
                        // Find of 0 or an unknown id gives null, which clears warden.enemy below.
                        var e = CoopEnemies.Find((int)r.U24());
                        if (i >= open.wardens.Count || r.Failed) continue;
                        var warden = open.wardens[i];
                        if (warden.slain) continue;
                        // The first time an awake enemy newly becomes a warden's enemy, the
                        // warden's banner and a stinger play once; met keeps them from repeating.
                        if (e != null && warden.enemy != e && !e.Dormant && !warden.met)
                        {
                            warden.met = true;
                            d.ShowBanner(warden.name.ToUpperInvariant(), warden.title);
                            Stingers.Play(StingerId.Boom, 0.6f, 0.7f, AudioBus.Effects);
                        }
                        warden.enemy = e;
                    }
                }
            }
            else if (kind == 2)
            {
                int kills = r.U16();
                int cbits = r.U8();
                float ritual = r.U16() / 10f;
                // All fields are read before anything is applied, so a truncated message changes
                // nothing.
                if (r.Failed) return;
                d.NetKills = kills;
                d.NetRitual = ritual;
                var completed = d.NetCompleted;
                for (int i = 0; i < completed.Length && i < 8; i++) completed[i] = (cbits & (1 << i)) != 0;
            }

        }


        // --- What a client sees of the hostile remainder ------------------------------

        // A wind-up warning the host sends to the players near it; clients draw a copy.
        public enum TellShape : byte { Circle = 0, Lane = 1, Fan = 2 }

        public static void Tell(Enemy owner, TellShape shape, Vector3 from, Vector3 target,
                                float radius, float seconds)
        {
            var s = S;
            // Host only, and skipped when alone, since no client needs the copy.
            if (s == null || !s.IsHost || !s.InRun || s.PlayerCount < 2) return;

            var w = s.Begin();
            // Owner id 0 means no owner; the client's warning then ends only on its timer.
            w.U24((uint)(owner != null ? owner.NetId : 0));
            w.U8((byte)shape);
            CoopWire.Pos(w, from);
            CoopWire.Pos(w, target);
            // Radius goes in tenths, capped at 25.5 (3.2 sends 32). Seconds go in twentieths,
            // capped at 12.75.
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(radius * 10f), 0, 255));
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(seconds * 20f), 0, 255));
            // Near either end of the warning.
            s.SendNear(CoopMsg.Tell, w, from, target, AttackSightRange + radius);
        }

        // Where a client draws it. Knowing the enemy lets the warning be torn down the moment
        // that enemy dies or dissolves, instead of burning out on its own timer.
        public static void OnTell(NetReader r)
        {
            // Reads in the order Tell writes, and draws nothing if any field failed.
            int netId            = (int)r.U24();
            var shape           = (TellShape)r.U8();
            var from            = CoopWire.Pos(r);
            var target          = CoopWire.Pos(r);
            float radius         = r.U8() / 10f;
            float seconds         = r.U8() / 20f;
            if (r.Failed) return;

            CoopVisuals.AddTell(CoopEnemies.Find(netId), shape, from, target, radius, seconds);
        }

        // Enemy shots in flight: clients fly a copy along the sent velocity.
        public enum ShotKind : byte { Bolt = 0, Arrow = 1, Venom = 2, Hail = 3 }

        public static void Shot(ShotKind kind, Vector3 from, Vector3 velocity, float seconds)
        {
            var s = S;
            if (s == null || !s.IsHost || !s.InRun || s.PlayerCount < 2) return;

            var w = s.Begin();
            w.U8((byte)kind);
            CoopWire.Pos(w, from);
            CoopWire.V3(w, velocity);
            // Clamped to at least 1, so even a very short shot gets a 0.05 s copy.
            w.U8((byte)Mathf.Clamp(Mathf.RoundToInt(seconds * 20f), 1, 255));
            // The whole path counts, not just the muzzle: a bolt fired from beyond sight
            // easily lands on somebody who can see the shooter.
            s.SendNear(CoopMsg.Shot, w, from, from + velocity * Mathf.Min(seconds, 4f), AttackSightRange);
        }

        public static void OnShot(NetReader r)
        {
            // Reads in the order Shot writes, and drops the shot if any field failed.
            var kind     = (ShotKind)r.U8();
            var from     = CoopWire.Pos(r);
            var velocity = CoopWire.V3(r);
            float seconds = r.U8() / 20f;
            if (r.Failed) return;

            CoopVisuals.AddShot(kind, from, velocity, seconds);
        }
    }

    // Everything on a remote client that has no host-side Enemy behind it: what someone
    // is about to throw at you, and the shots already in flight.
    public static class CoopVisuals
    {
        /// <summary>
        /// Life is the owner's Life when the warning was drawn. Tick hides the warning once the
        /// owner dies or its Life no longer matches.
        /// </summary>
        sealed class TellFx { public LineRenderer Line; public float Until; public Enemy Owner; public int Life; }
        sealed class ZoneFx { public AttackZone Zone; public Enemy Owner; public int Life; }
        /// <summary>
        /// Until is the scaled time the shot stops. Trail is null for models without one.
        /// </summary>
        sealed class ShotFx { public Transform Body; public CoopWorld.ShotKind Kind; public TrailRenderer Trail; public Vector3 Velocity; public float Until; }
        /// <summary>
        /// Pools: a disabled line, or an inactive zone or shot object, is free for reuse; entries
        /// are never removed until Clear.
        /// </summary>
        static readonly List<TellFx> tells = new List<TellFx>();
        static readonly List<ZoneFx> zones = new List<ZoneFx>();   // ground telegraphs for moving threats
        static readonly List<ShotFx> shots = new List<ShotFx>();

        public static void Clear()
        {
            // Destroys the pooled objects as well as emptying the lists, so no leftovers stay
            // under World.Root.
            foreach (var t in tells) if (t.Line != null) Object.Destroy(t.Line.gameObject);
            foreach (var z in zones) if (z.Zone != null) Object.Destroy(z.Zone.gameObject);
            foreach (var s in shots) if (s.Body != null) Object.Destroy(s.Body.gameObject);
            tells.Clear(); zones.Clear(); shots.Clear();
        }

        public static void AddTell(Enemy owner, CoopWorld.TellShape shape,
                                   Vector3 from, Vector3 target, float radius, float seconds)
        {
            // Nothing is drawn until the world root exists.
            if (World.Root == null) return;

            // Circles go on the ground, keyed to the enemy so they vanish with it.
            if (shape == CoopWorld.TellShape.Circle)
            {
                ZoneFx z = null;
                foreach (var n in zones)
                    if (n.Zone != null && !n.Zone.gameObject.activeSelf) { z = n; break; }
                if (z == null) { z = new ZoneFx { Zone = AttackZone.Make("Co-op attack warning zone") }; zones.Add(z); }
                z.Owner = owner;
                // Life is 0 with no owner; Tick checks Life only when an owner is set.
                z.Life = owner != null ? owner.Life : 0;
                z.Zone.Show(target, radius, seconds, false);
                return;
            }

            TellFx t = null;
            foreach (var n in tells)
                if (n.Line != null && !n.Line.enabled) { t = n; break; }

            if (t == null)
            {
                var go = new GameObject("Co-op attack warning");
                go.transform.SetParent(World.Root, false);
                var li = go.AddComponent<LineRenderer>();
                li.useWorldSpace = true;
                li.sharedMaterial = Prims.UnlitMat(AttackZone.Red);
                li.startWidth = li.endWidth = 0.1f;
                t = new TellFx { Line = li };
                tells.Add(t);
            }

            var line = t.Line;
            line.enabled = true;
            // Stays visible for at least 0.2 s, even when the sent seconds round to 0.
            t.Until = Time.time + Mathf.Max(0.2f, seconds);
            t.Owner = owner;
            t.Life = owner != null ? owner.Life : 0;

            switch (shape)
            {
                case CoopWorld.TellShape.Lane:   AttackZone.LayLane(line, from, target, 1.6f, 0.15f); break;
                case CoopWorld.TellShape.Fan:    AttackZone.LayFan(line, from, target, 0.15f); break;
                // Reached only by shape bytes other than Circle, Lane and Fan, since Circle
                // returns earlier. The 33 points step by π/16 from 0 to 2π, so the last point
                // closes the ring on the first.
                default:
                    line.positionCount = 33;
                    for (int i = 0; i < 33; i++)
                    {
                        float a = i * Mathf.PI / 16f;
                        line.SetPosition(i, target + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
                    }
                    break;
            }
        }

        public static void AddShot(CoopWorld.ShotKind kind, Vector3 from, Vector3 velocity, float seconds)
        {
            if (World.Root == null) return;

            ShotFx s = null;
            foreach (var n in shots)
                if (n.Body != null && !n.Body.gameObject.activeSelf && n.Kind == kind) { s = n; break; }

            if (s == null)
            {
                GameObject go;
                if (kind == CoopWorld.ShotKind.Arrow)
                {
                    go = Prims.Make(PrimitiveType.Cube, new Color(0.4f, 0.95f, 0.9f),
                                    World.Root, "Co-op enemy shot");
                    go.transform.localScale = new Vector3(0.08f, 0.08f, 0.9f);
                }
                else
                {
                    // The other kinds use the hostile projectile's own model, trail included.
                    go = HostileProjectile.Model(HostileProjectile.LookOf(kind), World.Root, "Co-op enemy shot");
                }
                s = new ShotFx { Body = go.transform, Kind = kind, Trail = go.GetComponent<TrailRenderer>() };
                shots.Add(s);
            }

            s.Body.gameObject.SetActive(true);
            s.Body.position = from;
            // Rotation is skipped below a speed of 0.1, where the direction is too small to face.
            if (velocity.sqrMagnitude > 0.01f) s.Body.rotation = Quaternion.LookRotation(velocity);
            // Clears the trail so a reused body does not streak from where it last stopped.
            if (s.Trail != null) s.Trail.Clear();
            s.Velocity = velocity;
            s.Until = Time.time + seconds;
        }

        // Hide expired warnings, then move the shots until they hit something or run out.
        public static void Tick()
        {
            // Warnings and shots expire on scaled Time.time, unlike the unscaled meter timer in
            // CoopWorld.
            float now = Time.time, dt = Time.deltaTime;
            foreach (var t in tells)
                if (t.Line != null && t.Line.enabled
                    && (now >= t.Until || (t.Owner != null && (!t.Owner.IsAlive || t.Owner.Life != t.Life))))
                    t.Line.enabled = false;
            // A zone keyed to a mover dies with it.
            foreach (var z in zones)
                if (z.Zone != null && z.Owner != null && (!z.Owner.IsAlive || z.Owner.Life != z.Life))
                    z.Zone.Hide();

            // With no frame time, shots stay where they are, while expired warnings above were
            // still hidden.
            if (dt <= 0f) return;
            foreach (var s in shots)
            {
                if (s.Body == null || !s.Body.gameObject.activeSelf) continue;
                var next = s.Body.position + s.Velocity * dt;
                // Casts over this frame's step, ignoring triggers. A hit or running out of time
                // deactivates the body, which returns it to the pool.
                if (now >= s.Until || Physics.Linecast(s.Body.position, next, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    s.Body.gameObject.SetActive(false);
                else
                    s.Body.position = next;
            }
        }
    }
}
