using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A live length of rope between two enemies, or a peg where one end has none.
    // Enemies crossing its mid-line are slowed by a free reach or stunned by a trip.
    // Stretched past the weapon's snap length, it breaks and tugs its ends together.
    public class RopeStrand : MonoBehaviour
    {
        private RopeShock shock;
        private RopeHalo holy;
        private const float Tick = 0.25f;
        private const float Width = 0.5f;   // half-width of the hit area around the line
        private const float TangleEvery = 0.9f; // seconds between hits on the same enemy
        private const float Slow = 0.35f;   // slow factor a free reach applies
        private const float TripStun = 0.6f;// seconds a trip knocks somebody down for
        private const float PegHeight = 0.35f;
        private const float Fade = 0.4f;
        private const float SnapTug = 7f;
        private LineRenderer line;
        private RopeFire fire;
        private RopeWeapon weapon;
        private RopeBoyKit kit;
        private EnemyRef a, b;
        private Vector3 pegA, pegB;  // fixed ends where no enemy is tied
        private Vector3 lastA, lastB;// end positions of the last update
        private bool tiedA, tiedB;
        private bool trip;
        private float life, tick, twang;
        private float width;         // drawn width before the fade
        private float popupReady;    // next time a "TRIPPED!" popup may show
        private readonly Dictionary<Enemy, float> ready = new Dictionary<Enemy, float>();
        private System.Action<RopeStrand> release;

        private void DressLiveHoly()
        {
            shock = RopeShock.On(this).Cord(line, true, 0.8f);
            holy = RopeHalo.On(this).Cord(line, true, 0.8f);
            AttackFx.Tag(gameObject);
        }

        private void SnapLiveHoly(Vector3 at)
        {
            // Nothing to burst when neither shock nor holy is levelled; both bursts run inside one
            // AttackFx scope.
            if (shock.Level <= 0 && holy.Level <= 0) return;
            using (AttackFx.Begin())
            {
                RopeShock.Burst(at, shock.Level, 0.7f);
                RopeHalo.Burst(at, holy.Level, 0.6f);
            }
        }

        public static RopeStrand Create()
        {
            GameObject go = new GameObject("Rope Strand");
            go.transform.SetParent(World.Root, false);
            RopeStrand lo = go.AddComponent<RopeStrand>();
            lo.line = RopeVisual.MakeLine(go.transform, "Line", 0.06f);
            lo.fire = RopeFire.On(lo).Cord(lo.line, true, 0.8f, 0f);
            lo.DressLiveHoly();
            // Built inactive so it stays out of play until Tie wires up weapon and kit; a pool can
            // hand it out as often as needed.
            go.SetActive(false);
            return lo;
        }

        // Goes live between two enemies; a missing one is replaced by a peg at its point.
        // Takes the weapon's current fire, shock and holy levels.
        public void Tie(RopeWeapon weapon, RopeBoyKit kit,
                        Enemy ea, Vector3 pa, Enemy eb, Vector3 pb, float life, bool trip,
                        RopeLook look, System.Action<RopeStrand> release)
        {
            this.weapon = weapon;
            this.kit = kit;
            this.release = release;
            this.life = life;
            this.trip = trip;
            // An end counts as tied only if an enemy was given; a later loss of that enemy snaps
            // the strand instead of falling back to the peg.
            tiedA = ea != null; tiedB = eb != null;
            a = new EnemyRef(ea); b = new EnemyRef(eb);
            // Pegs sit PegHeight above the given point so an untied end hangs off the ground
            // rather than on it.
            pegA = pa + Vector3.up * PegHeight;
            pegB = pb + Vector3.up * PegHeight;
            tick = 0f; twang = 1f;
            // A reused strand starts with no hit timers, so enemies hit by its last life can be
            // hit again at once.
            ready.Clear();
            // Trip ropes draw wider and paler, 1.8x against 1.5x; with a RopeWidth of 0.06 that is
            // 0.108 against 0.09.
            width = look.RopeWidth * (trip ? 1.8f : 1.5f);
            RopeVisual.Style(line, width, trip ? Color.Lerp(look.Rope, Color.white, 0.25f) : look.Rope);
            kit.Strands.Add(this);
            // Ends are sampled before the first Draw so the Snap burst has a midpoint even if it
            // snaps on the first frame.
            lastA = EndA; lastB = EndB;
            Draw(lastA, lastB);
            fire.Set(weapon.FireLevel, false);
            shock.Set(weapon.ZapLevel, false);
            holy.Set(weapon.HolyLevel, false);
            if (!trip) Fx.Burst(FxKind.Debris, Vector3.Lerp(lastA, lastB, 0.5f), RopeBoyKit.RopeColor, 3, 2f, 0.05f, 0.3f, 0.1f);
        }

        // drop out of the kit's list however this gets switched off
        private void OnDisable()
        {
            if (kit != null) kit.Strands.Remove(this);
        }

        // whoever's tied at the other end from e; null if e isn't tied here
        // or the other end has no live enemy
        public Enemy Other(Enemy e)
        {
            if (e == null) return null;
            // An end only matches while its enemy is still valid, so a dead partner gives null
            // instead of a stale enemy.
            if (tiedA && a.Valid && a.Enemy == e) return tiedB && b.Valid ? b.Enemy : null;
            if (tiedB && b.Valid && b.Enemy == e) return tiedA && a.Valid ? a.Enemy : null;
            return null;
        }

        private bool Ties(Enemy e) { return tiedA && a.Enemy == e || tiedB && b.Enemy == e; }
        private Vector3 EndA { get { return tiedA ? a.Enemy.Position : pegA; } }
        private Vector3 EndB { get { return tiedB ? b.Enemy.Position : pegB; } }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame neither ages the strand nor runs the crossing check.
            if (dt <= 0f) return;
            life -= dt;
            // A tied end whose enemy is gone breaks without a tug, since there is nobody left to
            // pull.
            if (life <= 0f || tiedA && !a.Valid || tiedB && !b.Valid)
            {
                Snap(false);
                return;
            }
            lastA = EndA; lastB = EndB;
            // stretched past the weapon's snap length: break with a tug
            if ((lastB - lastA).sqrMagnitude > weapon.StrandSnapLength * weapon.StrandSnapLength) { Snap(true); return; }
            // The wobble dies out over about a third of a second after each hit, falling 3 per
            // second from 1.
            twang = Mathf.MoveTowards(twang, 0f, dt * 3f);
            Draw(lastA, lastB);
            tick -= dt;
            // Crossings are checked every Tick (0.25 s) rather than every frame; the rope still
            // redraws each frame.
            if (tick > 0f) return;
            tick = Tick;
            Cross(lastA, lastB);
        }

        private void Draw(Vector3 p0, Vector3 p1)
        {
            // Slack shrinks as the ends pull apart; a recent twang makes it wobble.
            // Thins out over the last Fade seconds of its life
            float load = Mathf.Clamp01(Vector3.Distance(p0, p1) / weapon.StrandSnapLength);
            // Slack runs from TripStun (0.6) when the ends touch down to 0.04 at snap length; at
            // half length it is 0.32.
            RopeVisual.SetSag(line, p0, p1, Mathf.Lerp(TripStun, 0.04f, load) + twang * 0.3f * Mathf.Sin(Time.time * 45f));
            // Width scales by the life left over Fade, so with 0.2 s left it is drawn at half
            // width.
            line.widthMultiplier = width * Mathf.Clamp01(life / Fade);
        }

        // Whoever's in the area is hit at most once per TangleEvery. A trip stuns them
        // and passes under flyers; a free reach slows them
        private void Cross(Vector3 p0, Vector3 p1)
        {
            Vector3 dir = p1 - p0; dir.y = 0f;
            float len = dir.magnitude;
            // Ends closer than 0.1 on the ground plane give no usable direction, so nothing is
            // hit.
            if (len < 0.1f) return;
            dir /= len;
            List<Enemy> list = AreaHits.Rent();
            // The query circle covers the whole segment plus the hit width and a 1-unit margin for
            // enemy radius.
            EnemyRegistry.Query((p0 + p1) * 0.5f, len * 0.5f + Width + 1f, list, true);
            foreach (Enemy e in list)
            {
                // Hurled enemies and the strand's own ends are never caught by it.
                if (!e.IsAlive || e.IsHurled || Ties(e)) continue;
                if (trip && e.Definition.flying) continue;
                Vector3 w = e.Position - p0; w.y = 0f;
                // Projects the enemy onto the segment, clamped to its ends, so the hit area is a
                // capsule rather than an infinite strip.
                float t = Mathf.Clamp(Vector3.Dot(w, dir), 0f, len);
                if ((w - dir * t).sqrMagnitude > (Width + e.Radius) * (Width + e.Radius)) continue;
                // The slow is reapplied on every tick the enemy is in reach, before the per-enemy
                // cooldown is checked.
                if (!trip) e.Slow(Slow, 0.5f);
                if (ready.TryGetValue(e, out float next) && Time.time < next) continue; // tangled already
                ready[e] = Time.time + TangleEvery;
                twang = 1f;
                if (trip)
                {
                    e.Stun(TripStun);
                    // popup at most once per Fade
                    if (Time.time < popupReady) { weapon.StrandHit(e, 1.5f, dir); continue; }
                    popupReady = Time.time + Fade;
                    DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + TripStun), "TRIPPED!", RopeBoyKit.RopeColor, 1f);
                }
                weapon.StrandHit(e, trip ? 1.5f : 1f, dir);
            }
            AreaHits.Return(list);

            // never pruned otherwise
            if (ready.Count > 64) ready.Clear();
        }

        // Breaks the strand. With a tug, two live tied enemies are pushed toward each
        // other; either way it bursts at its middle and hands itself back
        public void Snap(bool tug)
        {
            // An inactive strand has already been released, so a second Snap does nothing.
            if (!gameObject.activeSelf) return;
            if (tug && tiedA && tiedB && a.Valid && b.Valid)
            {
                // Height is dropped so the tug stays on the ground; enemies at the same spot get a
                // zero push.
                Vector3 d = b.Enemy.Position - a.Enemy.Position; d.y = 0f;
                a.Enemy.Push(d.normalized * SnapTug);
                b.Enemy.Push(-d.normalized * SnapTug);
            }
            Fx.Burst(FxKind.Debris, Vector3.Lerp(lastA, lastB, 0.5f), RopeBoyKit.RopeColor, 4, 3f, 0.05f, Fade, 0.1f);
            RopeFire.Burst(Vector3.Lerp(lastA, lastB, 0.5f), fire.Level, 0.7f);
            SnapLiveHoly(Vector3.Lerp(lastA, lastB, 0.5f));
            Sfx.Play(SfxId.Whoosh, 0.2f, 1.9f, 0.06f);
            // The release callback owns what happens next; the strand is assumed to be switched
            // off there.
            release?.Invoke(this);
        }
    }
}
