/*
 * Runs a three-headed boss on top of the BossFight base. The constructor registers bite, breath
 * and howl moves. Each move's begin callback takes the next head in rotation, opens one breakable
 * part for that head on the anatomy, and queues its strikes into the act list. OnTick keeps the
 * core on the chest bone and makes the head part and a flickering point light follow the acting
 * head. It closes the act once no strike is pending or striking stops, or interrupts it when
 * TakeBroken returns something while strikes are pending. Dropping to half health triggers a
 * one-time rage, and landed howls summon a capped pack of hounds.
 */
using UnityEngine;

namespace BrateNo
{
    /// The Gatehound. Three heads, three moves: a bite, a breath sweep, a howl. Every move comes
    /// out of a specific head, and that head glows while it is acting. Breaking the glowing head
    /// interrupts whatever move it was doing. Under half health the heads rage.
    public sealed class GatehoundFight : BossFight
    {
        /// One global index per (move, head) pair.
        public static int Limb(int move, int head)
        {
            // Packs a move and a head into one index: Breath (1) from the right head (2) gives
            // 1*3+2 = 5. Heads must stay within 0–2 or indices collide.
            return move * 3 + head;
        }

        /// <summary>
        /// Move ids 0–2 also index MoveVerb, and the begin callbacks pass the same values as
        /// literals to StartAct and Limb.
        /// </summary>
        public const int Bite = 0;

        public const int Breath = 1;

        /// <summary>
        /// Picks one banner in priority order: the acting head, then the anatomy's exposed window,
        /// then a live pack, then the idle hint. The pack check goes through Alive, so reading
        /// Status also prunes dead hounds.
        /// </summary>
        public override string Status
        {
            get
            {
                if (acting >= 0)
                {
                    return HeadName[acting] + " HEAD " + MoveVerb[actMove] + " · HIT IT";
                }

                BossAnatomy a = (Owner != null) ? Owner.Anatomy : null;
                if (a != null && a.Exposed)
                {
                    return "A HEAD RECOILS · bonus damage";
                }

                if (Alive(pack) > 0)
                {
                    return "THE PACK HUNTS";
                }

                return raging ? "RAGING · HIT THE GLOWING HEAD" : "HIT THE GLOWING HEAD";
            }
        }

        public const int Howl = 2;

        /// <summary>
        /// Distances here are in model metres and are multiplied by Scale wherever they are used.
        /// </summary>
        private const float BiteRadius = 2.2f;

        /// <summary>
        /// BiteNear and BiteReach clamp how far ahead a bite lands. At Scale 1, a target 1 m away
        /// is still bitten at 3 m, and one 9 m away at 5.5 m.
        /// </summary>
        private const float BiteNear = 3f;

        private const float BiteReach = 5.5f;

        private const float BreathLength = 12f;

        private const float BreathHalfWidth = 1.5f;

        /// <summary>
        /// Degrees between the three breath lanes.
        /// </summary>
        private const float BreathSpread = 35f;

        private const float HowlRadius = 4.5f;

        /// A head's life is this fraction of the Gatehound's.
        private const float InterruptShare = 0.025f;

        private const float RecoilSeconds = 1.6f;

        private const float RecoilMult = 1.3f;

        /// <summary>
        /// Seconds of fightTime, which OnTick accumulates, before the howl may be chosen.
        /// </summary>
        private const float FirstHowl = 8f;

        private const float RageAt = 0.5f;

        /// <summary>
        /// CallPack trims each summon to PackCap minus the live count: with 3 alive, a raging call
        /// for 4 spawns only 2.
        /// </summary>
        private const int PackCap = 5;

        private readonly BossMove bite;

        private readonly BossMove breath;

        private readonly BossMove howl;

        private static readonly string[] HeadName = new string[] { "LEFT", "MIDDLE", "RIGHT" };

        private static readonly string[] MoveVerb = new string[] { "BITES", "BREATHES FIRE", "HOWLS" };

        private static readonly Color Ember = new Color(1f, 0.55f, 0.12f);

