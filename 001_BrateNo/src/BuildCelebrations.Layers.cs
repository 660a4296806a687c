/*
 * Drives a set of celebration layers that animate props, particles, lines and sounds around a hero
 * over a timed stage. Each layer responds to CelebrationStage calls: Begin builds its props or
 * lines, Tick advances them each frame by comparing the stage time s.T with the climax time
 * s.Climax, Beat adds strikes on beats, and Climax fires the big moment and can switch props into
 * free, velocity-driven flight. Timing is shaped with CelebrationStage.S windows and EaseOutBack
 * pops, and most visuals fade with s.Out. Continuous emitters build up a fractional debt from rate
 * times dt and spend it in whole units, so their output does not depend on frame rate.
 */
using UnityEngine;

namespace BrateNo
{
    public static partial class BuildCelebrations
    {
        // ===================================================================
        // SWARM - props orbit the hero, then burst, fly off or rise away.
        // ===================================================================

        public sealed partial class Swarm : CelebrationLayer
        {
            public int Count = 10;
            public int Rings = 1;
            public float Radius = 1.7f;
            public float Height = 0.6f;
            public float Spread = 0.3f;
            public float Speed = 160f;
            public float Size = 0.25f;
            public float From = 0.3f;
            public bool Follow = true;

            /// <summary>
            /// Per-prop state read and written by Tick and Climax. Loose items fly freely after
            /// release, and Gone items are skipped from then on.
            /// </summary>
            readonly System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();
            /// <summary>
            /// Stays at -1 until Climax releases the items. Tick treats a negative value as not yet
            /// released, so the props keep fading with s.Out.
            /// </summary>
            float looseAt = -1f;

            sealed class Item
            {
                public Transform T;
                public Renderer R;
                public Vector3 Scale;
                public Vector3 Pos;
                public Vector3 Vel;
                public Vector3 Along;
                public Vector3 Out;
                public float Phase;
                public float Lift;
                public float Seed;
                public float Spin;
                public int Ring;
                public bool Loose;
                public bool Gone;
                public Color C;
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                // Height comes from the model's feet or the feet anchor, but x and z are forced to
                // the stage centre, so the orbit stays centred horizontally even if the hero
                // drifts.
                var center = Follow ? s.ModelFeet : s.At(Anchor.Feet);
                center.x = s.Centre.x;
                center.z = s.Centre.z;

                // Used only for Converge: it ramps from 0 to 1 during the 0.4 s before the climax,
                // pulling the orbit inward and speeding it up.
                float gather = End == SwarmEnd.Converge
                    ? CelebrationStage.S(s.Climax - 0.4f, s.Climax, s.T)
                    : 0f;
                // At full gather the orbit shrinks to 12% of Radius; for example, 1.7 becomes
                // 0.204.
                float orbit = Radius * (1f - 0.88f * gather);
                // Lifts the whole swarm by up to Rise as the time runs from From to the climax.
                float risen = Rise * CelebrationStage.S(From, s.Climax, s.T);
                // Once items have been released in a mode other than Hold, the s.Out fade no
                // longer applies to orbiting props.
                float fade = End == SwarmEnd.Hold || looseAt < 0f ? s.Out : 1f;

                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item.Gone) continue;

                    if (item.Loose)
                    {
                        // Seconds since release, which drives the shrink-out below.
                        float since = s.T - looseAt;
                        // Rise items keep their launch velocity with no gravity; every other loose
                        // item falls at 9 units/s².
                        float g = End == SwarmEnd.Rise ? 0f : 9f;
                        item.Vel += Vector3.down * g * dt;
                        item.Pos += item.Vel * dt;
                        item.Spin += dt * 720f;

                        item.T.SetPositionAndRotation(
                            item.Pos, CelebrationStage.Orient(Shape, item.Vel, item.Out, item.Spin));

                        // Shrinks from full size at 0.35 s after release to nothing at 1 s.
                        float shrink = 1f - CelebrationStage.S(0.35f, 1f, since);
                        item.T.localScale = item.Scale * Mathf.Max(0.001f, shrink);

                        // The spark chance per frame scales with dt and is tripled while loose,
                        // giving denser trails in flight than in orbit.
                        if (Trail > 0f && Random.value < Trail * dt * 3f)
                            CelebrationParticles.Emit(FxKind.Spark, item.Pos,
                                -item.Vel * 0.05f, item.C, 0.14f, 0.35f);

                        // Hides a fully shrunk item and marks it Gone so no later frame touches
                        // it.
                        if (shrink <= 0.001f)
                        {
                            item.Gone = true;
                            item.T.gameObject.SetActive(false);
                        }
                        continue;
                    }

