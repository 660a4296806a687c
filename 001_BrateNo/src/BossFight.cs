namespace BrateNo
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// One boss encounter. A boss is anything that derives from this class.
    /// 
    /// HOW A FIGHT IS WRITTEN. Register BossMoves in OnBegin. Whenever the boss is
    /// idle and rested, a ready move is picked at random, weighted by its weight.
    /// Its begin callback lays down strikes with Circle() or Lane(). Each strike shows
    /// a warning outline on the ground while it winds up. When it lands, it hurts
    /// every player inside the outline.
    /// </summary>
    public abstract class BossFight
    {
        /// <summary>One committed hit: where it lands, how big it is, and how far along it is.</summary>
        public sealed class Strike
        {
            public BossMove move;
            public Shape shape;
            public Vector3 from, to;
            public float size;
            public bool sweep;          // drives the pose rather than a limb
            public float time;
            public bool landed;
            internal float drawY;
            internal BossTell tell;
            public int limb = -1;
        }

        public enum Shape
        {
            Circle,
            Lane
        }

        /// <summary>
        /// Filled in by the host, never by the fight. Do not write to it from a subclass.
        /// </summary>
        public Enemy Owner { get; private set; }

        /// <summary>The pose this fight drives on its owner's body.</summary>
        public readonly BossPose Pose = new BossPose();

        protected readonly List<BossMove> moves = new List<BossMove>();
        private readonly List<Strike> strikes = new List<Strike>();
        private readonly List<BossTell> tells = new List<BossTell>();
        protected float rest = 1.5f;
        private BossMove current;
        private bool chasing;
        protected BossFight()
        {
        }

        /// <summary>
        /// Attaches the fight to its enemy, hands the fight's pose to the body and starts the fight.</summary>
        internal void Bind(Enemy owner)
        {
            Owner = owner;
            Pose.Clear();
            // The host's body reads this pose from here on. Unbind clears it only if it is still
            // this fight's pose.
            owner.Body.Boss = Pose;
            // The fight is producing this pose. If the anatomy kept animating, the two would
            // be fighting over the same transforms.
            if (owner.Anatomy != null) owner.Anatomy.UseScripted();
            OnBegin();
        }

        internal void Unbind()
        {
            // Every strike is dropped, even those that have landed, before the pooled tells are
            // destroyed.
            CallOff(false);
            foreach (BossTell tell in tells)
            {
                tell.Destroy();
            }
            tells.Clear();
            // Only if it is still ours: a replacement may already have bound, and handing its
            // pose back would detach it rather than let it run.
            if (Owner != null && Owner.Body.Boss == Pose)
            {
                Owner.Body.Boss = null;
            }
            OnEnd();
        }

        internal void Tick(float dt)
        {
            // An emerging or dead owner freezes everything, timers included, so strikes do not
            // land during emergence.
            if (Owner == null || !Owner.IsAlive || Owner.IsEmerging) return;

            OnTick(dt);
            // OnTick may kill the owner. In that case strikes stop advancing, so a dead boss does
            // not land hits.
            if (!Owner.IsAlive) return;

            // A stun or a hold calls off every strike that has not landed yet.
            bool held = Owner.IsStunned || Holding;
            // Strikes that have already landed keep playing their recovery and flare. Only
            // wound-up strikes that have not hit yet are dropped.
            if (held) CallOff(true);

            for (int i = strikes.Count - 1; i >= 0; i--)
            {
                if (Advance(strikes[i], dt))
                {
                    // Hiding returns the tell to the pool, so a later strike can take it. Only
                    // strikes that finished recovering reach this point.
                    strikes[i].tell?.Hide();   // its warning plays out only while it IS about to land
                    strikes.RemoveAt(i);
                    // Rest restarts only when the last strike clears. A move that laid several
                    // strikes rests once, after all of them.
                    if (strikes.Count == 0) rest = RestAfter;
                }
            }

            UpdatePose();

            // No new move is chosen while any strike is pending or the boss is held. The rest
            // timer keeps its value during a hold.
            if ((strikes.Count > 0) || held) return;
            if ((rest -= dt) > 0f) return;

            Choose();
        }

        /// <summary>The owner is gone: drop every strike and the pose.</summary>
        internal void OwnerGone()
        {
            CallOff(false);
            Pose.Clear();
            OnGone();
        }

        /// <summary>Where the body should head: the first strike's mark while striking, otherwise wherever Roam says.</summary>
        internal Vector3 Heading(Vector3 chase)
        {
            if (strikes.Count > 0)
            {
                chasing = false;
                // The body heads for the oldest pending strike's mark and stops pathfinding, so it
                // moves straight at the spot.
                return strikes[0].to;
            }
            return Roam(chase, out chasing);
        }

        /// <summary>Off while winding a move, so the body keeps committed to the spot.</summary>
        internal bool Pathfinds => chasing;

        /// <summary>The walking pace, from Stride. 0 while striking or holding,
        /// because committing to the mark must not become chasing it.</summary>
        internal float Pace => (strikes.Count > 0 || Holding) ? 0f : Mathf.Max(0f, Stride);

        protected virtual Vector3 Roam(Vector3 chase, out bool followPaths)
        {
            followPaths = true;
            return chase;
        }

        protected virtual float Stride => 1f;

        private void Choose()
        {
            eligible.Clear();
            float total = 0f;
            foreach (BossMove move in moves)
            {
                if (Time.time >= move.readyAt && move.weight > 0f && (move.allowed == null || move.allowed()))
                {
                    eligible.Add(move);
                    total += move.weight;
                }
            }
            // When no move is eligible, nothing happens and rest stays at or below zero, so Choose
            // tries again on every tick.
            if ((total <= 0f) || eligible.Count == 0) return;

            // Roulette pick. With weights 1 and 3, total is 4. A pick of 0 to 1 chooses the first
            // move and a pick of 1 to 4 chooses the second. The test uses <= so a pick of exactly
            // 0 still selects the first move.
            float pick = Random.value * total;
            foreach (BossMove move in eligible)
            {
                pick -= move.weight;
                if (pick <= 0f)
                {
                    Begin(move);
                    return;
                }
            }
        }
        private readonly List<BossMove> eligible = new List<BossMove>();

        protected void Begin(BossMove m)
        {
            // The cooldown starts when the move begins, not when it lands. A cooldown of 4 with a
            // windup of 3 frees the move again 1 second after its hit.
            m.readyAt = Time.time + m.cooldown;
            current = m;
            m.begin?.Invoke();
            // current is cleared straight after the callback, so strikes made later, for example
            // from OnTick, are dropped by Add.
            current = null;
            // A move that laid no strikes still starts the rest, so Choose is not called again on
            // the next frame.
            if (strikes.Count == 0) rest = RestAfter;
        }

        /// <summary>
        /// A circle strike on the ground at `at`. The drawn circle is exactly the hit area.
        /// </summary>
        protected Strike Circle(Vector3 at, float radius, int limb = -1, float delay = 0f)
        {
            return Add(new Strike
            {
                shape = Shape.Circle,
                to = Ground(at),
                size = radius,
                limb = limb,
                time = -delay
            });
        }

        /// <summary>
        /// A strike along a straight line from `from` to `to`, reaching `halfWidth`
        /// to either side. Both ends sit at the ground height of `from`.</summary>
        protected Strike Lane(Vector3 from, Vector3 to, float halfWidth, bool sweep = true, float delay = 0f)
        {
            Vector3 a = Ground(from);
            Vector3 b = Ground(to);
            // Both ends share one height, so Inside's level check, taken at `to`, matches the
            // ground at `from`.
            b.y = a.y;
            return Add(new Strike
            {
                shape = Shape.Lane,
                from = a,
                to = b,
                size = halfWidth,
                sweep = sweep,
                time = -delay
            });
        }

        private Strike Add(Strike s)
        {
            // Outside a move's begin callback the strike is returned but never added, so it is
            // never drawn or landed. Circle() and Lane() only take effect while Begin is running.
            if (current == null) return s;

            s.move = current;
            s.drawY = s.shape == Shape.Lane ? Mathf.Max(s.from.y, s.to.y) : s.to.y;
            Vector3 ground = s.shape == Shape.Lane ? (s.from + s.to) * 0.5f : s.to;
            // If liquid lies above the ground within reach of the mark, the warning is drawn on
            // the liquid's surface so it is not hidden under it. For example, ground at 2 and a
            // surface at 2.6 give a drawY of 2.6.
            if (Liquids.SurfaceAt(ground.x, ground.z, s.drawY + 1f, out float under, out LiquidKind _, 4f) && under > s.drawY)
            {
                s.drawY = under;
            }
            strikes.Add(s);
            return s;
        }

        /// <summary>Drops pending strikes, only the unlanded ones if asked, and hides their warnings.</summary>
        protected void CallOff(bool unlandedOnly)
        {
            for (int i = strikes.Count - 1; i >= 0; i--)
            {
                if (unlandedOnly && strikes[i].landed) continue;
                strikes[i].tell?.Hide();
                strikes.RemoveAt(i);
            }
            // The pose is refreshed at once when nothing is left, so limbs do not stay raised
            // until the next tick.
            if (strikes.Count == 0) UpdatePose();
        }

        private bool Advance(Strike s, float dt)
        {
            BossMove m = s.move;
            s.time += dt;
            // A negative time is the strike's delay. It shows no warning and does not enter the
            // pose until the delay has passed.
            if (s.time < 0f) return false;

			if (s.tell == null)
			{
				s.tell = TakeTell();
				CoopWorld.Tell(Owner,
					s.shape == Shape.Lane ? CoopWorld.TellShape.Lane : CoopWorld.TellShape.Circle,
					s.shape == Shape.Lane ? s.from : Owner.FeetPosition, s.to, s.size,
					Mathf.Max(0.1f, m.windup - s.time));
				if (NearPlayer(s.to, 40f)) Sfx.Play(SfxId.Growl, 0.30f, 0.55f, 0.05f);
			}
			if (!s.landed)
			{
				s.tell.Draw(s, Mathf.Clamp01(s.time / Mathf.Max(0.05f, m.windup)), false);
				// The hit happens in the frame that crosses windup, and Land runs only once
				// because landed is set.
				if (s.time >= m.windup) Land(s);
			}
			else
			{
				// Flare lasts 0.18 seconds after landing. After that, Draw hides the root until
				// recovery ends.
				s.tell.Draw(s, 1f, s.time - m.windup < 0.18f);
			}
			// A strike is finished only when it has landed and windup plus recover has passed. For
			// example, 1.2 plus 0.5 gives 1.7 seconds after its delay.
			return s.landed && s.time >= m.windup + m.recover;
        }

        private void Land(Strike s)
        {
            s.landed = true;
            float damage = Owner.Damage * s.move.damage;

            foreach (PlayerTarget target in PlayerTargets.All)
            {
                if (target.Valid && Inside(s, target)) target.Hurt(damage, Owner);
            }

            if (NearPlayer(s.to, 45f))
            {
                Color dust = new Color(0.2f, 0.16f, 0.12f);
                if (s.shape == Shape.Lane)
                {
                    for (int i = 0; i <= 4; i++) Fx.Ring(Vector3.Lerp(s.from, s.to, i / 4f), dust, s.size, 14, 0.6f);
                }
                else Fx.Ring(s.to, dust, s.size * 1.1f, 26, 0.7f);
                Fx.Burst(FxKind.Debris, s.to, new Color(0.14f, 0.11f, 0.08f), 16, 7f, 0.22f, 0.8f, 0.8f);
                Sfx.Play(SfxId.Thud, 0.9f, 0.6f, 0.05f);
                if (NearPlayer(s.to, 16f)) ThirdPersonCamera.Shake(0.25f);
            }

            s.move.landed?.Invoke(s);
            OnLanded(s);
        }
        private void UpdatePose()
        {
            int n = 0;
            // The pose is rebuilt from scratch each tick. At most 4 limb strikes drive limbs; any
            // more are ignored. If several sweep strikes are active, the last one wins.
            for (int i = 0; i < 4; i++) Pose.Limb[i] = -1;
            Pose.Sweep = -1f;
            foreach (Strike s in strikes)
            {
                if (s.time < 0f) continue;
                float phase = PhaseOf(s);
                if (s.sweep)
                {
                    Pose.Sweep = phase;
                    Pose.SweepFrom = s.from;
                    Pose.SweepTo = s.to;
                }
                else if (s.limb >= 0 && n < 4)
                {
                    Pose.Limb[n] = s.limb;
                    Pose.At[n] = s.to;
                    Pose.Phase[n] = phase;
                    n++;
                }
            }
        }

        /// <summary>0..0.5 while rising, 0.5..0.6 a beat high, 0.6..1 falling. The high beat is the readable tell.</summary>
        private static float PhaseOf(Strike s)
        {
            float up = Mathf.Max(0.05f, s.move.windup);
            // The high beat is a quarter of the windup, capped at 0.15. A windup of 1 rises over 0
            // to 0.85, holds high over 0.85 to 1, then falls during recover.
            float high = Mathf.Min(0.15f, up * 0.25f);
            float t = s.time;
            if (t < up - high) return 0.5f * t / (up - high);
            if (t < up) return Mathf.Lerp(0.5f, 0.6f, (t - (up - high)) / high);
            return Mathf.Lerp(0.6f, 1f, (t - up) / Mathf.Max(0.05f, s.move.recover));
        }

        private BossTell TakeTell()
        {
            BossTell free = null;
            foreach (BossTell tell in tells)
            {
                if (tell.Free)
                {
                    free = tell;
                    break;
                }
            }
            if (free == null)
            {
                free = BossTell.Create();
                tells.Add(free);
            }
            free.Take();
            return free;
        }

        protected virtual void OnBegin() { }
        protected virtual void OnLanded(Strike s) { }
        protected virtual void OnGone() { }
        protected virtual void OnEnd() { }
        protected abstract void OnTick(float dt);
        protected virtual bool Holding => false;
        protected virtual float RestAfter => 0.9f;

        public virtual string Status => "";

        public bool Striking => strikes.Count > 0;
        /// <summary>The point dropped onto the ground below it, or left as it is where no ground is found.</summary>
        protected static Vector3 Ground(Vector3 p)
        {
            if (!World.TryGround(p, p.y, out float y)) return p;
            return new Vector3(p.x, y, p.z);
        }

        protected static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Whether the local player is within `range` of the point.</summary>
        protected static bool NearPlayer(Vector3 p, float range)
        {
            Player mine = Player.Instance;
            return mine != null && (mine.Position - p).sqrMagnitude < range * range;
        }

        /// <summary>Silences the boss's callouts.</summary>
        public bool Quiet { get; set; }
        /// <summary>Shows a popup line above the local player, unless the boss is quiet.</summary>
        protected void Callout(string text, Color color, float size = 2.2f)
        {
            Player mine = Player.Instance;
            if (mine != null && !Quiet) DamagePopups.Spawn(mine.Position + Vector3.up * 3.4f, text, color, size);
        }

        /// <summary>Whether a target is inside the strike's area, its hit radius included.</summary>
        protected static bool Inside(Strike s, PlayerTarget pt)
        {
            Vector3 pos = pt.Position;
            // Same level only: a target 3.5 units or more above or below the mark is not hit.
            if (Mathf.Abs(pos.y - s.to.y) >= 3.5f) return false;
            pos.y = s.to.y;
            Vector3 mark = s.shape == Shape.Lane ? ClosestOnSegment(s.from, s.to, pos) : s.to;
            // The target's own radius widens the area, so touching the edge counts as a hit. A
            // radius of 3 plus a hit radius of 0.5 hits when the target is closer than 3.5.
            float r = s.size + pt.HitRadius;
            return (pos - mark).sqrMagnitude < r * r;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            // The clamp limits the result to the segment, so the lane ends are rounded rather than
            // extended. The max stops a division by zero when the two ends coincide.
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
        }
    }

    /// <summary>
    /// The ground warning for one strike: a rim outline and a fill that grows as the
    /// strike winds up. It is pooled and reused once it is hidden.
    /// </summary>
    internal sealed class BossTell
    {
        const int Segments = 40;
        const float Lift = 0.12f;

        UnityEngine.GameObject root;
        UnityEngine.LineRenderer rim;
        UnityEngine.LineRenderer fill;
        readonly Vector3[] points = new Vector3[Segments + 1];
        readonly Vector3[] outline = new Vector3[256];
        readonly GroundRing circleGround = new GroundRing();
        readonly GroundLane laneGround = new GroundLane();
        bool used;
        BossFight.Strike shown;

        static readonly Color Warn = new Color(1f, 0.5f, 0.08f);
        static readonly Color Hot = new Color(1f, 0.16f, 0.05f);

        /// <summary>
        /// A tell whose root was destroyed is never reported free, so it is never reused.
        /// </summary>
        public bool Free => root != null && !used;

        public void Take() => used = true;

        public static BossTell Create()
        {
            BossTell tell = new BossTell
            {
                root = new UnityEngine.GameObject("Boss Warning")
            };
            tell.root.transform.SetParent(World.Root, false);
            tell.root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            tell.rim = tell.Line("Rim", 0.2f);
            tell.fill = tell.Line("Fill", 0.14f);
            tell.root.SetActive(false);
            return tell;
        }

        UnityEngine.LineRenderer Line(string name, float width)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject(name);
            go.transform.SetParent(root.transform, false);
            UnityEngine.LineRenderer line = go.AddComponent<UnityEngine.LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = UnityEngine.LineAlignment.TransformZ;
            line.sharedMaterial = Prims.GlowMat(Warn);
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>`progress` is how full the forming warning is; `flare` is the moment just after it lands.</summary>
        public void Draw(BossFight.Strike s, float progress, bool flare)
        {
            if (!root.activeSelf) root.SetActive(true);

            Material mat = Prims.GlowMat(flare ? Hot : Warn);
            // Materials are swapped only when the colour changes, which avoids reassigning them on
            // every frame.
            if (rim.sharedMaterial != mat) rim.sharedMaterial = fill.sharedMaterial = mat;
            rim.startWidth = rim.endWidth = flare ? 0.45f : 0.2f;

            fill.enabled = !s.landed;
            if (s.landed && !flare)
            {
                root.SetActive(false);
                return;
            }

            // Survey the ground once per strike, not once a frame.
            if (s != shown)
            {
                shown = s;
                if (s.shape == BossFight.Shape.Circle) circleGround.Survey(s.to, s.size, Segments, 3f);
                else laneGround.Survey(s.from, s.from.y, s.to, s.size);
            }

            if (s.shape == BossFight.Shape.Circle)
            {
                Circle(rim, s.to, s.size, s.drawY);
                Circle(fill, s.to, Mathf.Max(0.15f, s.size * progress), s.drawY);
            }
            else
            {
                Box(rim, 1f, 1f);
                Box(fill, 0.9f, Mathf.Max(0.05f, progress));
            }
        }

        void Circle(UnityEngine.LineRenderer line, Vector3 c, float r, float flatY)
        {
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                float y = circleGround.Found ? circleGround.Height(i, r) : flatY;
                points[i] = new Vector3(c.x + Mathf.Cos(a) * r, y + Lift, c.z + Mathf.Sin(a) * r);
            }
            line.positionCount = Segments + 1;
            line.SetPositions(points);
        }

        void Box(UnityEngine.LineRenderer line, float width01, float length01)
        {
            int n = laneGround.Outline(laneGround.Length * length01, width01, Lift, outline);
            line.positionCount = n;
            for (int i = 0; i < n; i++) line.SetPosition(i, outline[i]);
        }

        public void Hide()
        {
            used = false;
            shown = null;
            if (root != null) root.SetActive(false);
        }

        public void Destroy()
        {
            if (root != null) Object.Destroy(root);
        }
    }

}