        private static readonly Color Fire = new Color(1f, 0.42f, 0.08f);

        private static readonly Color Smoke = new Color(0.16f, 0.12f, 0.10f);

        private static readonly Color Warning = new Color(1f, 0.55f, 0.2f);

        private static readonly Color Call = new Color(1f, 0.85f, 0.4f);

        /// Bone indices of the three heads; the chest bone is the Core.
        private readonly int[] heads = new int[] { -1, -1, -1 };

        /// <summary>
        /// Stays -1 until OnBegin resolves it; OnTick skips placing the core while it is negative.
        /// </summary>
        private int chestBone = -1;

        private BossAnatomy.Part headPart;

        private UnityEngine.Light headLight;

        /// Which head answers the next head move; the three cycle in a rhythm the player can read.
        private int nextHead;

        /// <summary>
        /// Head 0–2 of the move in progress, or -1 when idle; Status, the glow and OnTick's act
        /// handling all branch on it.
        /// </summary>
        private int acting = -1;

        private int actMove;

        /// <summary>
        /// Strikes of the current act; StartAct and EndAct both clear it.
        /// </summary>
        private readonly System.Collections.Generic.List<BossFight.Strike> act = new System.Collections.Generic.List<BossFight.Strike>();

        private bool raging;

        /// <summary>
        /// Rage sets this 1.5 s ahead and Interrupt 1.1 s ahead; Holding reads it and Rage waits
        /// for it.
        /// </summary>
        private float holdUntil;

        private float fightTime;

        /// <summary>
        /// Each hound is stored with its Life value at spawn, so Alive drops an Enemy instance
        /// whose Life has since changed.
        /// </summary>
        private readonly System.Collections.Generic.List<(Enemy, int)> pack = new System.Collections.Generic.List<(Enemy, int)>();

        /// <summary>
        /// Written by Roam each time it runs.
        /// </summary>
        private float stride = 1f;

        private float sparkClock;

        protected override bool Holding
        {
            get
            {
                return UnityEngine.Time.time < this.holdUntil;
            }
        }

        protected override float RestAfter
        {
            get
            {
                // Raging shortens this from 0.9 to 0.7.
                return this.raging ? 0.7f : 0.9f;
            }
        }

        protected override float Stride
        {
            get
            {
                return this.stride;
            }
        }

        /// The model scale is the metre scale.
        private float Scale
        {
            get
            {
                // Only the x axis is read, so the model is assumed to be uniformly scaled.
                return Owner.Body.Model.lossyScale.x;
            }
        }

        private static EnemyDefinition PackDefinition
        {
            get
            {
                return CampaignDefinition.Enemy(EnemyModel.GallowsHound, false);
            }
        }

        public GatehoundFight()
        {
            bite = new BossMove
            {
                name = "Bite",
                windup = 1f,
                recover = 0.5f,
                damage = 1.1f,
                weight = 3f,
                begin = BiteAt,
                allowed = () => this.TargetFlat() < 7.7f * this.Scale + 0.5f
            };
            breath = new BossMove
            {
                name = "Breath sweep",
                windup = 1.2f,
                recover = 0.3f,
                damage = 0.8f,
                cooldown = 6f,
                weight = 2f,
                begin = Breathe,
                landed = BreathLanded,
                allowed = delegate
                {
                    // Breath needs the target beyond 3 m and within BreathLength*Scale+2, which is
                    // 14 m at Scale 1.
                    float a = this.TargetFlat();
                    return a > 3f && a < BreathLength * this.Scale + 2f;
                }
            };
            howl = new BossMove
            {
                name = "Summoning howl",
                windup = 1.5f,
                recover = 0.9f,
                damage = 0.5f,
                cooldown = 22f,
                weight = 5f,
                begin = HowlUp,
                landed = HowlLanded,
                allowed = () => this.fightTime > FirstHowl && Alive(this.pack) < 2
            };
            moves.Add(bite);
            moves.Add(breath);
            moves.Add(howl);
        }