                    // Arrivals are staggered by 0.035 s per index, so item 10 starts popping at
                    // From + 0.35.
                    float arrive = From + i * 0.035f;
                    // EaseOutBack can overshoot 1, which gives a brief bounce before the prop
                    // settles at full scale.
                    float pop = CelebrationStage.EaseOutBack(
                        CelebrationStage.S(arrive, arrive + 0.35f, s.T)) * fade;

                    // The angle in degrees advances by Speed per second after From. With Speed
                    // 160, half a second after From it has moved Phase + 80°, or 1.6 times that at
                    // full gather.
                    float ang = (item.Phase + Speed * Mathf.Max(0f, s.T - From) * (1f + 0.6f * gather)) * Mathf.Deg2Rad;
                    // Tilts each ring's plane about a horizontal axis that is yawed by ring index
                    // (180/Rings degrees apart) plus Seed*20 degrees. Max(1, Rings) keeps the
                    // division defined when Rings is 0.
                    var tilt = Tilt != 0f
                        ? Quaternion.AngleAxis(Tilt,
                            Quaternion.Euler(0f, item.Ring * 180f / Mathf.Max(1, Rings) + item.Seed * 20f, 0f) * Vector3.right)
                        : Quaternion.identity;
                    var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    float lift = Height + item.Lift + risen
                        + (Wobble > 0f ? Mathf.Sin(s.T * 3f + item.Seed * 6.28f) * Wobble : 0f);

                    // Final position: the centre, raised by the lift, plus the tilted radial
                    // direction times the current orbit radius.
                    var p = center + Vector3.up * lift + tilt * dir * orbit;
                    // Tangent of the circle, flipped when Speed is negative so it points the way
                    // the prop travels. Zero speed counts as positive.
                    item.Along = tilt * new Vector3(-dir.z, 0f, dir.x) * Mathf.Sign(Speed == 0 ? 1 : Speed);
                    // Radial direction, kept so Climax can fling the item outward from where it
                    // is.
                    item.Out = tilt * dir;
                    item.Pos = p;
                    // Tumble spins every prop; otherwise only Coin and Card turn, at 220°/s, and
                    // other shapes hold still.
                    item.Spin = Tumble
                        ? s.T * 400f + item.Seed * 360f
                        : (Shape == Piece.Coin || Shape == Piece.Card ? s.T * 220f : 0f);

                    item.T.SetPositionAndRotation(p, CelebrationStage.Orient(Shape, item.Along, item.Out, item.Spin));

                    var sc = item.Scale;
                    // The 0.001 floor keeps the scale from reaching exactly zero.
                    item.T.localScale = sc * Mathf.Max(0.001f, pop);

                    // Trails start only once the prop is more than half grown in.
                    if (Trail > 0f && pop > 0.5f && Random.value < Trail * dt)
                        CelebrationParticles.Emit(FxKind.Spark, p, -item.Along * 0.5f,
                            item.C, 0.12f, 0.4f);
                }
            }

