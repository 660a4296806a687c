/*
 * Drives a thrown lasso through three timed phases and draws it each frame. Create builds the
 * inactive object with its loop and rope lines. Launch takes the hand from the weapon, resets the
 * timers and effects, and draws once. Update then advances WindUp, Flight and Cinch on the shared
 * timer t, moving centre and the drawn radius shown. Along the way it calls LassoToss,
 * LassoThrown, LassoLanded and Cinched on the weapon in that order, then hands itself back through
 * release. Update releases at once while hand or owner is null, so Launch has to run before the
 * object can do anything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A lasso live in the air: spins over your head while the cast winds up, travels
    // for the flight time, then its radius shrinks down for the cinch, dragging what it caught.
    // Like RopeStrand it's its own object, and it keeps the hand out while it's held.
    public class LassoLoop : MonoBehaviour
    {
        private RopeShock shock;
        private RopeHalo holy;
        /// <summary>
        /// Vertex count of the ring; Draw spaces them 360/24 = 15 degrees apart.
        /// </summary>
        private const int LoopPoints = 24;
        private const int MaxCaught = 12;
        /// <summary>
        /// The ring's drawn radius while held, and where Flight's growth starts.
        /// </summary>
        private const float HeldRadius = 0.42f;
        private const float Arc = 1.6f; // the rope line's width over the look's RopeWidth
        private const float Pull = 5f;
        private enum Phase : byte { WindUp, Flight, Cinch }

        private LineRenderer loop, rope;
        private RopeFire fire;
        private Transform flare;

        private RopeWeapon weapon;
        private Transform hand, owner;
        private Vector3 target, from, centre;
        /// <summary>
        /// t is time within the current phase and resets at each phase change; spin is in degrees
        /// and keeps growing.
        /// </summary>
        private float radius, windUp, flight, cinch, t, spin, shown;
        private Phase phase;
        private readonly List<EnemyRef> caught = new List<EnemyRef>(MaxCaught);
        /// <summary>
        /// held is true between HandOut and HandHome; tossed keeps LassoToss to one call per
        /// launch.
        /// </summary>
        private bool held, tossed;
        private System.Action<LassoLoop> release;

        // the electrified spark on the flare, made on the first Electrify
        private Transform liveSpark;

        private void DressLiveHoly()
        {
            shock = RopeShock.On(this).Cord(loop, true, 1f).Cord(rope, false, 1f);
            holy = RopeHalo.On(this).Cord(loop, true, 1f).Cord(rope, false, 1f);
        }
        // switched off while held: give the hand back
        private void OnDisable()
        {
            // Only gives the hand back if Launch took it.
            if (!held) return;
            held = false;
            if (weapon != null) weapon.HandHome(hand, false);
        }

        public static LassoLoop Create()
        {
            GameObject go = new GameObject("Lasso");
            go.transform.SetParent(World.Root, false);
            LassoLoop lo = go.AddComponent<LassoLoop>();
            lo.loop = RopeVisual.MakeLine(go.transform, "Loop", 0.06f);
            lo.loop.positionCount = LoopPoints;
            lo.loop.loop = true;
            lo.rope = RopeVisual.MakeLine(go.transform, "Rope", 0.05f);
            lo.fire = RopeFire.On(lo).Cord(lo.loop, true, 1f, 0f).Cord(lo.rope, false, 1f, 0f);
            lo.DressLiveHoly();
            lo.flare = new GameObject("Flare").transform; lo.flare.SetParent(go.transform, false);
            go.SetActive(false);
            return lo;
        }

        public void Light() { FuseFlame flame = FuseFlame.On(flare); flame.Lit = flame.Fused = true; fire.Fused = true; }

        // lights a shock-tinted spark on the flare and fuses the lasso's shock
        public void Electrify()
        {
            // Made once and reused; Launch puts it out again.
            if (liveSpark == null)
            {
                liveSpark = new GameObject("Live").transform; liveSpark.SetParent(flare, false);
            }
            FuseFlame flame = FuseFlame.On(liveSpark);
            flame.Tint = StatusTuning.ShockColor;
            flame.Lit = flame.Fused = true; shock.Fused = true;
        }

        public void Launch(RopeWeapon weapon, Transform hand, Transform owner, Vector3 target, float radius, float windUp, float flight, float cinch, RopeLook look, System.Action<LassoLoop> release)
        {
            // Flight and cinch are floored at 0.05 so t / flight and t / cinch never divide by
            // zero; windUp is not floored.
            this.weapon = weapon; this.hand = hand; this.owner = owner; this.target = target; this.radius = radius; this.windUp = windUp; this.flight = Mathf.Max(0.05f, flight); this.cinch = Mathf.Max(0.05f, cinch); this.release = release;
            phase = Phase.WindUp; t = 0f; tossed = false;
            // A relaunch while still held does not take the hand a second time.
            if (!held) { held = true; weapon.HandOut(hand); }
            caught.Clear();
            RopeVisual.Style(loop, look.RopeWidth * 2f, look.Rope);
            // thinner than the loop
            RopeVisual.Style(rope, look.RopeWidth * Arc, look.Rope);
            centre = hand.position + Vector3.up * 0.2f;
            shown = HeldRadius;
            // A relaunch starts unlit, so Light and Electrify only show if they are called after
            // Launch.
            FuseFlame.Out(flare);
            if (liveSpark != null) FuseFlame.Out(liveSpark);
            fire.Set(weapon.FireLevel, false);
            shock.Set(weapon.ZapLevel, false);
            holy.Set(weapon.HolyLevel, false);
            Draw();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // Losing the hand or owner ends the lasso without calling Cinched.
            if (hand == null || owner == null) { release?.Invoke(this); return; }
            t += dt;
            // 900 degrees a second is 2.5 turns a second; cinching slows it to 160.
            spin += dt * (phase == Phase.Cinch ? 160f : 900f);
            switch (phase)
            {
                case Phase.WindUp:
                    {
                        centre = hand.position + Vector3.up * 0.2f;
                        // The toss fires LassoLead seconds before wind-up ends: windUp 0.5 and
                        // lead 0.2 fire at t ≥ 0.3. A lead at or above windUp fires on the first
                        // frame.
                        if (!tossed && t >= windUp - weapon.LassoLead)
                        {
                            tossed = true;
                            weapon.LassoToss(target);
                        }
                        if (t >= windUp)
                        {
                            phase = Phase.Flight; t = 0f;
                            from = centre;
                            weapon.LassoThrown();
                        }
                        break;
                    }
                case Phase.Flight:
                    {
                        float z = Mathf.Clamp01(t / flight);
                        // The arc height is 6.4·z·(1−z), which peaks at 1.6 when z = 0.5 and is 0
                        // at both ends. So at landing centre equals target.
                        centre = Vector3.Lerp(from, target, z) + Vector3.up * (6.4f * z * (1f - z));
                        // The square root opens the ring early: at z = 0.25 it is already halfway
                        // from HeldRadius to radius.
                        shown = Mathf.Lerp(HeldRadius, radius, Mathf.Sqrt(z));
                        if (z >= 1f)
                        {
                            phase = Phase.Cinch;
                            t = 0f;
                            // Catch runs once, at landing; enemies that enter the ring later are
                            // never added.
                            Catch();
                            weapon.LassoLanded(centre);
                        }
                        break;
                    }
                default:
                    {
                        float z = Mathf.Clamp01(t / cinch);
                        // z² makes the shrink start slowly; it ends at 30% of radius.
                        shown = Mathf.Lerp(radius, radius * 0.3f, z * z);
                        // drag whatever was caught toward the centre as it bites down
                        foreach (EnemyRef c in caught)
                            if (c.Valid)
                            {
                                Vector3 w = centre - c.Enemy.Position; w.y = 0f;
                                // The push scales with horizontal distance from the centre, at 40
                                // times that per second.
                                c.Enemy.Push(w * 40f * dt);
                            }
                        // Cinched gets the caught list before release; the return skips Draw.
                        if (z >= 1f) { weapon.Cinched(centre, caught); release?.Invoke(this); return; }
                        break;
                    }
            }
            Draw();
        }

        private void Catch()
        {
            List<Enemy> list = AreaHits.Rent();
            // Searches 0.4 beyond the radius around target, which is where centre lands.
            EnemyRegistry.Query(target, radius + 0.4f, list, true);
            foreach (Enemy e in list)
            {
                if (!e.IsAlive) continue;
                // Once 12 are caught, the rest of the query results are skipped.
                if (caught.Count >= MaxCaught) break;
                caught.Add(new EnemyRef(e));
            }
            AreaHits.Return(list);
            Fx.Burst(FxKind.Puff, target, new Color(0.7f, 0.62f, 0.5f, 0.8f), 6, 1.5f, 0.3f, 0.4f, radius * 0.5f);
            Sfx.Play(SfxId.Whoosh, 0.25f, 1.5f, 0.06f);
        }

        private void Draw()
        {
            // the ring wobbles more while it's being wound up
            float sagX = (phase == Phase.WindUp ? 0.3f : 0.06f) * shown;
            float rad = spin * Mathf.Deg2Rad;
            flare.position = centre;
            for (int i = 0; i < LoopPoints; i++)
            {
                // Adding rad turns the whole ring; the vertical term uses u + rad/2, so the wobble
                // drifts relative to the spin.
                float u = i * Mathf.PI * 2f / LoopPoints + rad;
                loop.SetPosition(i, centre + new Vector3(Mathf.Cos(u) * shown, Mathf.Sin(u + rad * 0.5f) * sagX, Mathf.Sin(u) * shown));
            }
            Vector3 a = hand.position - centre; a.y = 0f;
            // The rope meets the ring at the point facing the hand. If the hand is within 0.1
            // horizontally of the centre, it uses forward instead.
            Vector3 mouth = centre + (a.sqrMagnitude > 0.01f ? a.normalized : Vector3.forward) * shown;
            // The rope hangs slacker while in flight.
            RopeVisual.SetSag(rope, hand.position, mouth, phase == Phase.Flight ? 0.3f : 0.05f);
        }
    }
}