        protected override void OnBegin()
        {
            // Bone lookups happen here, so heads and chestBone are -1 until the fight begins.
            VoxelRig rig = Owner.Species.Rig;
            chestBone = rig.Find("Chest");
            heads[0] = rig.Find("HeadL");
            heads[1] = rig.Find("HeadC");
            heads[2] = rig.Find("HeadR");
            // A random first head varies where the rotation starts.
            nextHead = UnityEngine.Random.Range(0, 3);
            // The light starts disabled at zero intensity; UpdateGlow turns it on only while a
            // head acts, and OnEnd destroys it.
            headLight = new GameObject("Gatehound's Head Glow").AddComponent<Light>();
            headLight.transform.SetParent(World.Root, false);
            headLight.type = LightType.Point;
            headLight.color = Ember;
            headLight.range = 6f;
            headLight.intensity = 0f;
            headLight.shadows = LightShadows.None;
            headLight.enabled = false;
            rest = 2.2f;
        }

        protected override void OnEnd()
        {
            if (headLight != null)
            {
                UnityEngine.Object.Destroy(headLight.gameObject);
            }

            headLight = null;
        }

        protected override void OnGone()
        {
            // Closes any act and hides the light but keeps it, unlike OnEnd.
            EndAct();
            if (headLight != null)
            {
                headLight.enabled = false;
            }
        }

        protected override void OnTick(float dt)
        {
            Enemy a = Owner;
            BossAnatomy an = a.Anatomy;
            fightTime += dt;
            if (an != null && chestBone >= 0)
            {
                Vector3 coreAt = a.Body[chestBone].position;
                float floor = a.FeetPosition.y;
                // The core follows the chest but stays 1.2–3.4 m above the feet: a chest at
                // floor+5 gives a core at floor+3.4.
                coreAt.y = UnityEngine.Mathf.Clamp(coreAt.y, floor + 1.2f, floor + 3.4f);
                an.Core = coreAt;
            }

            if (acting >= 0)
            {
                if (headPart != null)
                {
                    headPart.point = HeadPoint(acting);
                }

                // any becomes true while at least one queued strike has not landed.
                bool any = false;
                foreach (BossFight.Strike s in act)
                {
                    if (!s.landed)
                    {
                        any = true;
                    }
                }

                // TakeBroken is evaluated before the pending and Striking checks whenever anatomy
                // exists. Without anatomy no interrupt is possible and the act just runs out.
                if (an != null && an.TakeBroken() != null && any && Striking)
                {
                    Interrupt();
                }
                else if (!any || !Striking)
                {
                    EndAct();
                }
            }

            // Fires once, only between strikes and outside a hold: at 2000 max health it triggers
            // at or below 1000.
            if (!raging && !Striking && UnityEngine.Time.time >= this.holdUntil && a.Health <= a.MaxHealth * 0.5f)
            {
                Rage();
            }

            // Eases at 5 units per second, so a full swing between 0 and 1 takes 0.2 s.
            Pose.Exposed = UnityEngine.Mathf.MoveTowards(Pose.Exposed, (an != null && an.Exposed) ? 1f : 0f, dt * 5f);
            UpdateGlow(dt);
            if (an != null)
            {
                an.Status = Status;
            }
        }

        /// <summary>
        /// Changes the shared BossMove objects, so the shorter breath and howl windups last for the
        /// rest of the fight.
        /// </summary>
        private void Rage()
        {
            raging = true;
            Pose.Scream = true;
            this.holdUntil = UnityEngine.Time.time + 1.5f;
            breath.windup = 1.1f;
            howl.windup = 1.35f;
            Callout("ALL THREE HEADS ROAR", Warning, 2.3f);
            Sfx.Play(SfxId.Roar, 1f, 0.6f, 0.02f);
            Stingers.PlayAt(StingerId.Howl, Owner.FeetPosition, 1f, 90f, 0.6f, AudioBus.Effects);
        }