            public override void Climax(CelebrationStage s)
            {
                // Hold skips the release entirely, so props keep orbiting and fade out with s.Out.
                if (End == SwarmEnd.Hold) return;

                // The release time feeds both the shrink timer in Tick and the switch of fade to
                // 1.
                looseAt = s.T;
                foreach (var item in items)
                {
                    if (item.Gone) continue;
                    switch (End)
                    {
                        case SwarmEnd.Burst:
                        case SwarmEnd.Converge:
                            // Burst and Converge pop each prop into sparks and hide it at once, so
                            // nothing goes loose.
                            CelebrationParticles.Burst(FxKind.Spark, item.Pos, item.C, 10, 6f, 0.16f, 0.5f, 0.1f, 0f);
                            item.Gone = true;
                            item.T.gameObject.SetActive(false);
                            break;
                        case SwarmEnd.Rise:
                            item.Loose = true;
                            // Mostly straight up at 22–30 units/s with a small outward push; Tick
                            // applies no gravity to these.
                            item.Vel = Vector3.up * Random.Range(22f, 30f) + item.Out * 3f;
                            break;
                        default:
                            item.Loose = true;
                            // Flung outward at 15–22 units/s with some lift and a tangential push
                            // of 4, so props peel off along their orbit before gravity pulls them
                            // down.
                            item.Vel = item.Out * Random.Range(15f, 22f)
                                       + Vector3.up * Random.Range(2f, 6f)
                                       + item.Along * 4f;
                            break;
                    }
                }
            }
        }

        // ===================================================================
        // BOLTS - lightning. A crackle of arcs to the ground while it
        // builds, a ring of strikes at every beat, and a full ring at the
        // climax with an optional strike on the hero.
        // ===================================================================

        public sealed class Bolts : CelebrationLayer
        {
            public int PerBeat = 2;
            public int AtClimax = 8;
            public float Radius = 4.5f;
            public float Crackle;
            public float CrackleFrom = 0.4f;
            public bool OnHero;
            public Color Tint;
            public float Width = 0.28f;

            /// <summary>
            /// Fractional arcs owed, carried between frames.
            /// </summary>
            float crackDebt;
            /// <summary>
            /// Counter that rises with every arc and is passed to the hands anchor.
            /// </summary>
            int crackN;

            public override void Tick(CelebrationStage s, float dt)
            {
                // Crackle runs only from CrackleFrom until 0.6 s after the climax, and only when
                // Crackle is positive.
                if (Crackle <= 0f || s.T < CrackleFrom || s.T > s.Climax + 0.6f) return;

                // A steady jittering arc, so the audience feels the room charging.
                crackDebt += Crackle * dt;
                var tint = s.Pick(Tint);
                // For example, Crackle 30 at dt 0.016 adds 0.48 per frame, which gives about one
                // arc every two frames.
                while (crackDebt >= 1f)
                {
                    var from = s.At(Anchor.Hands, crackN++);
                    float a = Random.value * Mathf.PI * 2f;
                    float d = Random.Range(1.2f, 3.2f);
                    var to = s.At(Anchor.Feet) + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                    // Snaps the arc's end to the ground plus 0.05 so it lands on the surface.
                    to.y = s.GroundAt(to) + 0.05f;

                    s.Arc(from, to, tint, Width * 0.45f, Random.Range(0.10f, 0.18f));
                    // A small spark splash marks the point where each arc lands.
                    CelebrationParticles.Burst(FxKind.Spark, to, tint, 4, 3f, 0.1f, 0.25f, 0.1f, 0f);
                    crackDebt -= 1f;
                }
            }

            public override void Beat(CelebrationStage s, int i)
            {
                // Each beat places PerBeat strikes at random angles, at 45–100% of Radius.
                for (int n = 0; n < PerBeat; n++)
                    StrikeAround(s, Radius * Random.Range(0.45f, 1f), Random.value * 360f);
            }

            public override void Climax(CelebrationStage s)
            {
                float start = Random.value * 360f;
                // Spaces the strikes evenly from a random start angle, so 8 strikes land 45°
                // apart. Max(1, …) guards the division, and the loop does not run when AtClimax is
                // 0.
                for (int k = 0; k < AtClimax; k++)
                    StrikeAround(s, Radius, start + k * 360f / Mathf.Max(1, AtClimax));

                // The strike on the hero is 1.8 times wider and lasts longer than a ring strike.
                if (OnHero) s.Strike(s.At(Anchor.Feet), s.Pick(Tint), Width * 1.8f, 0.5f);
            }

            void StrikeAround(CelebrationStage s, float r, float deg)
            {
                // Yawing forward by deg and scaling it by r places the point on a circle around
                // the feet, and the next line drops it to ground height.
                var p = s.At(Anchor.Feet) + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * r;
                p.y = s.GroundAt(p);
                s.Strike(p, s.Pick(Tint), Width, 0.32f);
            }
        }

        // ===================================================================
        // FOUNTAIN - a continuous spray off the hero: fairy dust, sakura
        // petals, flame, snow.
        // ===================================================================

        public sealed class Fountain : CelebrationLayer
        {
            public FxKind Kind = FxKind.Spark;
            public Anchor At;
            public float From = 0.3f;
            public float To = -1f;      // -1 = stop at the climax so it doesn't cover the burst
            public float Rate = 40f;
            public float Size = 0.15f;
            public float Life = 0.8f;
            public float Spread = 1f;
            public Vector3 Velocity = new Vector3(0f, 4f, 0f);
            public float Ring;
            public float Swirl;
            public Color[] Tints;

            /// <summary>
            /// Fractional particles owed from Rate*dt, spent one at a time below.
            /// </summary>
            float debt;
            /// <summary>
            /// Particle counter, passed to the anchor and the tint pick.
            /// </summary>
            int n;

            public override void Tick(CelebrationStage s, float dt)
            {
                float end = To < 0f ? s.Climax : To;
                // Emits only inside [From, end]; when To is negative, end is the climax.
                if (s.T < From || s.T > end) return;

                debt += Rate * dt;
                // Velocity is given in hero space: x is sideways, y is up and z is the facing
                // direction. Sideways is up × facing.
                var fwd = s.FacingNow;
                var sideways = Vector3.Cross(Vector3.up, fwd);

                while (debt >= 1f)
                {
                    var c = s.At(At, n);
                    var v = sideways * Velocity.x + Vector3.up * Velocity.y + fwd * Velocity.z
                            + Random.insideUnitSphere * Spread;

                    // Ring moves the spawn point onto a circle of that radius, and Swirl adds
                    // tangential speed around it. They use the same random angle, so a particle
                    // swirls around the point where it spawned.
                    if (Ring > 0f || Swirl != 0f)
                    {
                        float a = Random.value * Mathf.PI * 2f;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        c += dir * Ring;
                        v += new Vector3(-dir.z, 0f, dir.x) * Swirl;
                    }

                    // The tint is picked by the running count, so consecutive particles step
                    // through Tints.
                    CelebrationParticles.Emit(Kind, c, v, s.Pick(Tints, n), Size, Life);
                    n++;
                    debt -= 1f;
                }
            }
        }

        // ===================================================================
        // BLAST - one clean outward wave at the climax, on top of whatever is
        // orbiting. The burst and the ground ring say "this hit".
        // ===================================================================

        public sealed class Blast : CelebrationLayer
        {
            public FxKind Kind = FxKind.Spark;
            public Anchor At = Anchor.Chest;
            public int Count = 80;
            public int Rings = 2;
            public float Speed = 14f;
            public float Size = 0.22f;
            public float Life = 1.1f;
            public float Up;
            public float RingRadius = 20f;
            public Color[] Tints;

            public override void Climax(CelebrationStage s)
            {
                // Fires one burst per tint, with Count split between them. For example, 80 over 3
                // tints gives 26 each, because integer division drops the remainder of 2.
                int groups = Tints != null && Tints.Length > 0 ? Tints.Length : 1;
                for (int i = 0; i < groups; i++)
                    CelebrationParticles.Burst(Kind, s.At(At), s.Pick(Tints, i),
                        Count / groups, Speed, Size, Life, 0.3f, Up);

                // The first ring in the layer's tint, the rest in the stage's hot colour.
                var p = s.At(Anchor.Feet) + Vector3.up * 0.15f;
                // Each further ring is 35% smaller in radius: 20 for the first ring, 13 for the
                // second with the defaults.
                for (int k = 0; k < Rings; k++)
                    LevelUpRing.Spawn(p, RingRadius * (1f - 0.35f * k), k == 0 ? s.Pick(Tints, 0) : s.Hot);
                // Adds a single puff ring at 55% of RingRadius with 48 particles whenever any
                // rings are drawn.
                if (Rings > 0) CelebrationParticles.Ring(FxKind.Puff, p, s.Pick(Tints, 0), RingRadius * 0.55f, 48, 0.5f, 0.55f);
            }
        }

        // ===================================================================
        // SPIRES - a ring of crystals that pop up from the ground in
        // sequence (ice, fangs, flames), then either stay until the stage
        // ends or launch as a parting gift.
        // ===================================================================

        public sealed class Spires : CelebrationLayer
        {
            public Piece Shape = Piece.Spike;
            public int Count = 8;
            public float Radius = 3.2f;
            public float Size = 1f;
            public float From = 0.5f;
            public float Stagger = 0.1f;
            public SpireEnd End;
            public Color[] Tints;

            sealed class Item
            {
                public Transform T;
                public Renderer R;
                public Vector3 Scale;
                public Vector3 Base;
                public Vector3 Vel;
                public Vector3 Pos;
                public float Spin;
                public bool Loose;
                public Color C;
            }
            readonly System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();

            float looseAt = -1f;
            /// <summary>
            /// Climax sets flash to 1, and Tick decays it at 2 per second, so it lasts half a
            /// second.
            /// </summary>
            float flash;

            public override void Begin(CelebrationStage s)
            {
                var c = s.At(Anchor.Feet);
                // Places Count spires evenly around the feet from a random start angle and drops
                // each one to ground height.
                float a0 = Random.value * 360f;
                for (int i = 0; i < Count; i++)
                {
                    var item = new Item { C = s.Pick(Tints, i) };
                    float a = (a0 + i * 360f / Count) * Mathf.Deg2Rad;
                    var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                    p.y = s.GroundAt(p);
                    item.Base = p;
                    item.T = s.Prop(Shape, item.C, Size, out item.R, out item.Scale);
                    // Starts at zero scale so the spire stays invisible until its pop window in
                    // Tick.
                    item.T.localScale = Vector3.zero;
                    items.Add(item);
                }
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                flash = Mathf.Max(0f, flash - dt * 2f);
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item.Loose)
                    {
                        // Flung spires fall at 12 units/s² and tumble, then shrink away between
                        // 0.3 s and 1.1 s after release.
                        item.Vel += Vector3.down * 12f * dt;
                        item.Pos += item.Vel * dt;
                        item.Spin += dt * 540f;
                        item.T.SetPositionAndRotation(item.Pos,
                            Quaternion.Euler(item.Spin, item.Spin * 0.6f, 0f));
                        item.T.localScale = item.Scale
                            * Mathf.Max(0.001f, 1f - CelebrationStage.S(0.3f, 1.1f, s.T - looseAt));
                        continue;
                    }

                    // Spires rise one after another, Stagger seconds apart, each popping over 0.3
                    // s.
                    float arrive = From + i * Stagger;
                    float pop = CelebrationStage.EaseOutBack(
                        CelebrationStage.S(arrive, arrive + 0.3f, s.T)) * s.Out;

                    // Rise from the ground, and for flames grow upward with a flicker.
                    float full = item.Scale.y * (Shape == Piece.Flame ? 1f : Shape == Piece.Spike ? 1f : 2f);
                    // Sinks the spire by (1 - pop) times full. Min clamps the EaseOutBack
                    // overshoot so the spire never rises above its base point.
                    var p = item.Base + Vector3.down * (1f - Mathf.Min(1f, pop)) * full;

                    // Flames get their forward axis pointed down and spin at 90°/s around it.
                    // Spike and Pin stay unrotated, and other shapes get a fixed yaw of 37° per
                    // index.
                    var rot = Shape == Piece.Flame
                        ? Quaternion.LookRotation(Vector3.down) * Quaternion.Euler(0f, 0f, s.T * 90f)
                        : (Shape == Piece.Spike || Shape == Piece.Pin
                            ? Quaternion.identity
                            : Quaternion.Euler(0f, i * 37f, 0f));
                    // Flames sit 0.15 above the ground. Shapes other than Spike are raised by half
                    // their full height.
                    if (Shape == Piece.Flame) p += Vector3.up * 0.15f;
                    else if (Shape != Piece.Spike) p += Vector3.up * full * 0.5f;

                    item.Pos = p;
                    item.T.SetPositionAndRotation(p, rot);
                    var sc = item.Scale;
                    // Stretches flames along z between 2.6 and 3.4 times, with each index out of
                    // phase, so they flicker.
                    if (Shape == Piece.Flame)
                        sc = new Vector3(sc.x * 1.3f, sc.y * 1.3f, sc.z * (3f + 0.4f * Mathf.Sin(s.T * 11f + i)));
                    item.T.localScale = sc * Mathf.Max(0.001f, pop);

                    // The climax flash only retints flames that have a renderer, fading from
                    // white-hot back to the item's colour.
                    if (flash > 0f && item.R != null && Shape == Piece.Flame)
                        s.Tint(item.R, Color.Lerp(item.C, Color.white, flash) * 1.6f);
                }
            }

            public override void Climax(CelebrationStage s)
            {
                flash = 1f;
                foreach (var item in items)
                {
                    // Every spire gives a spark puff at the climax, whatever End is set to.
                    CelebrationParticles.Burst(FxKind.Spark, item.Pos + Vector3.up * 0.5f,
                        Color.Lerp(item.C, Color.white, 0.5f), 8, 5f, 0.14f, 0.45f, 0.2f, 0.6f);
                    if (End == SpireEnd.Fling)
                    {
                        item.Loose = true;
                        // Flings each spire horizontally away from the feet at 10–16 units/s plus
                        // 7–11 upward. A spire sitting exactly at the feet gets a zero direction,
                        // so it only goes up.
                        var away = item.Base - s.At(Anchor.Feet);
                        away.y = 0f;
                        item.Vel = away.normalized * Random.Range(10f, 16f) + Vector3.up * Random.Range(7f, 11f);
                    }
                }
                // Set after the loop. Tick reads it only for loose items, so the order within the
                // frame does not matter.
                if (End == SpireEnd.Fling) looseAt = s.T;
            }
        }

        // ===================================================================
        // STRANDS - a rosette of light drawn from the hero's chest out to
        // points on the ground, with an optional shimmering net strung
        // between the arms.
        // ===================================================================

        public sealed class Strands : CelebrationLayer
        {
            public int Count = 8;
            public float Radius = 4.6f;
            public float From = 0.4f;
            public float Every = 0.09f;
            public float Width = 0.06f;
            public int Rungs = 2;
            public bool Live;
            public Color Tint;

            /// <summary>
            /// One two-point line per spoke, plus one line per rung crossing every spoke.
            /// </summary>
            LineRenderer[] spokes, rungs;
            /// <summary>
            /// Ground points where the spokes end, fixed at Begin.
            /// </summary>
            Vector3[] ends;
            float flash;

            public override void Begin(CelebrationStage s)
            {
                spokes = new LineRenderer[Count];
                ends = new Vector3[Count];
                var c = s.At(Anchor.Feet);
                float a0 = Random.value * 360f;

                for (int i = 0; i < Count; i++)
                {
                    float a = (a0 + i * 360f / Count) * Mathf.Deg2Rad;
                    var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                    p.y = s.GroundAt(p) + 0.05f;
                    ends[i] = p;
                    spokes[i] = Line(s, 2);
                }

                rungs = new LineRenderer[Rungs];
                for (int r = 0; r < Rungs; r++)
                {
                    // Rungs have Count + 1 points, and the last one repeats the first spoke's
                    // point, so the net closes without using the renderer's loop.
                    rungs[r] = Line(s, Count + 1);
                    rungs[r].loop = false;
                }
            }

            /// <summary>
            /// Creates a world-space, camera-facing LineRenderer under the stage root, using the
            /// beam material and no shadows.
            /// </summary>
            static LineRenderer Line(CelebrationStage s, int n)
            {
                var go = new GameObject("Strand");
                go.transform.SetParent(s.Root, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = s.BeamMat;
                lr.useWorldSpace = true;
                lr.positionCount = n;
                lr.textureMode = LineTextureMode.Stretch;
                lr.alignment = LineAlignment.View;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                return lr;
            }

            Vector3 Kink(Vector3 p)
                => Live ? p + Random.insideUnitSphere * 0.12f : p;

            public override void Tick(CelebrationStage s, float dt)
            {
                flash = Mathf.Max(0f, flash - dt * 2f);
                var tint = s.Pick(Tint);
                var src = s.Chest;
                float fade = s.Out;

                // Brightens the tint by 1.3, adds the flash, clamps each channel to 1, and carries
                // the stage fade in alpha.
                var bright = new Color(Mathf.Min(1f, tint.r * 1.3f + flash),
                                       Mathf.Min(1f, tint.g * 1.3f + flash),
                                       Mathf.Min(1f, tint.b * 1.3f + flash), fade);

                // Each spoke draws out from the chest to its point in turn.
                float firstDone = 1f;
                for (int i = 0; i < Count; i++)
                {
                    float at = From + i * Every;
                    // Each spoke extends from the chest to its end over 0.18 s, starting Every
                    // seconds after the previous spoke.
                    float draw = CelebrationStage.S(at, at + 0.18f, s.T);
                    // Tracks the least-drawn spoke, so the rungs fade in together with the last
                    // spoke to finish.
                    firstDone = Mathf.Min(firstDone, draw);
                    spokes[i].SetPosition(0, src);
                    spokes[i].SetPosition(1, Vector3.Lerp(src, ends[i], draw));
                    spokes[i].widthMultiplier = Width * (1f + 2f * flash);
                    spokes[i].startColor = spokes[i].endColor = bright;
                }

                // Rungs join the same point on neighbouring spokes; wait until
                // the spokes are out, and let them shiver when Live.
                for (int r = 0; r < rungs.Length; r++)
                {
                    // Spaces rungs evenly along the spokes; with 2 rungs they sit at 1/3 and 2/3
                    // of the length.
                    float frac = (r + 1f) / (rungs.Length + 1f);
                    for (int i = 0; i <= Count; i++)
                    {
                        var a = ends[i % Count];
                        // Each join sags by 0.3 times frac, so the outer rungs droop more. Joins
                        // use the spokes' full end points, not their partly drawn tips.
                        var join = Vector3.Lerp(src, a, frac) + Vector3.down * 0.3f * frac;
                        rungs[r].SetPosition(i, Kink(join));
                    }
                    rungs[r].widthMultiplier = Width * 0.7f * (1f + 2f * flash);
                    // The rung alpha is scaled by firstDone, so rungs stay invisible until every
                    // spoke is fully out.
                    var rb = bright; rb.a *= firstDone;
                    rungs[r].startColor = rungs[r].endColor = rb;
                }

                // Spoke tips are kinked after being set from the Lerp, so the jitter never
                // accumulates from one frame to the next.
                if (Live)
                    for (int i = 0; i < Count; i++)
                        spokes[i].SetPosition(1, Kink(spokes[i].GetPosition(1)));
            }

            public override void Climax(CelebrationStage s)
            {
                flash = 1f;
                var tint = s.Pick(Tint);
                var src = s.Chest;

                // The light takes off: a few sparks along each spoke fly
                // outward toward its far end.
                for (int i = 0; i < Count; i++)
                {
                    var d = ends[i] - src;
                    // Emits four sparks at 0%, 10%, 20% and 30% along each spoke, all flying
                    // toward its far end.
                    for (int k = 0; k < 4; k++)
                        CelebrationParticles.Emit(FxKind.Spark,
                            src + d * (k * 0.1f),
                            d.normalized * Random.Range(9f, 14f),
                            Color.Lerp(tint, Color.white, 0.5f), 0.22f, 0.45f);
                }
            }
        }

        // ===================================================================
        // FIREWORKS - rockets that burst high above the ground, one after
        // another, with a quicker volley at the finale.
        // ===================================================================

        public sealed class Fireworks : CelebrationLayer
        {
            public int Count = 5;
            public int Finale = 6;
            public float From = 0.5f;
            public float Every = 0.35f;
            public float Height = 9f;
            public float Spread = 4f;
            public Color[] Tints;

            sealed class Rocket
            {
                public Vector3 Pos;
                public Vector3 Vel;
                public float Fuse;
                public Color C;
            }
            readonly System.Collections.Generic.List<Rocket> rockets = new System.Collections.Generic.List<Rocket>();

            /// <summary>
            /// Count of rockets launched so far. It caps the timed launches and cycles the tints.
            /// </summary>
            int launched;
            float nextAt;

            /// <summary>
            /// Schedules the first launch at From.
            /// </summary>
            public override void Begin(CelebrationStage s) => nextAt = From;

            void Launch(CelebrationStage s, float fuse)
            {
                float a = Random.value * Mathf.PI * 2f;
                // Launch and target share one random bearing. The rocket starts 1 to Spread/2 from
                // the feet and aims at Spread out and 80–115% of Height up.
                var from = s.At(Anchor.Feet) + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(1f, Spread * 0.5f);
                var to = s.At(Anchor.Feet) + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Spread
                         + Vector3.up * Height * Random.Range(0.8f, 1.15f);
                // A velocity of (to - from) / fuse makes the rocket reach its target exactly when
                // the fuse runs out, on a straight path with no gravity.
                rockets.Add(new Rocket
                {
                    Pos = from,
                    Vel = (to - from) / fuse,
                    Fuse = fuse,
                    C = s.Pick(Tints, launched),
                });
                launched++;
                Sfx.Play(SfxId.Whoosh, 0.35f, 1.6f, 0.15f);
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                // The while loop lets several launches catch up in one long frame. Timed launches
                // stop at Count and at 0.3 s before the climax.
                while (launched < Count && s.T >= nextAt && s.T < s.Climax - 0.3f)
                {
                    Launch(s, 0.6f);
                    nextAt += Every;
                }

                // Iterates backward so RemoveAt does not skip the next rocket.
                for (int i = rockets.Count - 1; i >= 0; i--)
                {
                    var r = rockets[i];
                    r.Pos += r.Vel * dt;
                    r.Fuse -= dt;
                    CelebrationParticles.Emit(FxKind.Spark, r.Pos, -r.Vel * 0.08f + Random.insideUnitSphere,
                        Color.Lerp(r.C, Color.white, 0.5f), 0.14f, 0.35f);

                    if (r.Fuse <= 0f)
                    {
                        // Bursting a rocket spawns a coloured shell, a white core, a stage pop and
                        // a sound, then removes it.
                        CelebrationParticles.Burst(FxKind.Spark, r.Pos, r.C, 46, 9f, 0.24f, 1.1f, 0.1f, 0f);
                        CelebrationParticles.Burst(FxKind.Spark, r.Pos, Color.white, 12, 4f, 0.16f, 0.6f, 0.1f, 0f);
                        s.Pop(r.Pos, r.C, 5f, 14f);
                        Sfx.Play(SfxId.Pop, 0.45f, Random.Range(0.6f, 0.9f), 0.1f);
                        rockets.RemoveAt(i);
                    }
                }
            }

            public override void Climax(CelebrationStage s)
            {
                // Finale rockets use short 0.3–0.5 s fuses and are not capped by Count. They also
                // advance launched, so their tints continue the cycle.
                for (int i = 0; i < Finale; i++)
                    Launch(s, Random.Range(0.3f, 0.5f));
            }
        }

        // ===================================================================
        // WINGS - feathers that rise behind the hero: flame or light.
        // ===================================================================

        public sealed class Wings : CelebrationLayer
        {
            public int Feathers = 6;
            public float Span = 2.1f;
            public float From = 0.5f;
            public float Flap = 16f;
            public bool Fire;
            public Color Tint;
            public Color Tint2;

            readonly System.Collections.Generic.List<(Transform t, Renderer r, int side, int slot)> feathers
                = new System.Collections.Generic.List<(Transform, Renderer, int, int)>();
            Transform root;
            /// <summary>
            /// Spread factor: 0.75 before the climax, 1.15 after it.
            /// </summary>
            float open;

            public override void Begin(CelebrationStage s)
            {
                // Attaches to the rig's chest bone when there is one, otherwise to the model. With
                // neither, no wings are built and Tick does nothing.
                var parent = s.Rig != null && s.Rig.Chest != null ? s.Rig.Chest : s.Model;
                if (parent == null) return;

                var go = new GameObject("Build wings");
                go.transform.SetParent(parent, false);
                // Places the wing root slightly up and behind the parent's origin.
                go.transform.localPosition = new Vector3(0f, 0.25f, -0.22f);
                s.Attach(go);
                root = go.transform;

                // Side takes -1 and 1 to mirror the left and right wings, each with Feathers
                // feathers.
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < Feathers; i++)
                    {
                        Transform t;
                        Renderer r;
                        if (Fire)
                            t = s.Make("Feather", FlameShapes.Flame(2, 2.4f), s.FlameMat, out r, root);
                        else
                        {
                            var bladeGo = Prims.Make(PrimitiveType.Quad, Color.white, root, "Feather", false, false);
                            r = bladeGo.GetComponent<Renderer>();
                            r.sharedMaterial = s.BeamMat;
                            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            t = bladeGo.transform;
                        }
                        feathers.Add((t, r, side, i));
                    }
            }

            public override void Tick(CelebrationStage s, float dt)
            {
                if (root == null) return;
                // Wings grow in over 0.6 s from From, can overshoot with EaseOutBack, and fade
                // with s.Out.
                float grow = CelebrationStage.EaseOutBack(CelebrationStage.S(From, From + 0.6f, s.T)) * s.Out;
                // They open wider into the finish and beat more gently after it.
                open = Mathf.Lerp(0.75f, 1.15f, CelebrationStage.S(s.Climax - 0.1f, s.Climax + 0.2f, s.T));
                // The flap is a 5.5 rad/s sine whose amplitude comes from Flag.
                float flap = Mathf.Sin(s.T * 5.5f) * Flag(s);

                var tint = s.Pick(Tint);
                // A Tint2 with zero alpha counts as unset and falls back to the stage's hot
                // colour.
                var tint2 = Tint2.a > 0f ? Tint2 : s.Hot;

                foreach (var f in feathers)
                {
                    // Spreads slots from 0 to 1 across the wing; a single feather sits at 0.5.
                    float frac = Feathers > 1 ? f.slot / (Feathers - 1f) : 0.5f;
                    // The upward angle runs from -15° at the first slot to 75° at the last, scaled
                    // by open, plus the flap.
                    float tip = Mathf.Lerp(-15f, 75f, frac) * open + flap;
                    // Feathers are longest at frac 0.35 and shorter toward both ends. At frac 1,
                    // |0.65|*1.4 = 0.91 gives about 0.64 times Span.
                    float len = Span * Mathf.Lerp(1f, 0.6f, Mathf.Abs(frac - 0.35f) * 1.4f) * Mathf.Max(0.001f, grow);

                    float r = tip * Mathf.Deg2Rad;
                    // Mirrors across x by side and sweeps back by -0.35 in z before normalising.
                    var dir = new Vector3(f.side * Mathf.Cos(r), Mathf.Sin(r), -0.35f).normalized;

                    if (Fire)
                    {
                        // Flame feathers point along dir.
                        f.t.localPosition = Vector3.zero;
                        f.t.localRotation = Quaternion.LookRotation(-dir);
                        float wdt = 0.32f * Mathf.Max(0.001f, grow);
                        // Dividing by 2.4 turns the mesh's built length into len.
                        f.t.localScale = new Vector3(wdt, wdt, len / 2.4f);
                    }
                    else
                    {
                        // A quad is centred half its length out along dir and rotated so its x
                        // axis follows dir, which puts its root at the wing origin.
                        f.t.localPosition = dir * len * 0.5f;
                        f.t.localRotation = Quaternion.FromToRotation(Vector3.right, dir);
                        f.t.localScale = new Vector3(len, 0.24f * Mathf.Max(0.001f, grow), 1f);
                    }

                    var c = Color.Lerp(tint, tint2, frac);
                    // Blends from tint to tint2 across the wing, brightens it by 1.4, and caps
                    // alpha at 0.9 even when grow overshoots.
                    s.Tint(f.r, new Color(c.r * 1.4f, c.g * 1.4f, c.b * 1.4f, 0.9f * Mathf.Min(1f, grow)));
                }
            }

            /// <summary>
            /// Flap amplitude drops to 40% over the 0.2 s around the climax, so the wings beat more
            /// gently afterwards.
            /// </summary>
            float Flag(CelebrationStage s)
                => Flap * (1f - CelebrationStage.S(s.Climax - 0.1f, s.Climax + 0.1f, s.T) * 0.6f);
        }
    }
}
