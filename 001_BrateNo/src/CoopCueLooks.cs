/*
 * Plays the visible and audible side of a co-op teammate's attacks and hero abilities from cues,
 * and gives the aim values and expected landing points those cues are built around. Play turns a
 * cue into a Ctx and dispatches it to one lambda per weapon type or hero id. Each lambda draws
 * fading or moving lines, flies or places pooled bodies, and queues delayed steps through After.
 * Tick must run once per frame to fire due steps, advance every line and body, and recycle
 * finished ones. All state is static: capped pools parented under one root that EnsureRoot makes
 * lazily under World.Root and Clear destroys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class CoopCueLooks
    {
        /// <summary>
        /// Values handed out by AimFor; this class only stores and returns them. The three flags
        /// default to false, so an entry that names none of them leaves all three off.
        /// </summary>
        public struct Aim
        {
            public float Range, Interval, HitInterval;
            public bool Ground, NoFire, NoHits;
        }

        /// <summary>
        /// Returned for a null or unlisted weapon type: range 12, interval 0.2, hit interval 0.5,
        /// every flag false.
        /// </summary>
        static readonly Aim Default = new Aim { Range = 12f, Interval = 0.2f, HitInterval = 0.5f };
        /// <summary>
        /// Keyed by the exact runtime type, so a subclass of a listed weapon does not match its
        /// parent's entry and gets Default instead.
        /// </summary>
        static readonly Dictionary<Type, Aim> aims = new Dictionary<Type, Aim>
        {
            [typeof(RopeWeapon)] = new Aim { Range = 11f, Interval = 0.3f, HitInterval = 0.5f },
            [typeof(BottleWeapon)] = new Aim { Range = 14f, Interval = 0.3f, HitInterval = 0.5f, Ground = true },
            [typeof(TwinRiflesWeapon)] = new Aim { Range = 20f, Interval = 0.09f, HitInterval = 0.3f },
            [typeof(JunkWeapon)] = new Aim { Range = 14f, Interval = 0.25f, HitInterval = 0.5f },
            [typeof(DailySpecialWeapon)] = new Aim { Range = 13f, Interval = 0.3f, HitInterval = 0.5f, Ground = true },
            [typeof(MopSweepWeapon)] = new Aim { Range = 5f, Interval = 0.25f, HitInterval = 0.5f },
            [typeof(FinalNoticeWeapon)] = new Aim { Range = 14f, Interval = 0.3f, HitInterval = 0.5f },
            [typeof(PillowFightWeapon)] = new Aim { Range = 4f, Interval = 0.25f, HitInterval = 0.5f },
            [typeof(SprayWeapon)] = new Aim { Range = 7f, Interval = 0.15f, HitInterval = 0.4f },
            [typeof(PartyFavorsWeapon)] = new Aim { Range = 12f, Interval = 0.25f, HitInterval = 0.5f, Ground = true },
            [typeof(BaitAndSwitchWeapon)] = new Aim { Range = 16f, Interval = 0.4f, HitInterval = 0.6f },
            [typeof(RightOfWayWeapon)] = new Aim { Range = 7f, Interval = 0.2f, HitInterval = 1f, NoFire = true, NoHits = true },
            [typeof(TheHumWeapon)] = new Aim { Range = 12f, Interval = 0.3f, HitInterval = 0.3f },
            [typeof(SayCheeseWeapon)] = new Aim { Range = 11f, Interval = 0.3f, HitInterval = 0.6f },
            [typeof(SixFeetUnderWeapon)] = new Aim { Range = 4.5f, Interval = 0.25f, HitInterval = 0.5f, Ground = true },
            [typeof(TeamSpiritWeapon)] = new Aim { Range = 4f, Interval = 0.2f, HitInterval = 0.4f },
            [typeof(MagicBoltWeapon)] = new Aim { Range = 16f, Interval = 0.12f, HitInterval = 0.4f },
            [typeof(LightningWeapon)] = new Aim { Range = 16f, Interval = 0.15f, HitInterval = 0.4f, Ground = true },
            [typeof(AuraWeapon)] = new Aim { Range = 4f, Interval = 0.9f, HitInterval = 0.9f },
            [typeof(OrbitWeapon)] = new Aim { Range = 4f, Interval = 0.6f, HitInterval = 0.6f },
        };

        /// <summary>
        /// Pool caps. When a pool is full, the new line or body is simply not made and its effect
        /// skips that piece; Launch and Reach decide what happens to the callbacks then.
        /// </summary>
        const int MaxLines = 48;
        const int MaxBodies = 72;
        /// <summary>
        /// Once this many delayed steps are waiting, further ones are dropped rather than run.
        /// </summary>
        const int MaxLater = 96;

        /// <summary>
        /// A pooled line is free while its renderer is disabled. Entries whose renderer was
        /// destroyed are pruned in Tick.
        /// </summary>
        static readonly List<LineFx> lines = new List<LineFx>();
        /// <summary>
        /// A pooled body is free while its GameObject is inactive; grapple tips stay active but are
        /// stepped by their line, not by Tick.
        /// </summary>
        static readonly List<BodyFx> bodies = new List<BodyFx>();
        /// <summary>
        /// Kept in the order added, not sorted by time; Tick scans the whole list each frame.
        /// </summary>
        static readonly List<Later> later = new List<Later>();
        /// <summary>
        /// Parent of every pooled object. It is null before the first effect, after Clear, and (by
        /// Unity's null rules) once a torn-down world has destroyed it.
        /// </summary>
        static Transform root;
        /// <summary>
        /// One shared unlit white material for every line; each line's own color comes from the
        /// renderer's start and end colors, so sharing it is enough.
        /// </summary>
        static Material lineMat;

        /// <summary>
        /// Palette for the looks below. Steam, FishLine and Smoke carry their own alpha below 1.
        /// </summary>
        static readonly Color RopeTan = new Color(0.86f, 0.74f, 0.5f);
        static readonly Color Iron = new Color(0.35f, 0.35f, 0.4f);
        static readonly Color Glass = new Color(0.45f, 0.75f, 0.35f);
        static readonly Color GlassBits = new Color(0.75f, 0.95f, 0.7f);
        static readonly Color Dust = new Color(0.7f, 0.65f, 0.55f);
        static readonly Color Laser = new Color(0.35f, 0.85f, 1f);
        static readonly Color Junk = new Color(0.55f, 1f, 0.4f);
        static readonly Color JunkGrey = new Color(0.55f, 0.55f, 0.5f);
        static readonly Color Bag = new Color(0.12f, 0.2f, 0.12f);
        static readonly Color Slop = new Color(0.82f, 0.7f, 0.38f);
        static readonly Color SlopPuddle = new Color(0.6f, 0.5f, 0.25f);
        static readonly Color Steam = new Color(0.95f, 0.95f, 0.95f, 0.7f);
        static readonly Color MopYellow = new Color(0.98f, 0.9f, 0.25f);
        static readonly Color Suds = new Color(0.75f, 0.92f, 1f);
        static readonly Color Ghost = new Color(0.75f, 0.45f, 1f);
        static readonly Color Dream = new Color(0.55f, 0.6f, 1f);
        static readonly Color Shadow = new Color(0.2f, 0.12f, 0.3f);
        static readonly Color Feather = new Color(0.97f, 0.97f, 1f);
        static readonly Color Toxic = new Color(0.75f, 0.95f, 0.2f);
        static readonly Color Bomb = new Color(0.3f, 0.32f, 0.3f);
        static readonly Color FishLine = new Color(0.9f, 0.95f, 1f, 0.8f);
        static readonly Color Lure = new Color(0.2f, 0.85f, 0.7f);
        static readonly Color Water = new Color(0.45f, 0.75f, 1f);
        static readonly Color StopRed = new Color(1f, 0.2f, 0.15f);
        static readonly Color GoGreen = new Color(0.3f, 1f, 0.4f);
        static readonly Color Paint = new Color(0.95f, 0.95f, 0.9f);
        static readonly Color Bee = new Color(1f, 0.8f, 0.2f);
        static readonly Color Smoke = new Color(0.62f, 0.62f, 0.64f, 0.8f);
        static readonly Color FlashWhite = new Color(1f, 1f, 0.92f);
        static readonly Color Dirt = new Color(0.45f, 0.33f, 0.2f);
        static readonly Color Grave = new Color(0.18f, 0.14f, 0.1f);
        static readonly Color MascotBlue = new Color(0.5f, 0.82f, 1f);
        static readonly Color Claw = new Color(1f, 0.3f, 0.25f);
        static readonly Color Star = new Color(1f, 0.92f, 0.4f);
        static readonly Color Fire = new Color(1f, 0.45f, 0.1f);
        static readonly Color Bolt = new Color(0.6f, 0.85f, 1f);
        static readonly Color Holy = new Color(1f, 0.9f, 0.5f);
        static readonly Color Steel = new Color(0.85f, 0.88f, 0.95f);
        /// <summary>
        /// AnyBalloon picks one of these five at random for each balloon.
        /// </summary>
        static readonly Color[] Balloons =
        {
            new Color(1f, 0.3f, 0.35f),
            new Color(0.3f, 0.6f, 1f),
            new Color(1f, 0.85f, 0.25f),
            new Color(0.45f, 0.95f, 0.45f),
            new Color(1f, 0.45f, 0.9f),
        };

        // A mirror of each attack's own aiming rule, so the blast matches the blow.
        public static Aim AimFor(Type weapon)
        {
            // A null type is tested first because a Dictionary lookup with a null key throws.
            Aim aim;
            return weapon != null && aims.TryGetValue(weapon, out aim) ? aim : Default;
        }

        // Where each hero's ability is expected to land, from its start and aim.
        public static Vector3 AbilityTarget(string hero, Vector3 start, Vector3 aim)
        {
            // Most heroes land at start + aim × distance × factor, e.g. drunkunc: 15 × 0.38 = 5.7
            // units along aim when aim has length 1. The aim is not normalized here, so its length
            // scales the result. A hero missing from the list, or a null string, lands 6 along
            // aim.
            switch (hero)
            {
                // Casts from 0.4 above start along aim tilted up by 0.2 and renormalized, up to 15
                // units, ignoring triggers. With aim (1,0,0) the ray runs along about (0.98,
                // 0.196, 0); with no hit the point is 10.5 along it, roughly 10.3 ahead and 2.5
                // above start.
                case "ropeboy":
                    Vector3 origin = start + Vector3.up * 0.4f;
                    Vector3 forward = (aim + Vector3.up * 0.2f).normalized;
                    return Physics.Raycast(origin, forward, out RaycastHit hit, 15f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                        ? hit.point : origin + forward * 10.5f;
                case "drunkunc": return start + aim * 15f * 0.38f;
                case "major": return start + aim * 19f * 0.42f;
                case "lunchlady": return start + aim * 17f * 0.45f;
                case "nightjanitor": return start + aim * 21f * 0.6f;
                case "repoman": return start + aim * 24f * 0.4f;
                case "exterminator": return start + aim * 13f * 0.5f;
                // 4.6 × 1.8, so 8.28 along aim.
                case "clown": return start + aim * 4.6f * 1.8f;
                case "nightfisherman": return start + aim * 14f * 0.55f;
                case "crossingguard": return start + aim * 16f * 0.55f;
                case "beekeeper": return start + aim * 15f * 0.45f;
                case "photographer": return start + aim * 20f * 0.36f;
                case "gravedigger": return start + aim * 20f * 0.5f;
                case "mascot": return start + aim * 18f * 0.45f;
                // A flat 7, with no factor.
                case "trashwizard": return start + aim * 7f;
                default: return start + aim * 6f;
            }
        }

        /// <summary>
        /// Unscaled time, so effects keep aging and moving when Time.timeScale is 0 or changed.
        /// Every Born and At stamp uses this same clock.
        /// </summary>
        static float Now => Time.unscaledTime;

        // ------------------------------------------------------------------
        // Every effect, across every world, torn down at once.
        // ------------------------------------------------------------------
        public static void Clear()
        {
            // Objects are destroyed one by one before the root, then every list is cleared; the
            // delayed queue is emptied too, so no pending step runs after this.
            foreach (var f in lines) if (f.Line != null) UnityEngine.Object.Destroy(f.Line.gameObject);
            foreach (var b in bodies) if (b.T != null) UnityEngine.Object.Destroy(b.T.gameObject);
            lines.Clear();
            bodies.Clear();
            later.Clear();
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            root = null;
        }

        /// <summary>
        /// Returns false while World.Root is missing; every New... helper then returns null and the
        /// looks draw nothing.
        /// </summary>
        static bool EnsureRoot()
        {
            // Unity's null check also reads a destroyed root as null, which is what starts the
            // reset below after a world change.
            if (root != null) return true;
            // The first effect after a world change: forget anything a torn-down
            // world left behind.
            lines.Clear();
            bodies.Clear();
            if (World.Root == null) return false;
            root = new GameObject("Co-op teammate attacks").transform;
            // Parented with worldPositionStays false, so the new root takes World.Root's local
            // frame.
            root.SetParent(World.Root, false);
            AttackFx.Watch(root);
            return true;
        }

        // ------------------------------ recycled scribbles ------------------

        static LineFx NewLine(LineKind kind, Color color, float width, float life, int points)
        {
            if (!EnsureRoot()) return null;
            LineFx f = null;
            for (int i = 0; i < lines.Count; i++)
            {
                LineFx l = lines[i];
                // A renderer destroyed but not yet pruned by Tick is skipped here.
                if (l.Line != null && !l.Line.enabled) { f = l; break; }
            }
            if (f == null)
            {
                if (lines.Count >= MaxLines) return null;
                var go = new GameObject("Teammate attack line");
                go.transform.SetParent(root, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.numCapVertices = 2;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (lineMat == null) lineMat = Prims.UnlitMat(Color.white);
                lr.sharedMaterial = lineMat;
                f = new LineFx { Line = lr };
                lines.Add(f);
            }
            // Each per-use field a line reads is reset so no earlier anchor, tip, callback or sag
            // carries over. From, To, Dir, Out, Hold, Radius, Half and Trail are left for Reach
            // and Sweep, the only callers whose kinds read them.
            f.Kind = kind;
            f.Color = color;
            f.Born = Now;
            f.Life = Mathf.Max(0.05f, life);
            f.Anchor = null;
            f.Anchored = false;
            f.Tip = null;
            f.OnReach = null;
            f.Reached = false;
            f.Sag = 0f;
            f.Line.positionCount = points;
            f.Line.startWidth = width;
            f.Line.endWidth = width;
            f.Line.startColor = f.Line.endColor = color;
            // Enabling last marks the line as taken for the pool search above.
            f.Line.enabled = true;
            return f;
        }

        // One pooled body, styled for its job. A free body of the same shape is
        // reused, and its material is swapped either way.
        static BodyFx NewBody(BodyKind kind, PrimitiveType shape, Color color, Vector3 scale, float life)
        {
            if (!EnsureRoot()) return null;
            BodyFx b = null;
            for (int i = 0; i < bodies.Count; i++)
            {
                BodyFx x = bodies[i];
                // Bees and plain primitives never stand in for each other: a bee carries wing
                // transforms, and a primitive of another shape would draw the wrong mesh.
                if (x.T == null || x.Active || x.IsBee || x.Shape != shape) continue;
                b = x;
                break;
            }
            if (b == null)
            {
                if (bodies.Count >= MaxBodies) return null;
                var go = Prims.Make(shape, color, root, "Teammate attack " + shape, false, true);
                b = new BodyFx
                {
                    T = go.transform,
                    R = go.GetComponent<Renderer>(),
                    Shape = shape,
                };
                // Set only once, when the body is first made; reused bodies keep it.
                b.R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bodies.Add(b);
            }
            // Replaced on every use, since a reused body may still wear the color of its last job.
            b.R.sharedMaterial = Prims.GlowMat(color);
            return Ready(b, kind, scale, life);
        }

        /// <summary>
        /// Like NewBody, but only inactive bees are reused. A new bee gets a random Seed between 0
        /// and 10, which Buzz adds to the flap phase so several bees beat out of step.
        /// </summary>
        static BodyFx NewBee(float life)
        {
            if (!EnsureRoot()) return null;
            BodyFx b = null;
            for (int i = 0; i < bodies.Count; i++)
            {
                BodyFx x = bodies[i];
                if (x.T == null || x.Active || !x.IsBee) continue;
                b = x;
                break;
            }
            if (b == null)
            {
                if (bodies.Count >= MaxBodies) return null;
                var t = new GameObject("Teammate attack bee").transform;
                t.SetParent(root, false);
                HiveBee.Build(t, 1f, out Transform wingL, out Transform wingR);
                b = new BodyFx
                {
                    T = t,
                    R = t.GetComponentInChildren<Renderer>(),
                    IsBee = true,
                    WingL = wingL,
                    WingR = wingR,
                    Seed = UnityEngine.Random.value * 10f,
                };
                bodies.Add(b);
            }
            // A bee is always a Fly body at unit scale.
            return Ready(b, BodyKind.Fly, Vector3.one, life);
        }

        // Every pooled body passes through this before it is shown again.
        static BodyFx Ready(BodyFx b, BodyKind kind, Vector3 scale, float life)
        {
            // Follow and OnLand are cleared, so a reused body never runs a previous job's
            // callback; From, To and Offset are left for the caller to set.
            b.Kind = kind;
            b.Born = Now;
            b.Life = Mathf.Max(0.05f, life);
            b.Scale = scale;
            b.Spin = Vector3.zero;
            b.Arc = 0f;
            b.Follow = null;
            b.Following = false;
            b.OnLand = null;
            b.T.localScale = scale;
            b.T.rotation = Quaternion.identity;
            // Activating last is what marks the body as taken for the pool searches.
            b.T.gameObject.SetActive(true);
            return b;
        }

        // Recycles the body hanging off a line as well, since a grapple's tip
        // is a BodyFx it borrowed and has no life of its own.
        static void Release(LineFx f)
        {
            // A disabled renderer is what NewLine looks for, so this alone frees the line.
            if (f.Line != null) f.Line.enabled = false;
            if (f.Tip != null) Release(f.Tip);
            f.Tip = null;
            // Dropped so a released line can never fire its arrival callback later.
            f.OnReach = null;
        }

        static void Release(BodyFx b)
        {
            // Deactivation frees the body for reuse; the callbacks are dropped so it no longer
            // holds the closures that captured the cue's context.
            if (b.T != null) b.T.gameObject.SetActive(false);
            b.OnLand = null;
            b.Follow = null;
        }

        // ----------------------------- drawing an attack ---------------------

        // A straight line that fades out over its life.
        static void Beam(Vector3 from, Vector3 to, Color color, float width, float life)
        {
            LineFx f = NewLine(LineKind.Fade, color, width, life, 2);
            if (f == null) return;
            f.Line.SetPosition(0, from);
            f.Line.SetPosition(1, to);
        }

        // A lightning fork: the span cut into six pieces, each nudged off line.
        static void Jagged(Vector3 from, Vector3 to, Color color, float width, float life, float jitter)
        {
            LineFx f = NewLine(LineKind.Fade, color, width, life, 7);
            if (f == null) return;
            for (int i = 0; i < 7; i++)
            {
                float k = i / 6f;
                Vector3 p = Vector3.Lerp(from, to, k);
                if (i > 0 && i < 6) p += UnityEngine.Random.insideUnitSphere * jitter;
                f.Line.SetPosition(i, p);
            }
        }

        // A beam laid just above the ground between both points.
        static void Trail(Vector3 from, Vector3 to, Color color, float width, float life)
        {
            Beam(Ground(from) + Vector3.up * 0.25f, Ground(to) + Vector3.up * 0.25f,
                 color, width, life);
        }

        // A wedge: out along the aim, swung between the two edges and back.
        static void Fan(Vector3 from, Vector3 dir, float range, float half,
                        Color color, float width, float life)
        {
            LineFx f = NewLine(LineKind.Fade, color, width, life, 9);
            if (f == null) return;
            f.Line.SetPosition(0, from);
            for (int i = 0; i < 7; i++)
                f.Line.SetPosition(i + 1, from + Quaternion.Euler(0f, Mathf.Lerp(-half, half, i / 6f), 0f)
                                         * dir * range);
            f.Line.SetPosition(8, from);
        }

        // A thing thrown out and dragged back: the line reaches the target, holds,
        // and comes back in, carrying its tip body along.
        static LineFx Reach(Transform anchor, Vector3 to, Color color, float width,
                            float outT, float hold, float backT, float sag,
                            BodyFx tip = null, Action<Vector3> onReach = null)
        {
            // Total life is out + hold + back, e.g. the rope's 0.2 + 0.04 + 0.22 = 0.46 s; Step
            // recovers the back time from Life.
            LineFx f = NewLine(LineKind.Reach, color, width, outT + hold + backT, 9);
            // With no line to carry it, the tip is released here, since Tick never ages Tip bodies
            // and it would otherwise stay active. The arrival callback then never fires.
            if (f == null) { if (tip != null) Release(tip); return null; }
            f.Anchor = anchor;
            // Records whether an anchor was given, so Step can tell a destroyed anchor (which
            // reads null and ends the line) from having none at all.
            f.Anchored = anchor != null;
            // Without an anchor the line starts at the target itself.
            f.From = anchor != null ? anchor.position : to;
            f.To = to;
            // Kept at least 0.02 because Step divides by it.
            f.Out = Mathf.Max(0.02f, outT);
            f.Hold = hold;
            f.Sag = sag;
            f.Tip = tip;
            if (tip != null)
            {
                // Marked Tip so Tick leaves it alone and Step moves it to the line's end.
                tip.Kind = BodyKind.Tip;
                tip.T.position = f.From;
            }
            f.OnReach = onReach;
            return f;
        }

        // A swing: an arc swept from one side of the aim to the other.
        static void Sweep(Transform anchor, Vector3 dir, float radius, float half,
                          Color color, float width, float life, float trail = 70f)
        {
            LineFx f = NewLine(LineKind.Sweep, color, width, life, 10);
            if (f == null) return;
            f.Anchor = anchor;
            f.Anchored = anchor != null;
            f.From = anchor != null ? anchor.position : Vector3.zero;
            f.Dir = dir;
            f.Radius = radius;
            f.Half = half;
            f.Trail = trail;
            Step(f, Now);
        }

        // A thing lobbed along an arc, optionally spinning; `onLand` arrives
        // with the landing point once it gets there.
        static void Fly(PrimitiveType shape, Color color, Vector3 scale,
                        Vector3 from, Vector3 to, float seconds, float arc,
                        Action<Vector3> onLand = null, float spin = 0f)
        {
            BodyFx b = NewBody(BodyKind.Fly, shape, color, scale, seconds);
            if (!Launch(b, from, to, arc, onLand)) return;
            b.Spin = spin > 0f ? UnityEngine.Random.onUnitSphere * spin : Vector3.zero;
            Vector3 v = to - from;
            if (v.sqrMagnitude > 0.01f) b.T.rotation = Quaternion.LookRotation(v);
        }

        // A pooled bee flown along an arc, its wings flapping on the way.
        static void FlyBee(Vector3 from, Vector3 to, float seconds, float arc,
                           Action<Vector3> onLand = null)
        {
            BodyFx b = NewBee(seconds);
            if (Launch(b, from, to, arc, onLand)) Buzz(b, 0f, Now);
        }

        // Runs `onLand` at once when there is no body left to fly, so the
        // landing effect still plays.
        static bool Launch(BodyFx b, Vector3 from, Vector3 to, float arc, Action<Vector3> onLand)
        {
            if (b == null) { onLand?.Invoke(to); return false; }
            b.From = from;
            b.To = to;
            b.Arc = arc;
            b.OnLand = onLand;
            b.T.position = from;
            return true;
        }

        /// <summary>
        /// The facing vector is the derivative of Tick's arc path: (To - From) + up × 4·Arc·(1 -
        /// 2k), so the bee tilts up at launch, levels at k = 0.5 and dips on the way down. Wings
        /// flap at 70 radians per second (about 11 flaps a second) between -70 and 40 degrees,
        /// mirrored left to right.
        /// </summary>
        static void Buzz(BodyFx b, float k, float now)
        {
            Vector3 v = b.To - b.From + Vector3.up * (b.Arc * 4f * (1f - 2f * k));
            if (v.sqrMagnitude > 0.0001f) b.T.rotation = Quaternion.LookRotation(v);
            float fl = Mathf.Sin(now * 70f + b.Seed) * 55f - 15f;
            if (b.WingL != null) b.WingL.localRotation = Quaternion.Euler(0f, 0f, fl);
            if (b.WingR != null) b.WingR.localRotation = Quaternion.Euler(0f, 0f, -fl);
        }

        // A body placed in the world for a while, optionally turned and
        // optionally following a transform; it shrinks away near its end.
        static BodyFx Prop(PrimitiveType shape, Color color, Vector3 at, Vector3 scale,
                           float life, Quaternion? rotation = null,
                           Transform follow = null, Vector3 offset = default)
        {
            BodyFx b = NewBody(BodyKind.Prop, shape, color, scale, life);
            if (b == null) return null;
            b.From = at;
            b.Follow = follow;
            b.Following = follow != null;
            b.Offset = offset;
            b.T.position = follow != null ? follow.position + offset : at;
            b.T.rotation = rotation ?? Quaternion.identity;
            return b;
        }

        // The working end of a grapple: borrowed from the pool, with no life of
        // its own, so the line that carries it owns when it folds.
        static BodyFx TipBody(PrimitiveType shape, Color color, float size) =>
            NewBody(BodyKind.Tip, shape, color, Vector3.one * size, 999f);

        /// <summary>
        /// A delay of zero or less runs the step at once, without the owner check. Otherwise the
        /// step is queued with its owner and skipped later if that teammate is gone; when 96 are
        /// waiting it is dropped.
        /// </summary>
        static void After(CoopAvatar owner, float delay, Action run)
        {
            if (delay <= 0f) { run(); return; }
            if (later.Count >= MaxLater) return;
            later.Add(new Later { At = Now + delay, Owner = owner, Run = run });
        }

        /// <summary>
        /// Probes from half a unit above p and accepts a ground height no more than 1 above p. E.g.
        /// p.y = 2 with ground found at 1.8 gives y 1.8; with no ground found the result falls back
        /// to 0.95 below p, y 1.05.
        /// </summary>
        static Vector3 Ground(Vector3 p) =>
            World.TryGround(p, p.y + 0.5f, out float g) && g <= p.y + 1f
                ? new Vector3(p.x, g, p.z) : p + Vector3.down * 0.95f;

        /// <summary>
        /// Horizontal unit vector, or zero when the level part is 0.01 long or less, e.g. (0.005,
        /// 3, 0.005) gives zero; Play then falls back to other directions.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.zero;
        }

        // A teammate's own sound, quietened with the distance from the listener
        // and silent beyond 45 m.
        static void Voice(SfxId id, Vector3 at, float volume, float pitch = 1f)
        {
            // The listener is the main camera, else the local player, else the sound's own point,
            // which plays at full volume.
            Camera cam = Camera.main;
            Vector3 ear = cam != null ? cam.transform.position
                : Player.Instance != null ? Player.Instance.Position : at;
            // Volume falls with the square of k: at 15 units k is 2/3 and volume is about 0.44 of
            // the request, at 30 units about 0.11.
            float k = 1f - Vector3.Distance(ear, at) / 45f;
            if (k <= 0f) return;
            Sfx.Play(id, volume * k * k, pitch, 0.06f);
        }

        // ------------------------------------------------------------------
        // Play
        // ------------------------------------------------------------------

        public static void Tick()
        {
            float now = Now;
            float dt = Time.unscaledDeltaTime;

            // Entries are removed before they run, and i is stepped back so no entry is skipped. A
            // step that queues more adds them at the end with At after now, so they wait for a
            // later frame.
            for (int i = 0; i < later.Count; i++)
            {
                if (now < later[i].At) continue;
                Later l = later[i];
                later.RemoveAt(i--);
                if (l.Owner == null) continue; // the teammate is gone
                // One failing step is logged and swallowed so the rest of the queue and the
                // frame's effects still run.
                try { l.Run(); }
                catch (Exception ex) { Debug.LogWarning("[Co-op] A teammate's attack effect failed: " + ex.Message); }
            }

            // Delayed steps still run with no root and may create one through EnsureRoot; lines
            // and bodies are only stepped once a root exists.
            if (root == null) return;
            for (int i = 0; i < lines.Count; i++)
            {
                LineFx f = lines[i];
                // A renderer destroyed elsewhere, such as with its world, is dropped from the pool
                // here.
                if (f.Line == null) { lines.RemoveAt(i--); continue; }
                if (!f.Line.enabled) continue;
                Step(f, now);
            }
            for (int i = 0; i < bodies.Count; i++)
            {
                BodyFx b = bodies[i];
                if (b.T == null) { bodies.RemoveAt(i--); continue; }
                // Free bodies and grapple tips are skipped; tips move with their line in Step.
                if (!b.Active || b.Kind == BodyKind.Tip) continue;
                float age = now - b.Born;
                switch (b.Kind)
                {
                    case BodyKind.Fly:
                        {
                            // k runs 0 to 1 over the flight. The height term 4·Arc·k(1-k) peaks at
                            // Arc at k = 0.5, e.g. 2.8 above the straight line for the bottle
                            // halfway through its 0.5 s.
                            float k = age / b.Life;
                            if (k >= 1f)
                            {
                                // The callback is taken before Release because Release clears it.
                                // Releasing first frees the body, so a landing that launches
                                // another object, like the junk bounce, can reuse it.
                                Action<Vector3> land = b.OnLand;
                                Vector3 at = b.To;
                                Release(b);
                                land?.Invoke(at);
                                break;
                            }
                            b.T.position = Vector3.Lerp(b.From, b.To, k)
                                         + Vector3.up * (b.Arc * 4f * k * (1f - k));
                            if (b.Spin != Vector3.zero) b.T.Rotate(b.Spin * dt, Space.World);
                            if (b.IsBee) Buzz(b, k, now);
                            break;
                        }
                    case BodyKind.Prop:
                        // Ends at the end of its life, or as soon as a followed transform has been
                        // destroyed.
                        if (age >= b.Life || (b.Following && b.Follow == null))
                            Release(b);
                        else
                        {
                            if (b.Following)
                                b.T.position = b.Follow.position + b.Offset
                                             + Vector3.up * (Mathf.Sin(age * 5f + i) * 0.08f);
                            // Full size for the first 75% of life, then linear down to nothing.
                            // E.g. life 2: shrinking starts at 1.5 s, and at 1.75 s the scale is
                            // half.
                            float shrink = age > b.Life * 0.75f
                                         ? 1f - (age - b.Life * 0.75f) / (b.Life * 0.25f) : 1f;
                            b.T.localScale = b.Scale * Mathf.Max(0.01f, shrink);
                        }
                        break;
                }
            }
        }

        static void Step(LineFx f, float now)
        {
            float age = now - f.Born;
            // A line ends when its life is up or when an anchor it was given has been destroyed;
            // Release also frees a grapple's tip.
            if (age >= f.Life || (f.Anchored && f.Anchor == null)) { Release(f); return; }
            switch (f.Kind)
            {
                case LineKind.Fade:
                    {
                        Color c = f.Color;
                        // Alpha falls linearly from the color's own alpha to zero over the life.
                        c.a *= 1f - age / f.Life;
                        f.Line.startColor = f.Line.endColor = c;
                        break;
                    }
                case LineKind.Reach:
                    {
                        // Follows the live anchor each frame, so the line stays attached to the
                        // hand or rod as the teammate moves.
                        Vector3 hand = f.Anchor != null ? f.Anchor.position : f.From;
                        float back = Mathf.Max(0.02f, f.Life - f.Out - f.Hold);
                        // Three phases: extend, hold at full, retract. With the rope's 0.2 / 0.04
                        // / 0.22 s: age 0.1 gives k 0.5, age 0.22 gives 1, age 0.35 gives 1 -
                        // 0.11/0.22 = 0.5.
                        float k = age < f.Out ? age / f.Out
                                : age < f.Out + f.Hold ? 1f : 1f - (age - f.Out - f.Hold) / back;
                        k = Mathf.Clamp01(k);
                        // Fires once, when extension finishes, at the target point; the callback
                        // is cleared before it runs, so the flag and the null both guard against a
                        // second call.
                        if (!f.Reached && age >= f.Out)
                        {
                            f.Reached = true;
                            Action<Vector3> cb = f.OnReach;
                            f.OnReach = null;
                            cb?.Invoke(f.To);
                        }
                        Vector3 end = Vector3.Lerp(hand, f.To, k);
                        int n = f.Line.positionCount;
                        for (int i = 0; i < n; i++)
                        {
                            float q = i / (n - 1f);
                            // The sag curve 4q(1-q) is zero at both ends and 1 at the midpoint, so
                            // the middle dips by Sag × k. E.g. the rope's 0.5 dips 0.5 at full
                            // reach; a negative sag, like the chain's -0.4, bows the line upward.
                            f.Line.SetPosition(i, Vector3.Lerp(hand, end, q)
                                                + Vector3.down * (f.Sag * k * 4f * q * (1f - q)));
                        }
                        if (f.Tip != null && f.Tip.T != null)
                            f.Tip.T.position = end;
                        break;
                    }
                case LineKind.Sweep:
                    {
                        // Centered 0.2 below the anchor, following it as the teammate moves; Dir
                        // stays the one fixed when the cue was played.
                        Vector3 at = (f.Anchor != null ? f.Anchor.position : f.From) + Vector3.down * 0.2f;
                        float swing = f.Life * 0.75f;
                        float lead = Mathf.Lerp(-f.Half, f.Half, Mathf.Clamp01(age / swing));
                        // The tail never passes the starting edge. For the mop (life 0.26, half
                        // 70, trail 70) the swing lasts 0.195 s; halfway, the lead is at 0 and the
                        // tail at -70, and at the end the lead is at 70 and the tail at 0.
                        float tail = Mathf.Max(-f.Half, lead - f.Trail);
                        int n = f.Line.positionCount;
                        for (int i = 0; i < n; i++)
                        {
                            float a = Mathf.Lerp(tail, lead, i / (n - 1f));
                            f.Line.SetPosition(i, at + Quaternion.Euler(0f, a, 0f) * f.Dir * f.Radius);
                        }
                        Color c = f.Color;
                        // Fades only after the swing ends, e.g. the mop at age 0.2275 is at half
                        // alpha.
                        if (age > swing) c.a *= 1f - (age - swing) / Mathf.Max(0.01f, f.Life - swing);
                        f.Line.endColor = c;
                        // The trailing end of the arc is drawn at 35% of the leading end's alpha.
                        c.a *= 0.35f;
                        f.Line.startColor = c;
                        break;
                    }
            }
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper one, so each of the five colors is
        /// equally likely.
        /// </summary>
        static Color AnyBalloon() => Balloons[UnityEngine.Random.Range(0, Balloons.Length)];

        // The dispatcher: a hero ability cue plays its hero's look, a weapon cue
        // plays its weapon's look, and anything unknown gets a generic one.
        public static void Play(CoopAvatar avatar, CoopCues.Cue c)
        {
            // Nothing plays for a missing avatar or while no world root exists.
            if (avatar == null || !EnsureRoot()) return;
            var def = avatar.Owner != null ? avatar.Owner.Definition : null;
            // A source of 255 marks a hero ability; any other value is read as an index into
            // WeaponCatalog.All.
            bool ability = c.Source == 255;
            // An ability aims from the cue's recorded start; a weapon aims from where the avatar
            // stands now. Straight-up or zero aims fall back to the avatar's facing, then to world
            // forward.
            var dir = Flat(c.Target - (ability ? c.Origin : avatar.transform.position));
            if (dir == Vector3.zero) dir = Flat(avatar.transform.forward);
            if (dir == Vector3.zero) dir = Vector3.forward;
            var x = new Ctx
            {
                Avatar = avatar,
                Anim = avatar.Animator,
                Rig = avatar.Rig,
                Origin = c.Origin,
                To = c.Target,
                Dir = dir,
                Size = Mathf.Clamp(c.Size, 0.25f, 6f),
                Level = Mathf.Max(1, c.Level),
                Variant = c.Variant,
                Accent = def != null ? def.Accent : Color.white,
            };
            if (ability)
            {
                // A hero with no look of its own here, or an avatar with no definition, gets
                // GenericAbility.
                if (def == null || !abilityLooks.TryGetValue(def.Id, out Action<Ctx> run))
                    run = GenericAbility;
                run(x);
                return;
            }
            // A source at or past the end of the catalog reads as no weapon and gets the generic
            // flash.
            Type weapon = c.Source < WeaponCatalog.All.Length ? WeaponCatalog.All[c.Source].Type : null;
            if (weapon != null && weaponLooks.TryGetValue(weapon, out Action<Ctx> strike))
                strike(x);
            else GenericFlash(x); // a weapon with no look of its own here
        }

        // The blow itself, when no look is known for the weapon: a glint where
        // it connects and a small one at the body.
        static void GenericFlash(Ctx x)
        {
            Vector3 body = x.Body + Vector3.up * 0.3f;
            // The beam is drawn only when the target is more than 1 unit from the body point, so
            // hits at arm's length show just the two glints.
            if ((x.To - body).sqrMagnitude > 1f)
                Beam(body, x.To, x.Accent, 0.05f, 0.12f);
            Fx.Burst(FxKind.Spark, x.To, x.Accent, 10, 4f, 0.15f, 0.3f, 0.1f);
            Fx.Burst(FxKind.Spark, body, x.Accent, 4, 2f, 0.12f, 0.2f, 0.1f);
        }

        /// <summary>
        /// A puff at the start, a ground streak to the end and a low whoosh, in the hero's accent
        /// color or white.
        /// </summary>
        static void GenericAbility(Ctx x)
        {
            Fx.Burst(FxKind.Puff, x.Origin, x.Accent, 12, 3f, 0.4f, 0.5f, 0.1f);
            Trail(x.Origin, x.To, x.Accent, 0.5f, 0.5f);
            x.Sound(SfxId.Whoosh, 0.35f, 0.8f);
        }

        // ==================================================================
        // Weapons, one look each
        // ==================================================================

        static readonly Dictionary<Type, Action<Ctx>> weaponLooks = new Dictionary<Type, Action<Ctx>>
        {
            [typeof(RopeWeapon)] = x =>
            {
                // Reach starts at the rig's weight point, falling back through the right hand to
                // the avatar. The iron tip grows 0.02 per level, and sparks fly once the line
                // arrives.
                float reach = x.Move(ArmMoves.Overhand, true);
                After(x.Avatar, reach, () =>
                {
                    Reach(x.Point("Weight"), x.To, RopeTan, 0.05f, 0.2f, 0.04f, 0.22f, 0.5f,
                        TipBody(PrimitiveType.Cube, Iron, 0.22f + 0.02f * x.Level),
                        p => Fx.Burst(FxKind.Spark, p, RopeTan, 5, 3f, 0.12f, 0.25f, 0.1f));
                    x.Sound(SfxId.Whoosh, 0.25f, 0.9f);
                });
            },
            [typeof(BottleWeapon)] = x =>
            {
                float reach = x.Move(ArmMoves.Overhand, true);
                After(x.Avatar, reach, () =>
                {
                    // Thrown from the right hand on an arc 2.8 high over 0.5 s, tumbling at 540
                    // degrees a second; the landing smashes into shards and a ring scaled by the
                    // cue's size.
                    Fly(PrimitiveType.Cube, Glass, new Vector3(0.13f, 0.13f, 0.32f),
                        x.At("HandR"), x.To, 0.5f, 2.8f, p =>
                        {
                            Fx.Burst(FxKind.Debris, p + Vector3.up * 0.2f, GlassBits, 10, 4f, 0.08f, 0.6f, 0.1f);
                            Fx.Ring(p + Vector3.up * 0.1f, Glass, 1.3f * x.Size, 14, 0.25f);
                            Voice(SfxId.Shatter, p, 0.3f);
                        }, spin: 540f);
                });
            },
            [typeof(TwinRiflesWeapon)] = x =>
            {
                // The shots alternate by variant: even ones fire from the right
                // muzzle, odd ones from the left.
                bool first = (x.Variant & 1) == 0;
                // Without a rig the shot starts from 0.3 above the body; beam width grows 0.01 per
                // level.
                Transform muzzle = x.Rig != null ? first ? x.Rig.MuzzleR : x.Rig.MuzzleL : null;
                Vector3 from = muzzle != null ? muzzle.position : x.Body + Vector3.up * 0.3f;
                if (x.Anim != null) { x.Anim.AimArm(first, x.To - from, 0.5f, 26f, 0.3f, float.NaN); x.Anim.Recoil(1.2f); }
                Beam(from, x.To, Laser, 0.07f + 0.01f * x.Level, 0.09f);
                Fx.Burst(FxKind.Spark, from, Laser, 3, 3f, 0.12f, 0.15f, 0.1f);
                Fx.Burst(FxKind.Spark, x.To, Laser, 5, 4f, 0.12f, 0.2f, 0.1f);
                x.Sound(SfxId.Pew, 0.16f, 1.1f);
            },
            [typeof(JunkWeapon)] = x =>
            {
                float reach = x.Move(ArmMoves.StaffJab, true);
                After(x.Avatar, reach, () =>
                {
                    // Prefers the rig's staff tip, then the named wand point with its fallbacks.
                    Vector3 tip = x.Rig != null && x.Rig.StaffTip != null
                                ? x.Rig.StaffTip.position : x.At("Wand");
                    // The scrap bounces off the target towards a random spot nearby.
                    Vector3 hop = x.To + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                                       * Vector3.forward * 3f;
                    // Each hop spins at 720 degrees a second; the second hop starts where the
                    // first landed.
                    Fly(PrimitiveType.Cube, JunkGrey, Vector3.one * 0.24f, tip, x.To, 0.3f, 0.6f, p =>
                    {
                        Fx.Burst(FxKind.Debris, p, Junk, 6, 3f, 0.1f, 0.4f, 0.1f);
                        Voice(SfxId.Clang, p, 0.2f, 1.2f);
                        Fly(PrimitiveType.Cube, JunkGrey, Vector3.one * 0.2f, p, hop, 0.25f, 1.2f, q =>
                            Fx.Burst(FxKind.Debris, q, Junk, 5, 3f, 0.1f, 0.4f, 0.1f), spin: 720f);
                    }, spin: 720f);
                });
            },
            // A ladle of slop lobbed at the target, leaving a steaming puddle.
            [typeof(DailySpecialWeapon)] = x =>
            {
                float reach = x.Move(ArmMoves.LadleLob, true);
                After(x.Avatar, reach, () =>
                    Fly(PrimitiveType.Sphere, Slop, Vector3.one * 0.35f, x.At("Ladle"), x.To, 0.55f, 2.5f,
                        p =>
                        {
                            // The puddle is a flattened cylinder 2.2 × size across and 0.02 thick,
                            // lasting 2.2 s.
                            float d = 2.2f * x.Size;
                            Prop(PrimitiveType.Cylinder, SlopPuddle, p + Vector3.up * 0.03f,
                                new Vector3(d, 0.02f, d), 2.2f);
                            Fx.Burst(FxKind.Puff, p + Vector3.up * 0.2f, Steam, 6, 1.2f, 0.4f, 0.8f, 0.1f);
                            Voice(SfxId.Splat, p, 0.3f);
                        }));
            },
            [typeof(MopSweepWeapon)] = x =>
            {
                x.Move(ArmMoves.MopSweep, true);
                // No wait on the move: the sweep starts with it, over a 3.2 × size radius and 140
                // degrees.
                Sweep(x.Self, x.Dir, 3.2f * x.Size, 70f,
                      MopYellow, 0.18f, 0.26f);
                // Puffs a beat behind the arc, where it has actually arrived.
                After(x.Avatar, 0.12f, () =>
                {
                    // Three puffs at -40, 0 and 40 degrees off the aim, 2.6 × size out from the
                    // feet where the teammate stands when the step runs.
                    for (int i = -1; i <= 1; i++)
                        Fx.Burst(FxKind.Puff, x.Feet + Quaternion.Euler(0f, i * 40f, 0f)
                                            * x.Dir * 2.6f * x.Size + Vector3.up * 0.15f,
                                 Suds, 3, 0.8f, 0.35f, 0.6f, 0.1f);
                });
                x.Sound(SfxId.Whoosh, 0.25f, 0.8f);
            },
            [typeof(FinalNoticeWeapon)] = x =>
            {
                float reach = x.Move(ArmMoves.ChainWhip, true);
                After(x.Avatar, reach, () =>
                {
                    // The negative sag bows the chain upward instead of down.
                    Reach(x.Point("HandR"), x.To, Ghost, 0.07f, 0.16f, 0.1f, 0.26f, -0.4f,
                        TipBody(PrimitiveType.Cube, Ghost, 0.3f),
                        p => Fx.Burst(FxKind.Spark, p, Ghost, 10, 3.5f, 0.15f, 0.4f, 0.1f));
                    x.Sound(SfxId.Chain, 0.3f);
                });
            },
            [typeof(PillowFightWeapon)] = x =>
            {
                // An odd variant swings overhead, an even one from the side; the ring radius is
                // 2.6 × size × 0.6.
                bool overhead = (x.Variant & 1) == 1;
                float reach = x.Move(overhead ? ArmMoves.PillowOverhead : ArmMoves.PillowSide, true);
                float r = 2.6f * x.Size;
                After(x.Avatar, reach, () =>
                {
                    Fx.Ring(x.Feet + Vector3.up * 0.1f, Dream, r * 0.6f, 20, 0.4f);
                    Fx.Burst(FxKind.Debris, x.Body + x.Dir, Feather, 10, 3f, 0.1f, 0.8f, 0.1f);
                    x.Sound(SfxId.Thwack, 0.25f, 1.2f);
                });
                // A shadow echo of the hit follows a moment later where it began.
                Vector3 echo = x.Feet;
                After(x.Avatar, reach + 0.35f,
                      () => Fx.Ring(echo + Vector3.up * 0.1f, Shadow, r * 0.6f, 20, 0.45f));
            },
            [typeof(SprayWeapon)] = x =>
            {
                Vector3 nozzle = x.At("Nozzle");
                if (x.Anim != null) x.Anim.AimArm(true, x.To - nozzle, 0.4f, 20f, 0.2f, float.NaN);
                // Four puffs at a quarter, half, three quarters and all of 6 × size from the
                // nozzle, each turned a random amount up to 20 degrees either way.
                float range = 6f * x.Size;
                for (int i = 1; i <= 4; i++)
                {
                    Vector3 puff = nozzle + Quaternion.Euler(0f, UnityEngine.Random.Range(-20f, 20f), 0f)
                                          * x.Dir * (range * i / 4f);
                    Fx.Burst(FxKind.Puff, puff, Toxic, 3, 1.2f, 0.3f + 0.12f * i, 0.6f, 0.1f);
                }
                x.Sound(SfxId.Spray, 0.2f, 1f);
            },
            // A balloon tossed over the target, which hangs there and then pops.
            [typeof(PartyFavorsWeapon)] = x =>
            {
                Color col = AnyBalloon();
                // Thrown with the left hand (right: false).
                float reach = x.Move(ArmMoves.BalloonToss, right: false);
                After(x.Avatar, reach, () =>
                    Fly(PrimitiveType.Sphere, col, new Vector3(0.45f, 0.55f, 0.45f),
                        x.At("Bunch"), x.To + Vector3.up * 1.6f, 0.6f, 1.2f, p =>
                        {
                            // On arrival the flying balloon becomes a 1.1 s prop; the pop at 1.05
                            // s lands just before that prop is released.
                            Prop(PrimitiveType.Sphere, col, p, new Vector3(0.45f, 0.55f, 0.45f), 1.1f);
                            After(x.Avatar, 1.05f, () =>
                            {
                                Fx.Burst(FxKind.Spark, p, col, 12, 4f, 0.12f, 0.4f, 0.1f);
                                Voice(SfxId.Pop, p, 0.3f);
                            });
                        }));
            },
            [typeof(BaitAndSwitchWeapon)] = x =>
            {
                x.Move(ArmMoves.RodStrike, true);
                // Cast with the move rather than after it; the ripple sits on the ground under
                // where the lure arrives.
                Reach(x.Point("RodTip"), x.To, FishLine, 0.03f, 0.12f, 0.15f, 0.4f, 1f,
                    TipBody(PrimitiveType.Cube, Lure, 0.16f),
                    p => Fx.Ring(Ground(p) + Vector3.up * 0.1f, Water, 0.8f, 12, 0.25f));
                x.Sound(SfxId.Reel, 0.25f, 1f);
            },
            [typeof(RightOfWayWeapon)] = x =>
            {
                // The feet are read at cue time, so the ring shows where the teammate stood when
                // signalling, even if they moved during the move's delay. Variant 0 is STOP,
                // anything else GO.
                Vector3 feet = x.Feet;
                if (x.Variant == 0)
                {
                    float reach = x.Move(ArmMoves.SignStop, true);
                    After(x.Avatar, reach, () =>
                    {
                        if (x.Anim != null) x.Anim.Stomp(0.6f);
                        // Radius 7 × size × 0.5, i.e. 3.5 × size.
                        Fx.Ring(feet + Vector3.up * 0.1f, StopRed, 7f * x.Size * 0.5f, 28, 0.35f);
                        using (AttackFx.Pause())
                            DamagePopups.Spawn(x.Body + Vector3.up * 2.4f, "STOP!", StopRed, 1.1f);
                        x.Sound(SfxId.Whistle, 0.4f);
                    });
                }
                else
                {
                    float reach = x.Move(ArmMoves.SignGo, true);
                    After(x.Avatar, reach, () =>
                    {
                        float r = 6.5f * x.Size;
                        Fx.Ring(feet + Vector3.up * 0.15f, GoGreen, r, 36, 0.55f);
                        Fx.Ring(feet + Vector3.up * 0.3f, new Color(1f, 1f, 1f, 0.7f), r * 0.7f, 24, 0.35f);
                        using (AttackFx.Pause())
                            DamagePopups.Spawn(x.Body + Vector3.up * 2.4f, "GO!", GoGreen, 1.1f);
                        x.Sound(SfxId.Bonk, 0.4f, 0.6f);
                    });
                }
            },
            [typeof(TheHumWeapon)] = x =>
            {
                // Integer division sets the swarm: level 1–2 sends 3 bees, 3–5 sends 4, 6–8 sends
                // 5, 9 and above 6. Each later bee takes 0.05 s longer.
                int n = 3 + Mathf.Min(x.Level, 9) / 3;
                Vector3 hive = x.At("Hive");
                for (int i = 0; i < n; i++)
                {
                    Vector3 foe = x.To + UnityEngine.Random.insideUnitSphere * 0.7f;
                    FlyBee(hive, foe, 0.35f + 0.05f * i, UnityEngine.Random.Range(0.5f, 1.5f), p =>
                    {
                        Fx.Burst(FxKind.Spark, p, Bee, 2, 2f, 0.08f, 0.2f, 0.1f);
                        // The return flight heads for the hive's position when the bee arrives,
                        // not where it was at launch.
                        FlyBee(p, x.Avatar != null ? x.At("Hive") : p, 0.45f, 0.8f);
                    });
                }
                x.Sound(SfxId.Buzz, 0.15f);
            },
            [typeof(SayCheeseWeapon)] = x =>
            {
                float reach = x.Move(ArmMoves.Snapshot, true);
                After(x.Avatar, reach, () =>
                {
                    Vector3 lens = x.At("Lens");
                    // A 64-degree wedge, 10 × size long; the three trailing glints sit 3, 6 and 9
                    // × size along the aim.
                    Fan(lens, x.Dir, 10f * x.Size,
                        32f, FlashWhite, 0.14f, 0.16f);
                    Fx.Burst(FxKind.Spark, lens, FlashWhite, 14, 6f, 0.2f, 0.25f, 0.1f);
                    for (int i = 1; i <= 3; i++)
                        Fx.Burst(FxKind.Spark, lens + x.Dir * (3f * i * x.Size),
                                 FlashWhite, 4, 3f, 0.25f, 0.15f, 0.1f);
                    x.Sound(SfxId.Shutter, 0.3f);
                });
            },
            [typeof(SixFeetUnderWeapon)] = x =>
            {
                // An even variant digs and leaves a grave; an odd one chops with a thud.
                bool dig = (x.Variant & 1) == 0;
                float reach = x.Move(dig ? ArmMoves.ShovelDig : ArmMoves.ShovelChop, true);
                After(x.Avatar, reach, () =>
                {
                    // The hit spot is snapped to the ground 1.8 ahead of the body along the aim.
                    Vector3 at = Ground(x.Body + x.Dir * 1.8f);
                    Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, Dirt, 8, 3.5f, 0.12f, 0.6f, 0.1f);
                    if (x.Anim != null) x.Anim.Stomp(0.4f);
                    if (dig)
                    {
                        // A dug grave that lingers for 3 s.
                        Prop(PrimitiveType.Cube, Grave, at + Vector3.up * 0.02f,
                             new Vector3(1.1f, 0.04f, 2f), 3f,
                             Quaternion.LookRotation(x.Dir));
                    }
                    x.Sound(dig ? SfxId.Dig : SfxId.Thud, 0.3f, 0.8f);
                });
            },
            [typeof(TeamSpiritWeapon)] = x =>
            {
                // Variant 1 is a claw swipe from a random hand; any other variant is a body bump.
                if (x.Variant == 1)
                {
                    bool right = UnityEngine.Random.value < 0.5f;
                    x.Move(ArmMoves.ClawSwipe, right);
                    Sweep(x.Self, x.Dir, 2.4f * x.Size, 60f, Claw, 0.2f, 0.16f, 50f);
                    x.Sound(SfxId.Rip, 0.25f);
                }
                else
                {
                    x.Move(ArmMoves.BodyBump, true);
                    if (x.Anim != null) x.Anim.Bounce(-0.6f);
                    After(x.Avatar, 0.08f, () =>
                        Fx.Ring(x.Feet + Vector3.up * 0.1f, MascotBlue, 3f * x.Size * 0.6f, 24, 0.4f));
                    x.Sound(SfxId.Bonk, 0.3f, 1.2f);
                }
            },
            // The magic bolt flies straight from the teammate's chest to the target.
            [typeof(MagicBoltWeapon)] = x =>
            {
                Vector3 from = x.Body + Vector3.up * 0.4f + x.Dir * 0.5f;
                Fly(PrimitiveType.Sphere, Fire, Vector3.one * (0.28f + 0.02f * x.Level),
                    from, x.To, 0.25f, 0f, p => Fx.Burst(FxKind.Spark, p, Fire, 8, 4f, 0.15f, 0.3f, 0.1f));
                x.Sound(SfxId.Whoosh, 0.15f, 1.4f);
            },
            [typeof(LightningWeapon)] = x =>
            {
                // The fork drops from 14 above the target with points jittered up to 0.8.
                Jagged(x.To + Vector3.up * 14f, x.To, Bolt, 0.14f, 0.18f, 0.8f);
                Fx.Burst(FxKind.Spark, x.To + Vector3.up * 0.2f, Bolt, 12, 6f, 0.15f, 0.3f, 0.1f);
                x.Sound(SfxId.Zap, 0.25f);
            },
            [typeof(AuraWeapon)] = x =>
            {
                // Ring radius 2.8 × size × 0.6, i.e. 1.68 × size, around the feet.
                Fx.Ring(x.Feet + Vector3.up * 0.1f, Holy, 2.8f * x.Size * 0.6f, 24, 0.3f);
            },
            [typeof(OrbitWeapon)] = x =>
            {
                // A half angle of 180 makes a full circle, with a 120-degree tail.
                Sweep(x.Self, x.Dir, 2.2f * x.Size, 180f, Steel, 0.12f, 0.35f, 120f);
            },
        };

        // ==================================================================
        // Hero abilities, styled for the hero the owner plays
        // ==================================================================

        static readonly Dictionary<string, Action<Ctx>> abilityLooks = new Dictionary<string, Action<Ctx>>
        {
            ["ropeboy"] = x =>
            {
                x.Move(ArmMoves.Overhand, true);
                if (x.Anim != null) x.Anim.Lean(20f, 0.4f);
                // The rope holds 0.35 s at full reach and has no arrival callback.
                Reach(x.Point("HandR"), x.To, RopeTan, 0.05f, 0.12f, 0.35f, 0.15f, 0.2f,
                      TipBody(PrimitiveType.Cube, Iron, 0.2f), null);
                x.Sound(SfxId.Whoosh, 0.4f, 0.8f);
            },
            ["drunkunc"] = x =>
            {
                // Dust rises at the ground under the start, then 0.3 s later at wherever the
                // teammate stands.
                if (x.Anim != null) x.Anim.Tumble(0.38f, false, default(Vector3));
                Fx.Burst(FxKind.Puff, Ground(x.Origin) + Vector3.up * 0.1f, Dust, 8, 2f, 0.4f, 0.5f, 0.1f);
                After(x.Avatar, 0.3f, () =>
                    Fx.Burst(FxKind.Puff, x.Feet + Vector3.up * 0.1f, Dust, 6, 1.5f, 0.35f, 0.5f, 0.1f));
                x.Sound(SfxId.Whoosh, 0.4f, 0.75f);
            },
            ["major"] = x =>
            {
                if (x.Anim != null) x.Anim.Lean(18f, 0.42f);
                Trail(x.Origin, x.To, Laser, 0.6f, 0.45f);
                Fx.Burst(FxKind.Spark, x.Origin, Laser, 12, 5f, 0.15f, 0.35f, 0.1f);
                Fx.Burst(FxKind.Puff, x.Origin + Vector3.up * 0.8f, Steam, 10, 2.5f, 0.45f, 0.6f, 0.1f);
                // The ring marks where the teammate stands 0.42 s in, matching the 0.42 s lean.
                After(x.Avatar, 0.42f, () =>
                    Fx.Ring(x.Feet + Vector3.up * 0.1f, Laser, 2.5f, 20, 0.4f));
                x.Sound(SfxId.Thud, 0.45f, 0.8f);
            },
            ["trashwizard"] = x =>
            {
                // The bag sits on the ground at the start, turned a random amount, and lasts 2.5
                // s.
                Vector3 bag = Ground(x.Origin);
                Prop(PrimitiveType.Cube, Bag, bag + Vector3.up * 0.45f, new Vector3(0.8f, 0.9f, 0.8f), 2.5f,
                     Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Fx.Burst(FxKind.Puff, x.Origin, Junk, 14, 3f, 0.5f, 0.6f, 0.1f);
                Fx.Burst(FxKind.Puff, x.To, Junk, 14, 3f, 0.5f, 0.6f, 0.1f);
                // The debris bursts when the bag's 2.5 s life is up.
                After(x.Avatar, 2.5f, () =>
                    Fx.Burst(FxKind.Debris, bag + Vector3.up * 0.4f, JunkGrey, 12, 4f, 0.12f, 0.6f, 0.1f));
                x.Sound(SfxId.Poof, 0.45f);
            },
            ["lunchlady"] = x =>
            {
                if (x.Anim != null) x.Anim.Lean(15f, 0.45f);
                Trail(x.Origin, x.To, Slop, 0.8f, 0.6f);
                for (int i = 0; i < 3; i++)
                {
                    // Three puddles at the start, the midpoint and the end, each 0.15 s after the
                    // last. Their ground points are found now, so later movement does not shift
                    // them.
                    Vector3 at = Ground(Vector3.Lerp(x.Origin, x.To, i / 2f));
                    After(x.Avatar, i * 0.15f, () =>
                    {
                        Prop(PrimitiveType.Cylinder, SlopPuddle, at + Vector3.up * 0.03f,
                             new Vector3(1.6f, 0.02f, 1.6f), 2f);
                        Fx.Burst(FxKind.Puff, at + Vector3.up * 0.3f, Steam, 4, 1f, 0.4f, 0.7f, 0.1f);
                    });
                }
                x.Sound(SfxId.Splat, 0.4f, 0.8f);
            },
            ["nightjanitor"] = x =>
            {
                if (x.Anim != null) x.Anim.Slide(0.6f);
                Trail(x.Origin, x.To, Suds, 1f, 1.2f);
                // The puffs read the feet when each runs, so they follow the slide.
                for (int i = 0; i < 4; i++)
                    After(x.Avatar, i * 0.15f, () =>
                        Fx.Burst(FxKind.Puff, x.Feet + Vector3.up * 0.15f, Suds, 5, 1.2f, 0.4f, 0.7f, 0.1f));
                x.Sound(SfxId.Squeak, 0.4f);
            },
            ["repoman"] = x =>
            {
                if (x.Anim != null) x.Anim.Lean(20f, 0.4f);
                // A jittered streak 0.4 above both ends.
                Jagged(x.Origin + Vector3.up * 0.4f, x.To + Vector3.up * 0.4f, Ghost, 0.12f, 0.45f, 0.25f);
                Fx.Burst(FxKind.Spark, x.To + Vector3.up * 0.4f, Ghost, 12, 4f, 0.15f, 0.4f, 0.1f);
                x.Sound(SfxId.Chain, 0.45f, 0.8f);
            },
            ["insomniac"] = x =>
            {
                // Both ends of the jump dissolve into dream puffs.
                Fx.Burst(FxKind.Puff, x.Origin, Dream, 16, 3f, 0.5f, 0.6f, 0.1f);
                Fx.Burst(FxKind.Puff, x.To, Dream, 16, 3f, 0.5f, 0.6f, 0.1f);
                Fx.Burst(FxKind.Spark, x.To + Vector3.up, new Color(1f, 0.95f, 0.6f), 12, 4f, 0.15f, 0.4f, 0.1f);
                // A brief shadow silhouette is left where the jump began.
                Vector3 husk = Ground(x.Origin);
                // The 1.9-tall silhouette is raised by half its height so it stands on the ground,
                // facing the aim.
                Prop(PrimitiveType.Cube, Shadow, husk + Vector3.up * 0.95f, new Vector3(0.7f, 1.9f, 0.5f), 0.7f,
                     Quaternion.LookRotation(x.Dir));
                Fx.Ring(husk + Vector3.up * 0.15f, Shadow, 3f, 28, 0.55f);
                x.Sound(SfxId.Poof, 0.45f, 0.7f);
            },
            ["exterminator"] = x =>
            {
                if (x.Anim != null) x.Anim.Bounce(0.6f);
                Vector3 bomb = Ground(x.Origin);
                Prop(PrimitiveType.Sphere, Bomb, bomb + Vector3.up * 0.2f, Vector3.one * 0.35f, 2f);
                // The gas puff scales with the cue's size; a second, smaller one follows 0.6 s
                // later.
                Fx.Burst(FxKind.Puff, bomb + Vector3.up * 0.4f, Toxic, 22, 2.2f, 0.9f * x.Size, 1.4f, 0.1f);
                After(x.Avatar, 0.6f, () =>
                    Fx.Burst(FxKind.Puff, bomb + Vector3.up * 0.4f, Toxic, 16, 2f, 0.9f * x.Size, 1.4f, 0.1f));
                x.Sound(SfxId.Spray, 0.45f, 0.7f);
            },
            // The teammate rides off on balloons, and a few more float up behind.
            ["clown"] = x =>
            {
                // The ride is only added when the avatar does not already carry one, so a repeated
                // cue does not start a second ride.
                if (x.Self != null && x.Self.GetComponent<BalloonRide>() == null)
                    BalloonRide.Play(x.Self, x.Anim, x.Rig, x.Level, x.Dir,
                                     false, 0f,
                                     x.Level >= 3, 4.6f, 2.4f, false);
                // Balloons leave at 0.82, 1.22 and 1.62 s, rising from below the body to 1.4 above
                // the feet where the teammate is at each launch.
                for (int i = 1; i <= 3; i++)
                    After(x.Avatar, 0.42f + i * 0.4f, () =>
                        Fly(PrimitiveType.Sphere, AnyBalloon(), Vector3.one * 0.3f,
                            x.Body + Vector3.down * 0.7f,
                            x.Feet + Vector3.up * 1.4f,
                            0.6f, 0f,
                            p => Fx.Burst(FxKind.Spark, p, Star, 6, 3f, 0.1f, 0.3f, 0.1f)));
                x.Sound(SfxId.BalloonFill, 0.4f);
                After(x.Avatar, 0.2604f, () => x.Sound(SfxId.Honk, 0.35f, 1.25f));
            },
            // The cast and the splash where the teammate lands.
            ["nightfisherman"] = x =>
            {
                if (x.Anim != null) x.Anim.Bounce(0.6f);
                // The splash is placed at the feet 0.55 s in, wherever the teammate has landed by
                // then.
                After(x.Avatar, 0.55f, () =>
                {
                    Vector3 feet = x.Feet;
                    Fx.Ring(feet + Vector3.up * 0.1f, Water, 3f * x.Size, 30, 0.5f);
                    Fx.Burst(FxKind.Puff, feet + Vector3.up * 0.2f, new Color(0.85f, 0.93f, 1f), 18, 4f, 0.4f, 0.6f, 0.1f);
                    Voice(SfxId.Splash, feet, 0.45f);
                });
                x.Sound(SfxId.Whoosh, 0.3f, 0.7f);
            },
            ["crossingguard"] = x =>
            {
                // Stripes painted across the path, like a zebra crossing.
                Vector3 across = Vector3.Cross(Vector3.up, x.Dir);
                // The cross product of up and the aim is the level direction across the path, so
                // each stripe lies crosswise.
                Quaternion rot = Quaternion.LookRotation(across);
                for (int i = 0; i < 6; i++)
                {
                    // Six rows at the middles of six equal slices of the path, i.e. 1/12, 3/12 …
                    // 11/12 of the way.
                    Vector3 mid = Vector3.Lerp(x.Origin, x.To, (i + 0.5f) / 6f);
                    for (int j = 0; j < 4; j++)
                    {
                        // Four stripes per row, centered on the path at -0.975, -0.325, 0.325 and
                        // 0.975 across; 24 props in all, and any the body pool can't fit are
                        // skipped.
                        Vector3 at = Ground(mid + across * (0.65f * j - 0.975f));
                        Prop(PrimitiveType.Cube, Paint, at + Vector3.up * 0.03f,
                             new Vector3(0.45f, 0.03f, 0.67f), 2.6f, rot);
                    }
                }
                x.Sound(SfxId.Whistle, 0.35f, 1.2f);
            },
            ["beekeeper"] = x =>
            {
                // The smoke first, so the kicked-up bees read as flushed out by it.
                for (int i = 0; i < 4; i++)
                    After(x.Avatar, i * 0.12f, () =>
                        Fx.Burst(FxKind.Puff, x.Body, Smoke, 10, 1.5f, 0.8f, 1.2f, 0.1f));
                // The bee sparks come from the hive point, falling back through the right hand to
                // the avatar.
                Fx.Burst(FxKind.Spark, x.At("Hive"), Bee, 14, 5f, 0.1f, 0.5f, 0.1f);
                x.Sound(SfxId.Buzz, 0.35f, 0.8f);
            },
            ["photographer"] = x =>
            {
                // Three flashes 0.12 s apart, each at the teammate's position when it runs.
                for (int i = 0; i < 3; i++)
                    After(x.Avatar, i * 0.12f, () =>
                    {
                        Fx.Burst(FxKind.Spark, x.Body + Vector3.up * 0.5f, FlashWhite, 18, 7f, 0.25f, 0.2f, 0.1f);
                        Fx.Ring(x.Feet + Vector3.up * 0.2f, FlashWhite, 3f, 20, 0.3f);
                    });
                x.Sound(SfxId.Shutter, 0.4f, 1.2f);
            },
            ["gravedigger"] = x =>
            {
                // The teammate digs in, vanishes, and pops up again beside a fresh grave.
                Fx.Burst(FxKind.Debris, Ground(x.Origin) + Vector3.up * 0.2f, Dirt, 14, 4f, 0.14f, 0.7f, 0.1f);
                if (x.Avatar != null) x.Avatar.Vanish(0.45f);
                // The step runs 0.05 s after the 0.45 s vanish and reads the feet then, so the
                // grave appears where the teammate comes back up.
                After(x.Avatar, 0.5f, () =>
                {
                    Vector3 at = x.Feet;
                    Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, Dirt, 18, 6f, 0.16f, 0.8f, 0.1f);
                    Fx.Ring(at + Vector3.up * 0.1f, Dirt, 2.5f, 24, 0.5f);
                    Prop(PrimitiveType.Cube, Grave, at + Vector3.up * 0.02f,
                         new Vector3(1.1f, 0.04f, 2f), 3f,
                         Quaternion.LookRotation(x.Dir));
                    Voice(SfxId.Dig, at, 0.45f);
                });
            },
            ["mascot"] = x =>
            {
                // Three star bursts 0.15 s apart, at the body's position as it tumbles.
                if (x.Anim != null) x.Anim.Tumble(0.45f, true, x.Dir);
                for (int i = 0; i < 3; i++)
                    After(x.Avatar, i * 0.15f,
                        () => Fx.Burst(FxKind.Spark, x.Body, Star, 8, 3f, 0.18f, 0.4f, 0.1f));
                x.Sound(SfxId.Bonk, 0.35f, 1.1f);
            },
        };

        // ------------------------------ pooled pieces -----------------------

        sealed class LineFx
        {
            /// <summary>
            /// Null when the renderer has been destroyed; Tick then removes the entry.
            /// </summary>
            public LineRenderer Line;
            /// <summary>
            /// Chooses which branch of Step advances the line.
            /// </summary>
            public LineKind Kind;
            /// <summary>
            /// The transform the line starts from each frame; Anchored stays true when one was
            /// given, so its later loss ends the line.
            /// </summary>
            public Transform Anchor;
            public bool Anchored;
            public Vector3 From;
            public Vector3 To;
            public Vector3 Dir;
            public Color Color;
            /// <summary>
            /// Born and Life are on the unscaled clock; Step releases the line once age reaches
            /// Life.
            /// </summary>
            public float Born;
            public float Life;
            /// <summary>
            /// Out and Hold are the Reach line's extend and hold times; retracting takes what is
            /// left of Life.
            /// </summary>
            public float Out;
            public float Hold;
            /// <summary>
            /// Midpoint dip at full reach; negative bows upward.
            /// </summary>
            public float Sag;
            public float Radius;
            /// <summary>
            /// Half is the sweep's half angle and Trail its tail lag, both in degrees.
            /// </summary>
            public float Half;
            public float Trail;
            /// <summary>
            /// Borrowed body carried at the line's end and released with the line.
            /// </summary>
            public BodyFx Tip;
            public Action<Vector3> OnReach;
            /// <summary>
            /// Set when the arrival callback has been fired.
            /// </summary>
            public bool Reached;
        }

        /// <summary>
        /// One pooled body: a primitive or a bee, stepped as a flyer or a prop, or carried as a
        /// tip.
        /// </summary>
        sealed class BodyFx
        {
            public Transform T;
            public Renderer R;
            public PrimitiveType Shape;
            /// <summary>
            /// Fixed when the body is made; bee and plain pools never mix.
            /// </summary>
            public bool IsBee;
            public Transform WingL;
            public Transform WingR;
            /// <summary>
            /// Picks the branch Tick runs; Tip bodies are moved by their line instead.
            /// </summary>
            public BodyKind Kind;
            public Vector3 From;
            public Vector3 To;
            /// <summary>
            /// Base scale, kept so a prop's shrink can scale from it each frame.
            /// </summary>
            public Vector3 Scale;
            /// <summary>
            /// Random axis times degrees per second; zero means no spin.
            /// </summary>
            public Vector3 Spin;
            public Vector3 Offset;
            public Transform Follow;
            /// <summary>
            /// True when a follow target was given, so its later destruction ends the prop.
            /// </summary>
            public bool Following;
            public float Born;
            public float Life;
            /// <summary>
            /// Peak height above the straight path at mid-flight.
            /// </summary>
            public float Arc;
            /// <summary>
            /// Flap phase offset for bees.
            /// </summary>
            public float Seed;
            public Action<Vector3> OnLand;

            /// <summary>
            /// False for a released body or one whose transform was destroyed; the pool searches
            /// take only inactive bodies.
            /// </summary>
            public bool Active => T != null && T.gameObject.activeSelf;
        }

        // Everything one cue's look needs about the teammate who played it.
        struct Ctx
        {
            /// <summary>
            /// Body, Feet, Self and the animator-driven helpers read the avatar live, so a delayed
            /// step sees where the teammate is when it runs; Origin, To and Dir stay as they were
            /// when the cue was played.
            /// </summary>
            public CoopAvatar Avatar;
            public WalkAnimator Anim;
            public CharacterRig Rig;
            public Vector3 Origin;
            public Vector3 To;
            public Vector3 Dir;
            public float Size;
            public int Level;
            /// <summary>
            /// Cue variant; each look reads it its own way, e.g. odd or even for the rifles, 0 or
            /// not for the sign.
            /// </summary>
            public int Variant;
            /// <summary>
            /// The hero's accent color, or white with no definition.
            /// </summary>
            public Color Accent;

            /// <summary>
            /// Falls back to the cue's origin once the avatar is gone.
            /// </summary>
            public Vector3 Body => Avatar != null ? Avatar.transform.position : Origin;
            public Vector3 Feet => Ground(Body);
            public Transform Self => Avatar != null ? Avatar.transform : null;

            /// <summary>
            /// Tries the named rig point, then the right hand, then the avatar's transform; null
            /// only with no rig and no avatar.
            /// </summary>
            public Transform Point(string name)
            {
                Transform t = Rig != null ? Rig.Point(name) : null;
                if (t == null && Rig != null) t = Rig.HandR;
                return t != null ? t : Self;
            }

            /// <summary>
            /// Falls back to 0.3 above the body when Point finds nothing.
            /// </summary>
            public Vector3 At(string name)
            {
                Transform t = Point(name);
                return t != null ? t.position : Body + Vector3.up * 0.3f;
            }

            /// <summary>
            /// Plays the arm move and returns what the animator reports, which the looks use as the
            /// delay before the blow; zero with no animator or move.
            /// </summary>
            public float Move(ArmMove m, bool right, float rate = 1f)
            {
                if (Anim == null || m == null) return 0f;
                return Anim.Play(m, right, Dir, rate);
            }

            /// <summary>
            /// Played at the body's current position through Voice's distance falloff.
            /// </summary>
            public void Sound(SfxId id, float volume, float pitch = 1f)
            {
                Voice(id, Body, volume, pitch);
            }
        }

        /// <summary>
        /// Fly bodies arc to a target and land, Prop bodies sit or follow and shrink away, and Tip
        /// bodies ride a line.
        /// </summary>
        enum BodyKind
        {
            Fly,
            Prop,
            Tip,
        }

        /// <summary>
        /// A step waiting in the queue: run at or after At, skipped if Owner has been destroyed by
        /// then.
        /// </summary>
        struct Later
        {
            public float At;
            public CoopAvatar Owner;
            public Action Run;
        }

        /// <summary>
        /// Fade lines only lose alpha, Reach lines extend, hold and retract, and Sweep lines swing
        /// an arc around their anchor.
        /// </summary>
        enum LineKind
        {
            Fade,
            Reach,
            Sweep,
        }
    }
}