        protected override Vector3 Roam(Vector3 chase, out bool followPaths)
        {
            followPaths = true;
            // The boss stands still within 5.5*Scale flat metres of the chase point and walks
            // beyond it; the chase point is returned unchanged.
            stride = ((BossFight.Flat(Owner.FeetPosition, chase) > 5.5f * this.Scale) ? 1f : 0f);
            return chase;
        }

        private Vector3 HeadPoint(int head)
        {
            int i = heads[head];
            if (i < 0)
            {
                // With no head bone, the owner's position stands in for the head.
                return Owner.transform.position;
            }

            UnityEngine.Transform bone = Owner.Body[i];
            // Half a scaled metre in front of the head bone.
            return bone.position + bone.forward * 0.5f * Scale;
        }

        private int TakeHead()
        {
            // Round robin: if nextHead is 2, this returns 2 and the next call gets 0.
            int head = this.nextHead;
            this.nextHead = (this.nextHead + 1) % 3;
            return head;
        }

        private void StartAct(int head, int move)
        {
            acting = head;
            actMove = move;
            act.Clear();
            BossAnatomy an = Owner.Anatomy;
            if (an == null)
            {
                return;
            }

            // Replaces any earlier parts, so only the current head can be broken.
            an.ClearParts();
            // Head life is InterruptShare (2.5%) of max health; at 2000 max health one
            // head breaks after 50 damage.
            headPart = an.AddPart(HeadName[head].ToLowerInvariant() + " head", HeadPoint(head), Owner.MaxHealth * InterruptShare);
        }

        private void EndAct()
        {
            acting = -1;
            act.Clear();
            this.headPart = null;
            if (Owner != null && Owner.Anatomy != null)
            {
                Owner.Anatomy.ClearParts();
            }
        }

        /// Breaking a glowing head stops whatever it was doing and exposes the body for a while.
        private void Interrupt()
        {
            // Head, move and position are read first because EndAct resets acting to -1.
            int head = acting;
            int move = actMove;
            Vector3 at = HeadPoint(head);
            CallOff(true);
            EndAct();
            this.holdUntil = UnityEngine.Time.time + 1.1f;
            rest = 0.6f;
            // Exposes the body for RecoilSeconds (1.6 s) at RecoilMult (×1.3) damage.
            Owner.Anatomy.Expose(RecoilSeconds, RecoilMult);
            // Move 2 is the howl.
            Callout((move == 2) ? "THE HOWL IS CHOKED OFF" : "THE " + HeadName[head] + " HEAD RECOILS", Call, 2.2f);
            Sfx.Play(SfxId.Shriek, 0.8f, 0.75f, 0.05f);
            Fx.Burst(FxKind.Spark, at, Ember, 24, 8f, 0.22f, 0.5f, 0.4f);
            // Camera shake only within 25 m of the head.
            if (BossFight.NearPlayer(at, 25f))
            {
                ThirdPersonCamera.Shake(0.2f);
            }
        }

        /// Only the acting head glows.
        private void UpdateGlow(float dt)
        {
            if (headLight == null)
            {
                return;
            }

            // This local shadows the field of the same name; the field is read through
            // this.acting.
            bool acting = this.acting >= 0;
            headLight.enabled = acting;
            if (!acting)
            {
                return;
            }

            Vector3 at = HeadPoint(this.acting);
            headLight.transform.position = at;
            // Flickers between 1.4 and 3.0.
            headLight.intensity = 2.2f + UnityEngine.Mathf.Sin(UnityEngine.Time.time * 12f) * 0.8f;
            // Sparks fire at most every 0.12 s and only within 40 m. Out of range the clock stays
            // expired, so sparks start as soon as the player comes near.
            if (!((sparkClock -= dt) <= 0f) || !BossFight.NearPlayer(at, 40f))
            {
                return;
            }

            sparkClock = 0.12f;
            Fx.Burst(FxKind.Spark, at, Fire, 3, 2f, 0.12f, 0.4f, 0.2f);
        }

