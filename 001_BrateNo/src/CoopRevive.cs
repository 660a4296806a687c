using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The rings shown around downed players and the area around them that teammates stand in to revive.
    ///
    /// Going down and getting up both push nearby enemies outward. On the host, bodies being revived also
    /// keep enemies out of a small radius around them.
    /// </summary>
    public static class CoopRevive
    {
        private static readonly Color Down = new Color(1f, 0.32f, 0.26f);
        private static readonly Color Up = new Color(0.5f, 1f, 0.6f);
        private static readonly List<Body> bodies = new List<Body>();
        private static readonly List<Vector3> wards = new List<Vector3>();
        private static readonly Dictionary<int, ReviveRing> rings = new Dictionary<int, ReviveRing>();

        /// <summary>
        /// Clears static lists when the domain reload is skipped in the editor, so they don't carry
        /// over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { bodies.Clear(); wards.Clear(); rings.Clear(); }

        public static void Clear()
        {
            foreach (ReviveRing r in rings.Values) if (r != null) Object.Destroy(r.gameObject);
            rings.Clear();
            bodies.Clear();
            wards.Clear();
        }

        /// <summary>
        /// A downed player as drawn this frame. Warded means someone is reviving them.
        /// </summary>
        private struct Body { public int Id; public Vector3 At; public bool Warded; public float Progress; public Color Color; }

        /// <summary>Whether <paramref name="who"/> is standing over <paramref name="body"/>.</summary>
        public static bool Over(Vector3 who, Vector3 body)
        {
            Vector3 d = who - body;
            // A height difference of 2.5 m or more never counts, whatever the horizontal distance.
            if (Mathf.Abs(d.y) >= 2.5f) return false;
            return new Vector2(d.x, d.z).sqrMagnitude < Coop.ReviveRadius * Coop.ReviveRadius;
        }

        // ---------------------------------------------------------------- the shove

        /// <summary>A horizontal outward push on every live enemy within <paramref name="radius"/>, with a ring
        /// effect on the ground.</summary>
        public static void Shove(Vector3 c, float radius, float strength, Color color)
        {
            List<Enemy> buf = AreaHits.Rent();
            EnemyRegistry.Query(c, radius, buf, true);
            foreach (Enemy e in buf)
            {
                // Puppets are skipped along with dead and dormant enemies.
                if (e == null || !e.IsAlive || e.Dormant || e.IsPuppet) continue;
                Vector3 away = e.Position - c;
                away.y = 0f;
                // An enemy exactly at the centre is pushed along world forward.
                e.Push((away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.forward) * strength);
            }
            // The rented list is returned before the ring is spawned.
            AreaHits.Return(buf);
            LevelUpRing.Spawn(c + Vector3.down * 0.75f, radius, color);
        }

        public static void GetUp(Player me) => Shove(me.Position, Coop.ReviveShoveRadius, Coop.ReviveShove, Up);

        /// <summary>Hitting the floor pushes back everything within eight metres, with dust, a camera shake and
        /// a thud.</summary>
        public static void Knockdown(Player me)
        {
            Shove(me.Position, Coop.KnockdownRadius, Coop.KnockdownShove, Down);
            Fx.Burst(FxKind.Puff, me.Position + Vector3.down * 0.6f, new Color(0.3f, 0.26f, 0.24f), 18, 7f, 0.5f, 0.9f, 1f);
            ThirdPersonCamera.Shake(0.35f);
            Sfx.Play(SfxId.Thud, 0.8f, 0.7f, 0f);
        }

        /// <summary>A teammate's knockdown seen from here: just the ring effect.</summary>
        public static void KnockdownSeen(Vector3 at)
        {
            LevelUpRing.Spawn(at + Vector3.down * 0.75f, Coop.KnockdownRadius, Down);
        }

        // ---------------------------------------------------------------- health-side queries

        /// <summary>Multiplier on incoming enemy damage: half while we stand over a downed teammate.</summary>
        public static float IncomingScale
        {
            get
            {
                if (!Coop.Active) return 1f;
                CoopSession s = Coop.Session;
                Player me = Player.Instance;
                // No damage reduction while down ourselves or while in a menu.
                if (s == null || me == null || s.LocalDowned || Coop.LocalInMenu) return 1f;
                foreach (CoopPlayer p in s.Players)
                {
                    if (p.Local || p.Avatar == null || !p.HasState || !p.State.IsDowned) continue;
                    if (Over(me.Position, p.Avatar.transform.position)) return Coop.ReviverDamage;
                }
                return 1f;
            }
        }

        // ---------------------------------------------------------------- render

        public static void Tick(CoopSession s)
        {
            bodies.Clear();
            wards.Clear();
            Player me = Player.Instance;
            // Our own body uses the revive progress computed locally.
            if (s.LocalDowned && me != null)
                bodies.Add(new Body { Id = s.LocalId, At = me.Position, Warded = CoopPlayers.BeingRevived, Progress = CoopPlayers.ReviveProgress, Color = Coop.SlotColor(s.LocalId) });
            foreach (CoopPlayer p in s.Players)
            {
                if (p.Local || p.Avatar == null || !p.HasState || !p.State.IsDowned) continue;
                if (!p.Avatar.gameObject.activeInHierarchy) continue;
                // Flag 64 marks a teammate being revived. Their progress comes from their own
                // reported state.
                bodies.Add(new Body { Id = p.Id, At = p.Avatar.transform.position, Warded = (p.State.Flags & CoopPlayerState.Reviving) != 0, Progress = p.State.Revive, Color = p.Color });
            }
            // Only the host keeps enemies back from bodies, so enemies move under one authority.
            if (s.IsHost) foreach (Body b in bodies) if (b.Warded) wards.Add(b.At);

            int frame = Time.frameCount;
            if (World.Root != null)
            {
                foreach (Body b in bodies)
                {
                    // One ring per player id, recreated if its object was destroyed.
                    if (!rings.TryGetValue(b.Id, out ReviveRing r) || r == null) rings[b.Id] = r = ReviveRing.Make();
                    r.Show(b.At, b.Warded, b.Progress, b.Color, frame);
                }
            }
            foreach (ReviveRing r in rings.Values)
                if (r != null && r.Seen != frame && r.gameObject.activeSelf) r.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------- enemy-side

        /// <summary>Keeps enemies out of the area around bodies being revived: a position that would end up
        /// inside is moved back out to the rim, where the rim is allowed to close in on an enemy already inside
        /// by at most six metres a second.</summary>
        public static void Repel(ref Vector3 pos, Vector3 from, float radius)
        {
            if (wards.Count == 0) return;
            float dt = Time.deltaTime;
            foreach (Vector3 w in wards)
            {
                // Wards more than 3 metres away vertically are ignored.
                if (Mathf.Abs(pos.y - w.y) > 3f) continue;
                // The keep-out radius is 3.5 m plus the enemy's own radius.
                float limit = 3.5f + radius;
                Vector2 p = new Vector2(pos.x - w.x, pos.z - w.z);
                Vector2 fr = new Vector2(from.x - w.x, from.z - w.z);
                // An enemy already inside is held at its previous distance plus 6 m/s × dt. At 60
                // fps it can be pushed out by at most 0.1 m per frame.
                float limitOut = Mathf.Min(limit, fr.magnitude + 6f * dt);
                float d = p.magnitude;
                if (d >= limitOut) continue;
                // Direction out from the ward. If pos is at the centre, the previous position's
                // direction is used, or else +z.
                Vector2 nrm = d > 1e-3f ? p / d : (fr.sqrMagnitude > 1e-6f ? fr.normalized : Vector2.up);
                pos.x = w.x + nrm.x * limitOut;
                pos.z = w.z + nrm.y * limitOut;
            }
        }
    }
}
