using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// THE MOTHER'S MERE: the Mother rises out of her water, half-drowned: a wading sweep of her legs,
    /// or a slow rake over the back part of the lake; at two thirds health THE BROOD, Hands crawling out
    /// of the drowned chapel; at a third, THE ROOTS, the fight taken onto the ground. Her legs strike from
    /// the front (a circle under a foot), the Hands and the roots from behind (her Core, the wound around
    /// her deep heart). Never mind the legs and they kill you; the Hands alone and they come to earth on
    /// the ground and kill you: the teaching is you cannot stay on the ledges and live.
    /// </summary>
    public sealed class MotherFight : BossFight
    {
        /// <summary>Where she rises: the middle of her water (ground on the mere bed).</summary>
        [Tooltip("Where she rises: the middle of her water (ground on the mere bed).")]
        public Vector3 home;

        /// <summary>Where her roots tear up in the last stage (ground).</summary>
        [Tooltip("Where her roots tear up in the last stage (ground).")]
        public Vector3[] roots;

        /// <summary>Where her Hands crawl out (the drowned chapel's doorway and floor).</summary>
        [Tooltip("Where her Hands crawl out (the drowned chapel's doorway and floor).")]
        public Vector3[] brood;

        /// <summary>The middle of the water the Choir Wailers circle, and how far out.</summary>
        [Tooltip("The middle of the water the Choir Wailers circle, and how far out.")]
        public Vector3 choirCenter;

        public float choirRadius = 13f;

        /// <summary>Her share of health left when the brood stage begins, then the roots.</summary>
        [Tooltip("Her share of health left when the brood stage begins, then the roots.")]
        public float[] stages = { 0.66f, 0.33f };

        /// <summary>How far from home she wades after you.</summary>
        [Tooltip("How far from home she wades after you.")] public float leash = 15f;

        /// <summary>The stage she rises at (the lair keeps the stage she reached if she sank back).</summary>
        [Tooltip("The stage she rises at (the lair keeps the stage she reached if she sank back).")]
        public int startStage;

        // The shaped features, riding the shared beat machine.
        private readonly BossMove spear;
        private readonly BossMove rake;

        private const float SpearRadius = 2.6f;
        private const float RakeHalfWidth = 2f;
        private const float RootShare = 0.07f;
        private const float ExposedSeconds = 3.5f;
        private const float ExposedMult = 1.5f;
        private const int HandCap = 6;
        private const int HandCapRoots = 4;
        private const int ChoirCap = 3;

        private int stage;           // 0 the legs, 1 + the brood, 2 + the roots
        private float holdUntil;     // she stands still while she screams
        private float broodClock;
        private float choirClock;
        private float aimClock;

        private readonly List<(Enemy enemy, int life)> hands = new();
        private readonly List<(Enemy enemy, int life)> choir = new();
        private readonly List<Root> rootLooks = new();
        private int headBone = -1;
        private int bodyBone = -1;
        private int lastLeg = -1;
        private float regrowAt = -1f;
        private float stride = 1f;   // the strut pace of her wading body

        /// <summary>0 the legs, 1 the brood, 2 the roots.</summary>
        public int Stage => stage;

        /// <summary>The name of a stage, for the test rig and the lair.</summary>
        public static string StageName(int s) => s switch { <= 0 => "THE LEGS", 1 => "THE BROOD", _ => "THE ROOTS" };

        public override string Status
        {
            get
            {
                // Before the roots stage, and with no anatomy, the status is just the stage name.
                if (stage < 2) return StageName(stage);
                BossAnatomy a = Owner != null ? Owner.Anatomy : null;
                if (a == null) return StageName(stage);
                if (a.Exposed) return "SHE IS EXPOSED · bonus damage";
                return a.Standing != 0
                    ? string.Format("BREAK HER ROOTS {0} / {1}", a.Parts.Count - a.Standing, a.Parts.Count)
                    : "HER ROOTS GROW BACK";
            }
        }

        // The shapes own the pose and the beat; the clock waits while she is exposed, so the 3.5 seconds
        // is a real window.
        protected override bool Holding => Time.time < holdUntil
                                           || (Owner.Anatomy != null && Owner.Anatomy.Exposed);
        /// <summary>
        /// Shorter rest between moves with each stage: 1, 0.8, then 0.6 seconds.
        /// </summary>
        protected override float RestAfter => stage == 0 ? 1f : (stage == 1 ? 0.8f : 0.6f);
        protected override float Stride => stride;

        public MotherFight()
        {
            spear = new BossMove
                { name = "Spear", windup = 1.35f, recover = 0.55f, damage = 1f, weight = 3f, begin = Spear };
            spear.allowed = () => TargetFlat() <= Reach;
            rake = new BossMove
                { name = "Rake", windup = 1.5f, recover = 0.9f, damage = 1.3f, cooldown = 7f, weight = 1.5f, begin = Rake };
            rake.allowed = () =>
            {
                float d = TargetFlat();
                // The rake is only chosen between 4 units away and 3 units past her reach, leaving
                // the close range to the spear.
                return d > 4f && d < Reach + 3f;
            };

            moves.Add(spear);
            moves.Add(rake);
        }

        private float Scale => Owner.Body.Model.lossyScale.x;
        /// <summary>
        /// Her reach grows with the model's x scale: 7 units at scale 1.
        /// </summary>
        private float Reach => 7f * Scale;

        protected override void OnBegin()
        {
            VoxelRig rig = Owner.Species.Rig;
            headBone = rig.Find("Head");
            bodyBone = rig.Find("Body");
            stage = 0;
            // Replays each stage up to startStage without screams or callouts, so a lair that
            // resumes at the roots still raises them. Values above 2 are capped at the last stage.
            for (int s = 1; s <= Mathf.Min(startStage, 2); s++) EnterStage(s, quietly: true);
            rest = SpearRadius;
        }

        protected override void OnEnd()
        {
            // A plain end removes the roots at once; when she is gone they break with their
            // effects first.
            foreach (Root r in rootLooks) r.Destroy();
            rootLooks.Clear();
        }

        protected override void OnGone()
        {
            foreach (Root r in rootLooks)
            {
                r.Break();
                r.Destroy();
            }
            rootLooks.Clear();
        }

        protected override void OnTick(float dt)
        {
            Enemy enemy = Owner;

            if (enemy.Anatomy != null && headBone >= 0)
            {
                Vector3 p = enemy.Body[headBone].position;
                float ground = enemy.FeetPosition.y;
                // Her Core follows her head but is kept 0.8 to 3.2 units above her feet, so it
                // stays in reach when the head rears up or dips under.
                p.y = Mathf.Clamp(p.y, ground + 0.8f, ground + 3.2f);
                enemy.Anatomy.Core = p;
            }

            float share = enemy.Health / Mathf.Max(1f, enemy.MaxHealth);
            // Health share against the stage thresholds: with stages { 0.66, 0.33 }, 0.70 gives 0,
            // 0.50 gives 1, 0.20 gives 2. MaxHealth is floored at 1 so a zero maximum cannot
            // divide by zero.
            int next = share > stages[0] ? 0 : (share > stages[1] ? 1 : 2);
            // Stages only ever advance; healing back above a threshold never returns her to an
            // earlier stage.
            if (next > stage) EnterStage(next, quietly: false);

            if (stage >= 1) UpdateBrood(dt);
            if (stage >= 2) UpdateRoots(dt);

            Pose.Exposed = Mathf.MoveTowards(Pose.Exposed,
                enemy.Anatomy != null && enemy.Anatomy.Exposed ? 1f : 0f, dt * 2.5f);
            // Spear windup shortens each stage: 1.35, 1.25, then 1.15 seconds.
            spear.windup = stage == 0 ? 1.35f : (stage == 1 ? 1.25f : 1.15f);
        }

        private void EnterStage(int next, bool quietly)
        {
            stage = next;
            if (stage == 1)
            {
                // Entered quietly, as on a resumed fight, the first brood waits 4 seconds instead
                // of 1.6, and the first choir 3 seconds instead of at once.
                broodClock = quietly ? 4f : 1.6f;
                choirClock = quietly ? 3f : 0f;
                if (quietly) return;
                Scream(1.7f);
                Callout("SHE SCREAMS FOR HER BROOD", Call, 2.2f);
                Stingers.PlayAt(StingerId.Scream, Owner.Position, 1f, 70f, 0.6f);
            }
            else if (stage == 2)
            {
                RaiseRoots();
                if (quietly) return;
                Scream(1.7f);
                Callout("HER ROOTS TEAR UP THROUGH THE MERE", Call, 2.2f);
                Stingers.PlayAt(StingerId.Rumble, Owner.Position, 1f, 70f, 0.8f);
                ThirdPersonCamera.Shake(0.4f);
            }
        }

        private void Scream(float seconds)
        {
            Pose.Scream = true;
            holdUntil = Time.time + seconds;
        }

        protected override Vector3 Roam(Vector3 chase, out bool followPaths)
        {
            // She wades her water, not the chapel's floors: the terrain carries her, her own pace decides
            // when she is standing still.
            followPaths = false;
            Vector3 goal = chase;
            Vector3 off = chase - home;
            off.y = 0f;
            float d = off.magnitude;
            // Past leash plus reach she turns back to home; between leash and that, she stands at
            // the leash edge on the line toward the player, so she never wades farther than leash
            // from home.
            if (d > leash + Reach) goal = home;
            else if (d > leash) goal = home + off / d * leash;
            float gap = Flat(Owner.FeetPosition, goal);
            // Stride is 1 while she has somewhere to go and 0 when she is near enough. Chasing the
            // player, she stops within 60% of her reach; held by the leash, she stops within 1.5
            // units of the leash point.
            stride = goal == chase ? (gap > Reach * 0.6f ? 1f : 0f) : (gap > 1.5f ? 1f : 0f);
            // When standing still she is handed the player's point, so she keeps facing the chase
            // rather than the leash point.
            return stride > 0f ? goal : chase;
        }

        // The targeting every shape shares: the nearest player, or her own feet when there is none.
        private Vector3 TargetPoint()
        {
            PlayerTarget t = PlayerTargets.Nearest(Owner.FeetPosition);
            return t.Valid ? t.Position : Owner.FeetPosition;
        }

        private float TargetFlat() => Flat(TargetPoint(), Owner.FeetPosition);

        // THE SPEAR: a stamp that chases the player, the foot you watched lifting down on them; from the
        // roots stage on a second one a moment later at another foot.
        private void Spear()
        {
            Vector3 at = TargetPoint();
            int leg = LegNearest(at, -1);
            Circle(at, SpearRadius, leg, 0f);
            if (stage >= 2)
            {
                // A second stamp a legs' width to one side of the first, kept within her reach.
                Vector3 fromHer = at - Owner.FeetPosition;
                fromHer.y = 0f;
                // Sideways from her line to the player, to a random side; Vector3.forward stands
                // in when the player is right on her feet, so Cross never gets a zero vector.
                Vector3 right = Vector3.Cross(Vector3.up, fromHer.sqrMagnitude > 0.01f ? fromHer.normalized : Vector3.forward)
                                * (Random.value < 0.5f ? -1f : 1f);
                Vector3 fidget = at + right * 4.5f;
                Vector3 off = fidget - Owner.FeetPosition;
                off.y = 0f;
                // A stamp beyond her reach is pulled back onto the reach circle, keeping the
                // player's height so the circle sits at the same level as the first.
                if (off.magnitude > Reach)
                    fidget = Owner.FeetPosition + off.normalized * Reach
                             + Vector3.up * (at.y - Owner.FeetPosition.y);
                // Passing the first foot as the one to skip makes the two stamps come from
                // different legs; the 0.35 delay makes them land in turn.
                Circle(fidget, SpearRadius, LegNearest(fidget, leg), 0.35f);
            }
        }

        // THE RAKE: a lane from just in front of her out past the player, never under her.
        private void Rake()
        {
            Vector3 from = Owner.FeetPosition;
            Vector3 toward = TargetPoint() - from;
            toward.y = 0f;
            Vector3 dir = toward.sqrMagnitude > 0.01f ? toward.normalized : Owner.transform.forward;
            // The lane starts 60% of her radius in front of her feet, so the rake never hits the
            // ground under her.
            Vector3 front = from + dir * (Owner.Radius * 0.6f);
            // Runs 3 units past the player, never shorter than 8 nor longer than reach plus 3: at
            // reach 7, a player 2 away gets 8, one 12 away gets 10.
            float length = Mathf.Clamp(toward.magnitude + 3f, 8f, Reach + 3f);
            Lane(front, front + dir * length, RakeHalfWidth, true);
        }

        /// <summary>The foot of hers nearest a place, skipping one for the second stamp.</summary>
        private int LegNearest(Vector3 at, int not)
        {
            Transform body = Owner.Body[0];
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                if (i == not) continue;
                float d = (body.TransformPoint(Mother.NeutralFoot(i)) - at).sqrMagnitude;
                // The foot used last is handicapped by 30% of its squared distance. Repeating one
                // foot left a dead zone past two feet, so a nearly equal neighbour now wins.
                if (i == lastLeg) d *= 1.3f;   // two in a row left a dead zone past two feet
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            // Recorded even for the second stamp, so the next Spear's first stamp is biased away
            // from the foot that just landed.
            lastLeg = best;
            return best;
        }

        private void UpdateBrood(float dt)
        {
            int cap = stage >= 2 ? HandCapRoots : HandCap;
            // Hands are only called while she is not mid-strike and not screaming, and only below
            // the cap: 6 in the brood stage, 4 once the roots are up.
            if ((broodClock -= dt) <= 0f && !Striking && Time.time >= holdUntil && Alive(hands) < cap)
            {
                // The clock resets only when a brood is actually called; while blocked it stays at
                // zero or below and tries again every tick.
                broodClock = stage >= 2 ? 18f : 14f;
                // At most 3 at a time, and never more than the room left under the cap.
                CallBrood(Mathf.Min(3, cap - Alive(hands)));
            }

            if ((choirClock -= dt) <= 0f)
            {
                choirClock = 20f;
                // The first wave brings 2 Wailers and later waves 1, never past 3 alive. Once
                // every Wailer has died and been pruned, the list is empty and the next wave
                // brings 2 again.
                int count = Mathf.Min(ChoirCap - Alive(choir), choir.Count == 0 ? 2 : 1);
                for (int i = 0; i < count; i++) SpawnChoir();
            }
        }

        /// <summary>
        /// Counts living minions and prunes the rest. An entry only counts if its Life still
        /// matches the value recorded at spawn, so a pooled enemy reused for something else is not
        /// counted as hers.
        /// </summary>
        private static int Alive(List<(Enemy, int)> list)
        {
            int alive = 0;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                (Enemy e, int life) = list[i];
                if (e != null && e.IsAlive && e.Life == life) alive++;
                else list.RemoveAt(i);
            }
            return alive;
        }

        private void CallBrood(int count)
        {
            EnemySpawner spawner = EnemySpawner.Instance;
            if (spawner == null || brood == null || brood.Length == 0 || count <= 0) return;
            Scream(1.5f);
            Callout("HER HANDS CRAWL OUT OF THE CHAPEL", Warning, 1.9f);
            for (int i = 0; i < count; i++)
            {
                // Starts at a random doorway and steps through them in order, so three Hands land
                // at different spots when there are enough, each jittered up to 1.5 units.
                Vector3 at = Ground(brood[(i + Random.Range(0, brood.Length)) % brood.Length]
                                    + new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f)));
                Enemy hand = spawner.Spawn(HandDefinition, at, false);
                hand.EquipmentNoReward = true;
                hands.Add((hand, hand.Life));
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.6f, Mire, 10, 2f, 1.1f, 1.2f, 0.6f);
            }
            Stingers.PlayAt(StingerId.Screech, brood[0], 0.9f, 50f, 0.8f);
        }

        private void SpawnChoir()
        {
            EnemySpawner spawner = EnemySpawner.Instance;
            if (spawner == null) return;
            float a = Random.Range(0f, Mathf.PI * 2f);
            Vector3 at = Ground(choirCenter + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * choirRadius);
            Enemy wailer = spawner.Spawn(ChoirDefinition, at, false);
            wailer.EquipmentNoReward = true;
            choir.Add((wailer, wailer.Life));
            Stingers.PlayAt(StingerId.Choir, at, 0.7f, 45f, 0.9f);
        }

        private void RaiseRoots()
        {
            BossAnatomy a = Owner.Anatomy;
            if (a == null || roots == null) return;
            // Clears the old roots and parts first, so a regrowth never stacks a second set.
            foreach (Root r in rootLooks) r.Destroy();
            rootLooks.Clear();
            a.ClearParts();
            foreach (Vector3 spot in roots)
            {
                Vector3 ground = Ground(spot);
                BossAnatomy.Part part = a.AddPart("root", ground + Vector3.up * Root.HeartHeight,
                    Owner.MaxHealth * RootShare);
                rootLooks.Add(new Root(ground, part));
            }
            // Cancels any pending regrowth; the next one is only scheduled when the last root
            // breaks.
            regrowAt = -1f;
            aimClock = 0f;
        }

        private void UpdateRoots(float dt)
        {
            BossAnatomy a = Owner.Anatomy;
            if (a == null) return;
            if ((aimClock -= dt) <= 0f)
            {
                // Re-aims her anatomy at the nearest player four times a second rather than every
                // frame.
                aimClock = 0.25f;
                PlayerTarget t = PlayerTargets.Nearest(Owner.FeetPosition);
                if (t.Valid) a.AimFrom(t.Position);
            }

            Vector3 hips = bodyBone >= 0 ? Owner.Body[bodyBone].position : Owner.transform.position;
            foreach (Root r in rootLooks) r.Tick(dt, hips);

            // Drains every part broken since the last tick, so two roots broken in one frame each
            // get their own exposure.
            for (BossAnatomy.Part broken = a.TakeBroken(); broken != null; broken = a.TakeBroken())
                RootBroken(broken);

            if (regrowAt > 0f && Time.time >= regrowAt)
            {
                RaiseRoots();
                Callout("HER ROOTS GROW BACK", Call, 1.9f);
            }
        }

        private void RootBroken(BossAnatomy.Part part)
        {
            foreach (Root r in rootLooks)
                if (ReferenceEquals(r.part, part)) r.Break();
            Owner.Anatomy.Expose(ExposedSeconds, ExposedMult);
            // Only 0.2 seconds of hold; the exposure itself keeps her still through Holding for
            // the full window.
            Scream(0.2f);   // she stops dead on the wail the root ends on
            // Cancels the move she is in, so a strike cannot land while she is open.
            CallOff(true);
            Callout("SHE SINKS INTO REACH · HIT HER", Warning, 2.3f);
            Stingers.PlayAt(StingerId.Shriek, Owner.Position, 1f, 70f, 0.6f);
            ThirdPersonCamera.Shake(0.35f);
            // Once the last root falls, they all grow back a while after her exposed window.
            if (Owner.Anatomy.Standing == 0) regrowAt = Time.time + ExposedSeconds + 3f;
        }

        private static readonly Color Ember = new Color(1f, 0.42f, 0.1f);
        private static readonly Color Bark = new Color(0.11f, 0.08f, 0.07f);
        private static readonly Color Mire = new Color(0.07f, 0.11f, 0.1f);
        private static readonly Color Call = new Color(0.45f, 0.9f, 1f);
        private static readonly Color Warning = new Color(1f, 0.55f, 0.2f);

        private static EnemyDefinition handDefinition;
        private static EnemyDefinition choirDefinition;

        /// <summary>The Mother's Hand: small, simple, memorable before it hurts.</summary>
        private static EnemyDefinition HandDefinition =>
            handDefinition ??= new EnemyDefinition
            {
                name = "Mother's Hand", model = EnemyModel.MothersHand,
                health = 65, damage = 14, speed = 3.4f, xp = 6, spawnWeight = 0, scale = 1f
            };

        /// <summary>The Choir Wailer: small, high and unarmoured.</summary>
        private static EnemyDefinition ChoirDefinition =>
            choirDefinition ??= new EnemyDefinition
            {
                name = "Choir Wailer", model = EnemyModel.ChoirWailer,
                health = 45, damage = 12, speed = 3.8f, xp = 6, flying = true,
                spawnWeight = 0, scale = 1f
            };

        /// <summary>Her root stands: a knot of hard bark hiding the Core, and the Ember Heart it guards.</summary>
        private sealed class Root
        {
            public const float HeartHeight = 2.7f;
            private const float RiseSeconds = 1.2f;
            private const float SinkSeconds = 1.6f;
            private const float Depth = 4.5f;

            public readonly BossAnatomy.Part part;
            private readonly Transform root;
            private readonly LineRenderer tether;
            private readonly Vector3 ground;
            private float age;
            private readonly Vector3[] line = new Vector3[8];
            private float brokenAge = -1f;

            public Root(Vector3 ground, BossAnatomy.Part part)
            {
                this.ground = ground;
                this.part = part;
                root = new GameObject("Mother's Root").transform;
                root.SetParent(World.Root, false);
                root.position = ground + Vector3.down * Depth;

                // The knot: a bark drum with the Ember Heart lodged in it, gnarled spurs around.
                Block(new Vector3(0f, 1.5f, 0f), new Vector3(1f, 3.2f, 1f), 8f, Bark);
                Block(new Vector3(0.35f, 2.4f, 0.2f), new Vector3(0.7f, 1.4f, 0.7f), -18f, Bark * 1.4f);
                for (int i = 0; i < 4; i++)
                {
                    float a = i * 90 + 25;
                    Block(Quaternion.Euler(0f, a, 0f) * new Vector3(0.8f, 0.4f, 0f), new Vector3(1.6f, 0.45f, 0.45f),
                        0f, Bark * 1.2f).localRotation = Quaternion.Euler(0f, a, -25f);
                }
                Transform heart = Prims.Make(PrimitiveType.Sphere, Ember, root, "Ember Heart", false, true).transform;
                heart.localPosition = new Vector3(0f, HeartHeight, 0f);
                heart.localScale = Vector3.one * 0.95f;
                Light light = new GameObject("Heart Light").AddComponent<Light>();
                light.transform.SetParent(heart, false);
                light.type = LightType.Point;
                light.color = Ember;
                light.range = 7f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;

                var tetherGo = new GameObject("Root Tether");
                tetherGo.transform.SetParent(root, false);
                tether = tetherGo.AddComponent<LineRenderer>();
                tether.useWorldSpace = true;
                tether.positionCount = line.Length;
                tether.sharedMaterial = Prims.GlowMat(Ember);
                tether.startWidth = 0.32f;
                tether.endWidth = 0.14f;
                tether.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tether.enabled = false;

                Fx.Burst(FxKind.Puff, ground + Vector3.up * 1.6f, Mire, 18, 3f, 1.4f, 1.4f, 0.8f);
                Fx.Burst(FxKind.Debris, ground + Vector3.up * 1.6f, Bark, 14, 6f, 0.25f, 1f, 0.6f);
            }

            private Transform Block(Vector3 at, Vector3 size, float lean, Color color)
            {
                Transform t = Prims.Make(PrimitiveType.Cube, color, root, "Root").transform;
                t.localPosition = at;
                t.localScale = size;
                t.localRotation = Quaternion.Euler(lean, 0f, lean * 0.5f);
                return t;
            }

            public void Tick(float dt, Vector3 tetherTo)
            {
                if (root == null) return;
                age += dt;
                if (brokenAge >= 0f)
                {
                    brokenAge += dt;
                    // A broken root sinks its full depth over 1.6 seconds, shaking slightly, then
                    // destroys itself.
                    root.position = ground + Vector3.down * (Depth * ProcAnim.Smooth01(brokenAge / SinkSeconds))
                                    + Random.insideUnitSphere * 0.05f;
                    if (brokenAge >= SinkSeconds) Destroy();
                    return;
                }

                // Rises over 1.2 seconds with an overshoot, and trembles only until the rise is
                // done.
                float t = ProcAnim.EaseOutBack(Mathf.Clamp01(age / RiseSeconds), 1.3f);
                root.position = ground + Vector3.down * (Depth * (1f - t))
                                + (t < 1f ? Random.insideUnitSphere * 0.06f : Vector3.zero);
                // The tether shows only once the root is nearly up, so it never reaches out from
                // underground.
                tether.enabled = t > 0.95f;
                if (!tether.enabled) return;

                Vector3 heart = root.position + Vector3.up * HeartHeight;
                for (int i = 0; i < line.Length; i++)
                {
                    float f = i / (line.Length - 1f);
                    // Sags the tether by up to 1.4 units in the middle, as the sine is 0 at both
                    // ends and 1 at the midpoint.
                    line[i] = Vector3.Lerp(heart, tetherTo, f) + Vector3.down * Mathf.Sin(f * Mathf.PI) * 1.4f;
                }
                tether.SetPositions(line);
                // Pulses the start width between 0.22 and 0.42 about once a second; the end width
                // stays at 0.14.
                float pulse = 0.24f + 0.1f * Mathf.Sin(Time.time * 6f);
                tether.startWidth = pulse + 0.08f;
            }

            /// <summary>Her heart has been struck out: the root sinks and the wound goes.</summary>
            public void Break()
            {
                // Breaking twice, or after destruction, does nothing, so overlapping break calls
                // raise no second burst.
                if (brokenAge >= 0f || root == null) return;
                brokenAge = 0f;
                tether.enabled = false;
                Vector3 at = ground + Vector3.up * HeartHeight;
                Fx.Burst(FxKind.Debris, at, Bark, 26, 8f, 0.3f, RiseSeconds, 0.8f);
                Fx.Burst(FxKind.Spark, at, Ember, 30, 10f, 0.25f, 0.6f, 0.5f);
                Fx.Burst(FxKind.Puff, at, Mire, 14, 2.5f, RiseSeconds, 1.3f, 0.6f);
                Stingers.PlayAt(StingerId.Burst, at, 1f, 50f, 0.7f);
            }

            public void Destroy()
            {
                // Checks for null because a sunk root has already destroyed itself before OnEnd or
                // a regrowth calls this again.
                if (root != null) Object.Destroy(root.gameObject);
            }
        }
    }
}