        private Vector3 TargetPoint()
        {
            PlayerTarget t = PlayerTargets.Nearest(Owner.FeetPosition);
            // With no valid target the boss's own feet are used, so TargetFlat is 0: bites stay
            // allowed and breath is not.
            return t.Valid ? t.Position : Owner.FeetPosition;
        }

        private float TargetFlat()
        {
            return BossFight.Flat(TargetPoint(), Owner.FeetPosition);
        }

        /// Flat unit vector at the target, and how far it is; forward if it's right on top of us.
        private Vector3 TowardTarget(out float distance)
        {
            Vector3 d = TargetPoint() - Owner.FeetPosition;
            d.y = 0f;
            distance = d.magnitude;
            // Under 0.1 m the facing direction stands in, to avoid dividing by a near-zero length.
            return (distance > 0.1f) ? (d / distance) : Owner.transform.forward;
        }

        private void BiteAt()
        {
            int head = TakeHead();
            StartAct(head, 0);
            Vector3 feet = Owner.FeetPosition;
            Vector3 dir = TowardTarget(out float distance);
            Vector3 strike = feet + dir * UnityEngine.Mathf.Clamp(distance, BiteNear * this.Scale, BiteReach * this.Scale);
            act.Add(Circle(strike, BiteRadius * this.Scale, Limb(0, head), 0f));
            if (!raging)
            {
                return;
            }

            // Rage adds a bite from the next head. The right head (2) shifts it right, the left
            // (0) left, and the middle one picks a side at random.
            int second = TakeHead();
            float side = second switch
            {
                2 => 1f,
                0 => -1f,
                _ => (UnityEngine.Random.value < 0.5f) ? (-1f) : 1f,
            };
            // Cross(up, dir) points to the right of dir. The strike is pushed 3.5 scaled metres
            // sideways, and its flat offset from the feet is clamped to BiteReach. A strike 5.5 m
            // ahead shifted 3.5 m is 6.52 m out, so it is pulled back to 5.5 m.
            Vector3 aim = strike + Vector3.Cross(Vector3.up, dir) * side * 3.5f * this.Scale - feet;
            aim.y = 0f;
            // The strike's height above the feet is kept.
            aim = feet + Vector3.ClampMagnitude(aim, BiteReach * this.Scale) + Vector3.up * (strike.y - feet.y);
            act.Add(Circle(aim, BiteRadius * this.Scale, Limb(0, second), 0.4f));
        }

        private void Breathe()
        {
            int head = TakeHead();
            StartAct(head, 1);
            Vector3 dir = TowardTarget(out float distance);
            Vector3 start = Owner.FeetPosition + dir * (Owner.Radius * 0.8f);
            // The sweep starts on the acting head's side. The right head starts at +35°, the left
            // at -35°, and the middle one is random.
            float side = head switch
            {
                2 => BreathSpread,
                0 => -BreathSpread,
                _ => (UnityEngine.Random.value < 0.5f) ? (-BreathSpread) : BreathSpread,
            };
            float stagger = raging ? 0.28f : 0.35f;
            for (int lane = 0; lane < 3; lane++)
            {
                // For side +35 the lanes point at 35°, 0° and -35°. Each lane passes lane*stagger
                // as its last argument, which is 0.28 instead of 0.35 when raging.
                Vector3 spoke = Quaternion.Euler(0f, side - UnityEngine.Mathf.Sign(side) * BreathSpread * lane, 0f) * dir;
                Strike column = Lane(start, start + spoke * BreathLength * this.Scale, BreathHalfWidth * this.Scale, false, lane * stagger);
                column.limb = Limb(1, head);
                act.Add(column);
            }
        }

