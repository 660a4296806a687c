using System.Collections.Generic;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// State plane wire/timing layer: per-player snapshots, per-enemy snapshots prioritized by distance with bosses and Wardens always included, and render interpolation timing. Lost or delayed packets only make motion a little older — no reliable resend, no ordering dependency, one packet = one complete update set.
    public static class CoopSnapshots
    {
        public const float InterpolationDelay = 0.12f; // both remote humans and replicated enemies
        public const float JumpDistance = 6f, JumpSpeed = 60f;

        public static bool IsJump(Vector3 from, Vector3 to, float seconds) // teleport: snap instead of interpolating when the move is longer than JumpDistance and faster than JumpSpeed
        {
            // The limit is the larger of 6 and 60 × seconds: after 0.05 s any move over 6 snaps,
            // after 0.5 s only moves over 30.
            float limit = Mathf.Max(JumpDistance, JumpSpeed * Mathf.Max(0f, seconds));
            return (to - from).sqrMagnitude > limit * limit;
        }

        public static float RenderTime
        {
            // Without a session, local unscaled time is used instead of the host clock.
            get { return (Coop.Session != null ? Coop.Session.HostNow : Time.unscaledTime) - InterpolationDelay; }
        }

        // --- Per-enemy priorities (distance tiers; bosses and Wardens every tick) ---

        private static int tick;
        private static readonly List<Enemy> picked = new List<Enemy>();
        private const int EnemyBytes = 12;

        public static void BeginRound() { tick++; }

        public static void Send(CoopSession s, CoopPlayer to)
        {
            // Tiers are measured from the recipient's last reported position, else the local
            // player, else the origin.
            Vector3 here = to.HasState ? to.State.Position : (Player.Instance != null ? Player.Instance.Position : Vector3.zero);
            picked.Clear();
            foreach (Enemy e in CoopEnemies.Live)
            {
                if (e == null || !e.IsAlive) continue;
                if (e.IsBoss || e.IsWarden) { picked.Add(e); continue; }
                float d = (e.transform.position - here).sqrMagnitude;
                // Tiers of 1, 2, 4 and 8 mean every tick, every 2nd, 4th or 8th. Adding NetId
                // staggers enemies: with tier 4, tick 10 and NetId 6, 16 % 4 == 0, so it is sent.
                int tier = d < 50f * 50f ? 1 : d < 90f * 90f ? 2 : d < 150f * 150f ? 4 : 8;
                if (tier == 1 || (tick + e.NetId) % tier == 0) picked.Add(e);
            }
            int budget = s.MaxUnreliablePayload;
            float now = s.HostNow;
            float runTime = GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;
            int index = 0;
            bool first = true;
            while (first || index < picked.Count) // first packet always goes out (carries the sender's own state); later packets only when enemies didn't all fit
            {
                var w = s.Begin();
                w.F32(now);
                w.F32(runTime);
                if (first)
                {
                    int playerCountPos = w.Length;
                    // Placeholder count, patched after the loop.
                    w.U8(0);
                    int playerCount = 0;
                    if (Player.Instance != null) { w.U8((byte)s.LocalId); CoopPlayerState.Capture().Write(w); playerCount++; }
                    foreach (CoopPlayer p in s.Players)
                    {
                        // The local player is written through Capture above; the recipient never
                        // gets its own state back.
                        if (p.Local || p == to || !p.HasState) continue;
                        w.U8((byte)p.Id); p.State.Write(w); playerCount++;
                    }
                    w.PatchU8(playerCountPos, (byte)playerCount);
                }
                else w.U8(0);
                // The 2 reserves the U16 count; e.g. budget 1200 minus a 40-byte header fits 96
                // enemies. At least one is forced even over budget, and none when picked is empty.
                int fit = Mathf.Min(Mathf.Max(1, (budget - w.Length - 2) / EnemyBytes), picked.Count - index);
                w.U16((ushort)fit);
                for (int i = 0; i < fit; i++)
                {
                    Enemy e = picked[index + i];
                    w.U24((uint)e.NetId);
                    CoopWire.Pos(w, e.transform.position);
                    w.Angle(e.transform.eulerAngles.y);
                    // Health is sent as a fraction of max; 0 when max is not positive.
                    w.Unit(e.MaxHealth > 0f ? e.Health / e.MaxHealth : 0f);
                    w.U8(e.NetStateFlags());
                }
                index += fit;
                first = false;
                s.SendTo(to, CoopMsg.Snapshot, w, false); // unreliable — the next tick supersedes this one
                if (fit == 0) break; // nothing but own state to send
            }
        }

        public static void Receive(CoopSession s, NetReader r)
        {
            float hostTime = r.F32();
            float runTime = r.F32();
            s.NoteHostTime(hostTime);
            int alivePlayerCount = r.U8();
            for (int i = 0; i < alivePlayerCount && !r.Failed; i++)
            {
                int id = r.U8();
                CoopPlayerState state = CoopPlayerState.Read(r);
                if (!r.Failed) CoopPlayers.OnSnapshotState(id, state, hostTime);
            }
            int enemyCount = r.U16();
            for (int i = 0; i < enemyCount && !r.Failed; i++)
            {
                int id = (int)r.U24();
                Vector3 pos = CoopWire.Pos(r);
                float yaw = r.Angle();
                float health = r.Unit();
                byte flags = r.U8();
                if (!r.Failed) CoopEnemies.OnSnapshot(id, pos, yaw, health, flags, hostTime);
            }
            GameManager gm = GameManager.Instance;
            // Run time is corrected only past 0.5 s of drift: local 100.0 against 100.7 adds 0.7.
            if (gm != null && Mathf.Abs(gm.RunTime - runTime) > 0.5f) gm.AddRunTime(runTime - gm.RunTime);
        }
    }
}
