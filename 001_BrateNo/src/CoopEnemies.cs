/*
 * Replicates ordinary enemies between a host and its clients. On the host, OnSpawned hands out ids
 * and queues spawns, and OnDied and OnReleased append fixed-size gone records. FlushBatches sends
 * both as reliable broadcasts of at most 256 records each, and ClientSpawn and ClientGone use them
 * to build or retire pooled proxies, which OnSnapshot then feeds with samples. In the other
 * direction, a client's ForwardDamage, proxy kills seen in OnDied, and ForwardEffect build batches
 * that FlushBatches sends to the host, where HostDamage, HostKill and HostEffect clamp the values
 * and apply them.
 */
using System;
using System.Collections.Generic;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// Host-authoritative networking of normal enemies. The host assigns net ids and batches spawn and gone records; clients build proxies from those records and snapshots, and forward dealt damage, kills and effects to the host.
    public static class CoopEnemies
    {
        /// <summary>
        /// Bits of the per-enemy state byte; in this class that byte only passes through OnSnapshot
        /// into PushNetSample.
        /// </summary>
        public const byte FlagAttacking = 1, FlagStunned = 2, FlagClimbing = 4, FlagHurled = 8, FlagDormant = 16;
        /// <summary>
        /// One bit per spawn-record property, packed by WriteRecord and unpacked in SpawnProxy;
        /// RecNoLoot takes the top bit, so all eight bits are used.
        /// </summary>
        private const byte RecElite = 1, RecBoss = 2, RecWarden = 4, RecFlying = 8, RecMarked = 16, RecDormant = 32, RecLair = 64, RecNoLoot = 128;
        /// <summary>
        /// ClientGone treats any kind other than GoneKilled as a despawn.
        /// </summary>
        private const byte GoneDespawned = 0, GoneKilled = 1;
        /// <summary>
        /// Stride of one record in the gone buffer; FlushBatches slices the buffer at off *
        /// GoneBytes, so this must equal the bytes OnDied and OnReleased write per record: 3 for
        /// the id, 1 for the kind, 1 for the killer, plus the CoopWire.Vel encoding.
        /// </summary>
        private const int GoneBytes = 8;
        /// <summary>
        /// Stride of one effect record: 1 kind byte, 3 id bytes, two 4-byte floats and the
        /// CoopWire.V3 encoding, in the order ForwardEffect writes them.
        /// </summary>
        private const int EffectBytes = 24;

        // Host-side registry: netId 0 = unknown; entries are removed only through OnDied/OnReleased, both of which run on the main thread.
        private static readonly Dictionary<int, Enemy> live = new Dictionary<int, Enemy>();
        /// <summary>
        /// Starts at 1 because id 0 means unregistered, and it wraps back to 1 so ids fit in the
        /// 24-bit wire field.
        /// </summary>
        private static int nextId = 1;

        // Host outbound batches (main thread builds, flushed at a fixed point so enemies that died the same tick still reach their spawn record).
        private static readonly List<(Enemy enemy, int life)> spawned = new List<(Enemy, int)>();
        /// <summary>
        /// Holds raw records with no count header; goneCount tracks how many are stored.
        /// </summary>
        private static readonly NetWriter gone = new NetWriter(256);
        private static int goneCount;
        // Client outbound batches (only touched on the main thread by the local player's own Damage).
        private struct PendingHit { public float Amount; public bool Crit; public Vector3 Knock; }
        /// <summary>
        /// Keyed by net id, so several hits on one enemy in a tick merge into one record.
        /// </summary>
        private static readonly Dictionary<int, PendingHit> hits = new Dictionary<int, PendingHit>();
        private static readonly List<int> kills = new List<int>();

        /// <summary>
        /// Byte values start at 1 and travel on the wire; HostEffect ignores any value outside
        /// these cases.
        /// </summary>
        public enum Effect : byte { Stun = 1, Slow = 2, Push = 3, Hurl = 4, Snare = 5 }
        private static readonly NetWriter effects = new NetWriter(128);
        /// <summary>
        /// Net id to the latest rounded snare value; FlushBatches turns these into effect records.
        /// </summary>
        private static readonly Dictionary<int, int> snares = new Dictionary<int, int>();
        private static int effectCount;

        public static IEnumerable<Enemy> Live { get { return live.Values; } }
        public static int LiveCount { get { return live.Count; } }
        /// <summary>
        /// Returns null for id 0, for unknown ids, and for entries whose Unity object has been
        /// destroyed, because e != null uses Unity's null check.
        /// </summary>
        public static Enemy Find(int id) { Enemy e; return id != 0 && live.TryGetValue(id, out e) && e != null ? e : null; }

        // --- Session lifecycle ---------------------------------------------

        public static void Clear()
        {
            live.Clear(); spawned.Clear(); gone.Clear(); goneCount = 0;
            hits.Clear(); kills.Clear(); snares.Clear(); effects.Clear(); effectCount = 0;
            pools.Clear();
            // Ids restart at 1 in each new session.
            nextId = 1;
        }

        public static void OnSpawned(Enemy e)
        {
            // Only the host numbers enemies; proxies take their id from the host's spawn record.
            if (!Coop.IsHost || e.IsPuppet || e.IsNetProxy) return;
            e.NetId = nextId++;
            // Example: after 0xFFFFFF is handed out, nextId becomes 0x1000000, which exceeds the
            // limit, so the next enemy gets 1.
            if (nextId > 0xFFFFFF) nextId = 1;
            live[e.NetId] = e;
            // Life is saved so FlushBatches can skip the record if the enemy's Life has changed
            // before the flush.
            spawned.Add((e, e.Life));
        }

        public static void OnDied(Enemy e, Vector3 push)
        {
            // Net id 0 means the enemy was never registered, so there is nothing to report.
            if (!Coop.Active || e.NetId == 0) return;
            if (Coop.IsHost)
            {
                // A failed Remove means this id has already been reported, so each id produces at
                // most one gone record here.
                if (!live.Remove(e.NetId)) return;
                // The killer slot is one byte, so the cast keeps only the low 8 bits of the player
                // index.
                int killer = Enemy.KillerOverride >= 0 ? Enemy.KillerOverride : 0;
                gone.U24((uint)e.NetId); gone.U8(GoneKilled); gone.U8((byte)killer);
                // Only horizontal push is sent, capped at 30 units.
                push.y = 0f;
                CoopWire.Vel(gone, Vector3.ClampMagnitude(push, 30f));
                goneCount++;
            }
            else if (e.IsNetProxy && Enemy.KillerOverride < 0) // local kill of a proxy — tell the host
            {
                // Any pending damage for this id is dropped, so the host gets only the kill.
                kills.Add(e.NetId);
                hits.Remove(e.NetId);
            }
        }

        public static void OnReleased(Enemy e)
        {
            if (e.NetId == 0) return;
            // The entry is removed only if this exact object is registered under the id. On the
            // host, an enemy already removed by OnDied sends no second, despawn record.
            Enemy cur; if (live.TryGetValue(e.NetId, out cur) && cur == e)
            {
                live.Remove(e.NetId);
                if (Coop.IsHost)
                {
                    // Killer 0 and zero velocity pad the despawn to the same GoneBytes stride as a
                    // kill.
                    gone.U24((uint)e.NetId); gone.U8(GoneDespawned); gone.U8(0); CoopWire.Vel(gone, Vector3.zero);
                    goneCount++;
                }
            }
        }

        // --- Client: send-side hooks ---------------------------------------

        public static void ForwardDamage(Enemy e, float amount, bool crit, Vector3 knock)
        {
            if (!e.IsAlive || e.NetId == 0 || amount <= 0f) return;
            e.NoteNetDamage(amount);
            // If the id is missing, TryGetValue leaves p zeroed. Example: hits of 10 (no crit)
            // then 15 (crit) in one tick become Amount 25 with Crit true.
            PendingHit p; hits.TryGetValue(e.NetId, out p);
            p.Amount += amount; p.Crit |= crit; p.Knock += knock;
            hits[e.NetId] = p;
        }

        public static void ForwardEffect(Enemy e, Effect kind, float a, float b = 0f, Vector3 v = default)
        {
            if (!e.IsAlive || e.NetId == 0) return;
            if (kind == Effect.Snare) { snares[e.NetId] = Mathf.RoundToInt(a); return; } // latest value per enemy wins per tick
            // Written in the order HostEffect reads: kind, id, a, b, vector.
            effects.U8((byte)kind); effects.U24((uint)e.NetId); effects.F32(a); effects.F32(b); CoopWire.V3(effects, v);
            effectCount++;
        }

        // --- Every outbound tick (main thread) ------------------------------

        public static void FlushBatches(CoopSession s)
        {
            // The host sends spawn batches before gone batches in the same call; clients send
            // damage, then kills, then effects.
            if (s.IsHost)
            {
                if (spawned.Count > 0)
                {
                    // The writer is created lazily, so no packet is sent if every queued spawn is
                    // skipped.
                    NetWriter w = null; int countPos = 0, n = 0;
                    foreach (var (e, life) in spawned)
                    {
                        if (e == null || !e.IsAlive || e.Life != life || e.NetId == 0) continue; // died same tick or already updated — gone/damage carries it
                        // Header: host time, then a U16 count placeholder that PatchU16 fills in
                        // later, because skipped records make the count unknown in advance.
                        if (w == null) { w = s.Begin(); w.F32(s.HostNow); countPos = w.Length; w.U16(0); }
                        WriteRecord(w, e);
                        // Example: 300 valid spawns go out as one message of 256 records and one
                        // of 44.
                        if (++n == 256) { w.PatchU16(countPos, (ushort)n); s.Broadcast(CoopMsg.EnemySpawn, w, true); w = null; n = 0; }
                    }
                    spawned.Clear();
                    if (w != null && n > 0) { w.PatchU16(countPos, (ushort)n); s.Broadcast(CoopMsg.EnemySpawn, w, true); }
                }
                if (goneCount > 0)
                {
                    // Gone records are copied as raw slices. Example: goneCount 600 gives chunks
                    // at offsets 0, 256 and 512 with counts 256, 256 and 88.
                    for (int off = 0; off < goneCount; off += 256)
                    {
                        int cnt = Mathf.Min(256, goneCount - off);
                        var w = s.Begin(); w.U16((ushort)cnt); w.Bytes(gone.Buffer, off * GoneBytes, cnt * GoneBytes);
                        s.Broadcast(CoopMsg.EnemyGone, w, true);
                    }
                    gone.Clear(); goneCount = 0;
                }
            }
            else
            {
                if (hits.Count > 0)
                {
                    NetWriter w = null; int countPos = 0, n = 0;
                    foreach (KeyValuePair<int, PendingHit> kv in hits)
                    {
                        // Same lazy-writer and patched-count pattern as spawns, but with no
                        // host-time header.
                        if (w == null) { w = s.Begin(); countPos = w.Length; w.U16(0); }
                        // Summed knockback is capped at 30 before encoding.
                        w.U24((uint)kv.Key); w.F32(kv.Value.Amount); w.U8(kv.Value.Crit ? (byte)1 : (byte)0); CoopWire.Vel(w, Vector3.ClampMagnitude(kv.Value.Knock, 30f));
                        if (++n == 256) { w.PatchU16(countPos, (ushort)n); s.SendHost(CoopMsg.Damage, w, true); w = null; n = 0; }
                    }
                    hits.Clear();
                    if (w != null && n > 0) { w.PatchU16(countPos, (ushort)n); s.SendHost(CoopMsg.Damage, w, true); }
                }
                if (kills.Count > 0)
                {
                    for (int off = 0; off < kills.Count; off += 256)
                    {
                        int cnt = Mathf.Min(256, kills.Count - off);
                        var w = s.Begin(); w.U16((ushort)cnt);
                        for (int i = off; i < off + cnt; i++) w.U24((uint)kills[i]);
                        s.SendHost(CoopMsg.Kill, w, true);
                    }
                    kills.Clear();
                }
                // Snares are appended after the direct effects, one per enemy, with b and the
                // vector zeroed to keep the EffectBytes stride.
                foreach (KeyValuePair<int, int> kv in snares) { effects.U8((byte)Effect.Snare); effects.U24((uint)kv.Key); effects.F32(kv.Value); effects.F32(0f); CoopWire.V3(effects, Vector3.zero); effectCount++; }
                snares.Clear();
                if (effectCount > 0)
                {
                    for (int off = 0; off < effectCount; off += 256)
                    {
                        // Effect chunks use the same 256-record split as gone records.
                        int cnt = Mathf.Min(256, effectCount - off);
                        var w = s.Begin(); w.U16((ushort)cnt); w.Bytes(effects.Buffer, off * EffectBytes, cnt * EffectBytes);
                        s.SendHost(CoopMsg.Effect, w, true);
                    }
                    effects.Clear(); effectCount = 0;
                }
            }
        }

        private static void WriteRecord(NetWriter w, Enemy e)
        {
            // Fields are written in exactly the order ClientSpawn reads them.
            EnemyDefinition d = e.Definition;
            byte flags = 0;
            if (e.IsElite) flags |= RecElite;
            if (e.IsBoss) flags |= RecBoss;
            if (e.IsWarden) flags |= RecWarden;
            if (e.IsLairBoss) flags |= RecLair;
            if (d.flying) flags |= RecFlying;
            if (e.IsMarked) flags |= RecMarked;
            if (e.Dormant) flags |= RecDormant;
            if (e.NoLoot) flags |= RecNoLoot;
            w.U24((uint)e.NetId); w.U8((byte)d.model); w.U8(flags);
            // Scale is sent in hundredths, clamped to 1–65535. Example: 1.25 becomes 125, and
            // ClientSpawn divides by 100.
            w.U16((ushort)Mathf.Clamp(Mathf.RoundToInt(d.scale * 100f), 1, 65535));
            w.F32(e.MaxHealth); w.F32(e.Health); w.F32(e.Damage); w.F32(e.XpValue);
            CoopWire.Pos(w, e.transform.position);
            w.Angle(e.transform.eulerAngles.y);
            // ClientSpawn reads this name with a 96 limit.
            w.Str(d.name);
        }

        // --- Host: receive side --------------------------------------------

        public static void HostDamage(CoopPlayer from, NetReader r)
        {
            int n = r.U16();
            for (int i = 0; i < n && !r.Failed; i++)
            {
                int id = (int)r.U24(); float amount = r.F32(); bool crit = (r.U8() & 1) != 0; Vector3 knock = CoopWire.Vel(r);
                // A record cut short by a failed read is discarded whole.
                if (r.Failed) return;
                Enemy e = Find(id);
                // Amount must lie strictly between 0 and 1e9; NaN fails both comparisons and is
                // rejected. The sender's id is passed along as the damage source.
                if (e != null && amount > 0f && amount < 1e9f) e.ApplyNetDamage(amount, crit, knock, from.Id);
            }
        }

        public static void HostKill(CoopPlayer from, NetReader r)
        {
            int n = r.U16();
            // Unknown or already-removed ids are skipped.
            for (int i = 0; i < n && !r.Failed; i++) { int id = (int)r.U24(); Enemy e = Find(id); if (e != null) e.NetKill(from.Id); }
        }

        public static void HostEffect(CoopPlayer from, NetReader r)
        {
            int n = r.U16();
            for (int i = 0; i < n && !r.Failed; i++)
            {
                var kind = (Effect)r.U8(); int id = (int)r.U24(); float a = r.F32(), b = r.F32(); Vector3 v = CoopWire.V3(r);
                if (r.Failed) return;
                // Records for unknown or dead enemies are skipped.
                Enemy e = Find(id); if (e == null || !e.IsAlive) continue;
                switch (kind)
                {
                    // Each field from the client is clamped: stun up to 10, slow's b up to 20,
                    // push and hurl vectors up to 60, hurl's a up to 5, snare 0–99.
                    case Effect.Stun: e.Stun(Mathf.Clamp(a, 0f, 10f)); break;
                    case Effect.Slow: e.Slow(a, Mathf.Clamp(b, 0f, 20f)); break;
                    case Effect.Push: e.Push(Vector3.ClampMagnitude(v, 60f)); break;
                    case Effect.Hurl: e.Hurl(Vector3.ClampMagnitude(v, 60f), Mathf.Clamp(a, 0f, 5f), b, null, 1100f); break;
                    case Effect.Snare: e.SetSnare(Mathf.Clamp(Mathf.RoundToInt(a), 0, 99)); break;
                }
            }
        }

        // --- Client: replicate the host's enemies ---------------------------

        private static readonly Dictionary<string, ComponentPool<Enemy>> pools = new Dictionary<string, ComponentPool<Enemy>>();
        private static readonly Dictionary<string, EnemyDefinition> defs = new Dictionary<string, EnemyDefinition>();

        public static void ClientSpawn(NetReader r)
        {
            // Host time is recorded before any record is processed.
            float hostTime = r.F32(); Coop.Session.NoteHostTime(hostTime);
            int n = r.U16();
            for (int i = 0; i < n && !r.Failed; i++)
            {
                int id = (int)r.U24(); var model = (EnemyModel)r.U8(); byte flags = r.U8();
                float scale = r.U16() / 100f, maxHealth = r.F32(), health = r.F32(), damage = r.F32(), xp = r.F32();
                Vector3 pos = CoopWire.Pos(r); float yaw = r.Angle(); string name = r.Str(96);
                if (r.Failed) return;
                if (live.ContainsKey(id)) continue; // duplicate record (e.g. spawn overlapping a baseline)
                SpawnProxy(id, model, flags, scale, maxHealth, health, damage, xp, pos, yaw, name, hostTime);
            }
        }

        private static void SpawnProxy(int id, EnemyModel model, byte flags, float scale, float maxHealth, float health, float damage, float xp, Vector3 pos, float yaw, string name, float hostTime)
        {
            if (World.Root == null) return; // round not loaded yet
            bool elite = (flags & RecElite) != 0, boss = (flags & RecBoss) != 0, flying = (flags & RecFlying) != 0;
            // Proxies with the same name, model, flying flag and scale in hundredths share one
            // definition and one pool. Example: model 3, not flying, scale 1.25 gives name +
            // "|3|0|125".
            string key = name + "|" + ((int)model).ToString() + "|" + (flying ? 1 : 0).ToString() + "|" + Mathf.RoundToInt(scale * 100f).ToString();
            EnemyDefinition def;
            if (!defs.TryGetValue(key, out def))
            {
                // Health, damage, xp and speed are set to 1 here; the actual values come from the
                // record through Spawn.
                def = new EnemyDefinition { name = name, model = model, scale = scale, flying = flying, health = 1f, damage = 1f, xp = 1f, speed = 1f };
                defs[key] = def;
            }
            ComponentPool<Enemy> pool;
            // The local copy d gives the pool factory its own captured definition.
            if (!pools.TryGetValue(key, out pool)) { var d = def; pool = new ComponentPool<Enemy>(() => Enemy.Create(d)); pools[key] = pool; }
            Enemy e = pool.Get();
            e.PrepareProxy(id);
            // Example: half height 1, scale 1.25, elite gives 1.875; flying adds 2.5, for 4.375
            // below pos.
            float half = EnemyModels.Get(model).HalfHeight * (scale) * (elite ? 1.5f : 1f) + (flying ? 2.5f : 0f);
            // For elites, max health is divided by 6, damage by 1.5 and xp by 8. Example: elite
            // max health 600 is passed as 100, with a floor of 1.
            e.Spawn(def, pos - Vector3.up * half, Mathf.Max(1f, maxHealth / (elite ? 6f : 1f)), damage / (elite ? 1.5f : 1f), elite, boss, pool.Release, 1f, xp / (elite ? 8f : 1f), false);
            e.IsWarden = (flags & RecWarden) != 0;
            e.IsLairBoss = (flags & RecLair) != 0;
            // A marked flag has no end time in the record, so the mark lasts indefinitely.
            if ((flags & RecMarked) != 0) e.MarkedUntil = float.MaxValue;
            e.Dormant = (flags & RecDormant) != 0;
            e.NoLoot = e.EquipmentNoReward = (flags & RecNoLoot) != 0;
            // SnapProxy sets the exact host position, yaw and health at the record's host time.
            e.SnapProxy(pos, yaw, health, hostTime);
            live[id] = e;
            // Only boss proxies that are not side bosses are reported to CoopWorld.
            if (boss && !e.IsSideBoss) CoopWorld.OnBossProxy(e);
        }

        public static void ClientGone(NetReader r)
        {
            int n = r.U16();
            for (int i = 0; i < n && !r.Failed; i++)
            {
                // The whole record is read before the lookup, so an unknown id does not break the
                // reader's position.
                int id = (int)r.U24(); byte kind = r.U8(); int killer = r.U8(); Vector3 push = CoopWire.Vel(r);
                if (r.Failed) return;
                Enemy e = Find(id); if (e == null) continue;
                if (kind == GoneKilled) e.ProxyKilled(killer, push); else e.Despawn();
            }
        }

        public static void OnSnapshot(int id, Vector3 pos, float yaw, float health, byte flags, float hostTime)
        {
            Enemy e = Find(id);
            // Snapshots for ids with no proxy, for example ones that arrive before their spawn
            // record, are dropped.
            if (e != null) e.PushNetSample(hostTime, pos, yaw, health, flags);
        }
    }
}