        private void BreathLanded(Strike s)
        {
            if (!BossFight.NearPlayer(s.to, 50f))
            {
                return;
            }

            // Six effect points at 0, 1/5 … 5/5 along the lane, only within 50 m of its end.
            for (int i = 0; i <= 5; i++)
            {
                Vector3 at = Vector3.Lerp(s.from, s.to, i / 5f) + Vector3.up * 0.6f;
                Fx.Burst(FxKind.Spark, at, Fire, 10, 4f, 0.3f, 0.6f, 0.8f);
                Fx.Burst(FxKind.Puff, at + Vector3.up * 0.4f, Smoke, 3, 1.5f, 0.9f, 1f, 0.6f);
            }
            Sfx.Play(SfxId.FireballLaunch, 0.7f, 0.7f, 0.06f);
        }

        private void HowlUp()
        {
            int head = TakeHead();
            StartAct(head, 2);
            act.Add(Circle(Owner.FeetPosition, HowlRadius * this.Scale, Limb(2, head), 0f));
        }

        private void HowlLanded(Strike s)
        {
            foreach (PlayerTarget target in PlayerTargets.All)
            {
                // Only the local player is pushed: 12 horizontally away from the circle centre
                // plus 5 up. If the player stands on the centre, the boss's facing is used.
                if (target.Valid && target.IsLocal && !(Player.Instance == null) && BossFight.Inside(s, target))
                {
                    Vector3 away = target.Position - s.to;
                    away.y = 0f;
                    Player.Instance.Controller.AddImpulse(((away.sqrMagnitude > 0.01f) ? away.normalized : Owner.transform.forward) * 12f + Vector3.up * 5f);
                }
            }

            Sfx.Play(SfxId.Roar, 0.9f, 0.75f, 0.03f);
            Stingers.PlayAt(StingerId.Howl, Owner.FeetPosition, 1f, 90f, 0.75f, AudioBus.Effects);
            // Summons 3 hounds, or 4 when raging, before the PackCap trim.
            CallPack(raging ? 4 : 3);
        }

        /// Counts the live pack members, dropping dead or reused ones from the list.
        private static int Alive(System.Collections.Generic.List<(Enemy, int)> list)
        {
            int count = 0;
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                (Enemy, int) entry = list[i];
                if (entry.Item1 != null && entry.Item1.IsAlive && entry.Item1.Life == entry.Item2)
                {
                    count++;
                }
                else
                {
                    list.RemoveAt(i);
                }
            }

            return count;
        }

        private void CallPack(int count)
        {
            EnemySpawner spawner = EnemySpawner.Instance;
            if (spawner == null)
            {
                return;
            }

            count = UnityEngine.Mathf.Min(count, PackCap - Alive(pack));
            if (count <= 0)
            {
                return;
            }

            Vector3 us = Owner.FeetPosition;
            Vector3 toward = TargetPoint() - us;
            toward.y = 0f;
            toward = ((toward.sqrMagnitude > 0.01f) ? toward.normalized : Owner.transform.forward);
            int made = 0;
            // Tries up to four times per hound: a call for 3 gets at most 12 attempts.
            for (int attempt = 0; attempt < count * 4 && made < count; attempt++)
            {
                // Alternates sides, 70–115° off the direction to the target and 10–14 m out.
                float side = ((attempt & 1) == 0) ? 1f : (-1f);
                Vector3 point = us + Quaternion.Euler(0f, side * UnityEngine.Random.Range(70f, 115f), 0f) * toward * UnityEngine.Random.Range(10f, 14f);
                // A point must be in bounds, have ground, and be reachable whenever navigation
                // exists.
                if (World.InBounds(point, 2f) && World.TryGround(point, us.y, out float ground))
                {
                    point.y = ground;
                    if (CampaignNavigation.Current == null || CampaignNavigation.Current.Reachable(point + Vector3.up))
                    {
                        Enemy hound = spawner.Spawn(PackDefinition, point, false, false);
                        hound.EquipmentNoReward = true;
                        pack.Add((hound, hound.Life));
                        Fx.Burst(FxKind.Puff, point + Vector3.up * 0.6f, Smoke, 10, 2f, 1.1f, 1.2f, 0.6f);
                        made++;
                    }
                }
            }

            if (made > 0)
            {
                Callout("THE PACK ANSWERS", Warning, 2.1f);
            }
        }
    }
}
