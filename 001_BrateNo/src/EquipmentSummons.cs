/*
 * Handles scrap lying on the ground and the junk-can minions that fight for the carrier. A
 * ScrapPickup is built inactive by Create and placed by Init. It bobs until its kit comes within
 * ScrapMagnetRange, then flies in, adds scrap and hands itself to its release callback; it does
 * the same when its 25-second life runs out. A JunkMinion is made by Spawn and re-targets every
 * 0.25 s. It walks to its target or trails the player, slams enemies near the target, and ends
 * through FallApart. Both read the kit's fire, stink and zap levels each frame to pick their fire,
 * stench and spark effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A piece of scrap lying on the ground. It bobs in place until the carrier comes
    // within magnet range, then flies to them and is added to their scrap count.
    // A lit piece burns while it lies there.
    public class ScrapPickup : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled pickup: OnEnable adds and OnDisable removes, so a deactivated pickup
        /// drops out of the list.
        /// </summary>
        public static readonly List<ScrapPickup> Active = new List<ScrapPickup>();

        // One fire object per pile - an orange dot is enough signal that it's burning.
        private RopeFire pileFire;
        // Per-pickup spin phase, so the stench lines on the pile aren't all in step.
        private float stinkSeed;

        private TrashWizardKit kit;
        private Action<ScrapPickup> release;
        /// <summary>
        /// Seconds left before the pickup releases itself uncollected; Init sets it to 25.
        /// </summary>
        private float life;
        /// <summary>
        /// Flight speed toward the carrier. Magnetizing sets it to -5, so the piece first backs off
        /// for about 0.09 s (5 / 55) before it flies in.
        /// </summary>
        private float speed;
        private float bobPhase;
        /// <summary>
        /// Hover height, 0.4 above the ground point given to Init; bobbing moves ±0.1 around it.
        /// </summary>
        private float restY;
        /// <summary>
        /// Set once when the carrier comes in range; only Init clears it again. OnGround is its
        /// negation.
        /// </summary>
        private bool magnetized;
        /// <summary>
        /// Set from outside and cleared by Init. A lit piece shows fire, and on collection it sets
        /// NextMinionBurning on the kit.
        /// </summary>
        public bool Lit;

        /// <summary>
        /// The fire object is made only the first time a level above 0 is needed, then kept. Set is
        /// called only when the level differs, so it is not re-applied every frame.
        /// </summary>
        private void PileLooks()
        {
            // A lit piece burns at least at level 1, so FireLevel 0 gives 1 and FireLevel 3 gives
            // 3; unlit or kitless gives 0.
            int level = Lit && kit != null ? Mathf.Max(1, kit.FireLevel) : 0;
            if (level > 0 && pileFire == null)
            {
                GameObject go = new GameObject("Pile Fire") { layer = 31 };
                go.transform.SetParent(transform, false);
                pileFire = go.AddComponent<RopeFire>().Ball(transform, 0.22f, 0.9f);
            }
            // Once Lit goes false the fire object stays and is set to level 0 instead of being
            // destroyed.
            if (pileFire != null && pileFire.Level != level)
                pileFire.Set(level, false);
            PileStench();
        }

        // A piece lying on the ground inside the stench aura gives off stink lines
        // and flies while the carrier has the stink bag.
        private void PileStench()
        {
            // Stench shows only while the piece is lying down (not magnetized) and the kit has a
            // positive StinkLevel.
            if (kit == null || kit.StinkLevel <= 0 || !OnGround) return;
            AuraWeapon aura = FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
            if (aura == null || !aura.Covers(transform.position)) return;
            int tier = JunkLooks.Tier(kit.StinkLevel);
            // A value of 0 or less marks "not chosen yet". The seed is drawn once in the range 1
            // to 101, and Init does not reset it.
            if (stinkSeed <= 0f) stinkSeed = 1f + UnityEngine.Random.value * 100f;
            Vector3 o = transform.position + Vector3.up * 0.08f;
            // Line count uses integer division: tier 1 gives 1 line and tier 4 gives 3. Radius
            // grows by 0.05 per tier.
            StinkFx.Lines(o, 0.3f + 0.05f * tier, 1 + tier / 2, 0.035f, JunkLooks.Stink(tier), stinkSeed);
            StinkFx.Flies(transform.position + Vector3.up * 0.15f, 0.28f, 2 + tier, stinkSeed);
        }

        /// <summary>
        /// Runs at subsystem registration, so the static list starts empty in each play session
        /// even when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active.Clear();
        }
        public bool OnGround { get { return !magnetized; } }

        private void OnEnable() { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }
        /// <summary>
        /// Does nothing when Init was never called, because there is no callback to run.
        /// </summary>
        public void Consume() { if (release != null) release(this); }

        /// <summary>
        /// The model is two flat cubes, one turned 45°, plus a grey cylinder, all under World.Root.
        /// The object is deactivated before the component is added, so OnEnable (and the Active
        /// list) waits until the caller activates it after Init.
        /// </summary>
        public static ScrapPickup Create()
        {
            GameObject go = new GameObject("Scrap");
            go.transform.SetParent(World.Root, false);
            ModelKit.Part(go.transform, PrimitiveType.Cube, TrashWizardKit.ScrapColor, Vector3.zero, new Vector3(0.32f, 0.07f, 0.32f));
            ModelKit.Part(go.transform, PrimitiveType.Cube, TrashWizardKit.ScrapColor, Vector3.zero, new Vector3(0.32f, 0.07f, 0.32f), new Vector3(0f, 45f, 0f));
            ModelKit.Part(go.transform, PrimitiveType.Cylinder, new Color(0.6f, 0.62f, 0.66f), Vector3.zero, new Vector3(0.12f, 0.08f, 0.12f), Vector3.zero, false);
            go.SetActive(false);
            return go.AddComponent<ScrapPickup>();
        }

        /// <summary>
        /// Resets all per-life state, so one instance can be set up again. The release callback
        /// runs on expiry, on collection, or when the kit is gone.
        /// </summary>
        public void Init(TrashWizardKit kit, Vector3 ground, Action<ScrapPickup> release)
        {
            this.kit = kit;
            this.release = release;
            life = 25f;
            speed = 0f;
            magnetized = false;
            Lit = false;
            bobPhase = UnityEngine.Random.value * 10f;
            restY = ground.y + 0.4f;
            transform.position = new Vector3(ground.x, restY, ground.z);
            // Random tilt of up to ±20° on X and any yaw.
            transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(0f, 360f), 0f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta time, for example while paused, freezes motion and the life countdown.
            if (dt <= 0f) return;
            // Without a kit the pickup releases itself at once; this also catches Update running
            // before Init.
            if (kit == null) { if (release != null) release(this); return; }

            life -= dt;
            if (life <= 0f) { if (release != null) release(this); return; }

            // Measured once before moving, so the pickup check below uses the distance from before
            // this frame's step.
            Vector3 toPlayer = kit.transform.position - transform.position;
            float range = kit.ScrapMagnetRange;
            // Squared compare: with range 3 the pickup magnetizes once it is closer than 9 squared
            // units.
            if (!magnetized && toPlayer.sqrMagnitude < range * range)
            {
                magnetized = true;
                speed = -5f;
            }

            if (magnetized)
            {
                // Speed rises by 55 units/s² up to a cap of 40, which it reaches from -5 after
                // about 0.82 s.
                speed = Mathf.Min(speed + 55f * dt, 40f);
                transform.position += toPlayer.normalized * speed * dt;
                // Collected under about 0.89 units (the square root of 0.8), measured in 3D
                // including height.
                if (toPlayer.sqrMagnitude < 0.8f)
                {
                    // Heat bags: a lit piece feeds the flame straight into the next brewed minion
                    if (Lit) kit.NextMinionBurning = true;
                    kit.AddScrap();
                    if (release != null) release(this);
                    return;
                }
            }
            else
            {
                // Phase advances 3 rad/s, so one bob takes about 2.1 s.
                bobPhase += dt * 3f;
                transform.position = new Vector3(transform.position.x, restY + Mathf.Sin(bobPhase) * 0.1f, transform.position.z);
            }
            // Spins 150°/s around world Y both while bobbing and while flying.
            transform.Rotate(0f, 150f * dt, 0f, Space.World);
            PileLooks();
        }
    }

    // A cardboard can on legs that chases nearby enemies and slams them with its lid.
    // It falls apart when its life runs out.
    public class JunkMinion : MonoBehaviour
    {
        /// <summary>
        /// Raised only by FallApart. Update's silent destroy, when the kit or player is missing,
        /// does not raise it.
        /// </summary>
        public static event Action<JunkMinion> Retired;
        public bool Elite { get; private set; }

        // The big form: double damage and double size.
        public void MakeElite()
        {
            // The guard means repeat calls cannot double damage again. SetScale also restarts the
            // pop-in, so the can grows into its new size.
            if (Elite) return;
            Elite = true;
            damage *= 2f;
            SetScale(scale * 2f);
        }

        public float Age { get; private set; }
        public float Life { get { return life; } }
        /// <summary>
        /// Base damage times the boost multiplier: base 10 with boost 1.5 set this frame gives 15.
        /// </summary>
        public float Damage { get { return damage * CurrentBoost; } }

        // Boost and aging multipliers are set every frame by their source; a value
        // holds for one frame after it was last set, then lapses back to 1.
        private float boost = 1f;
        private float aging = 1f;
        /// <summary>
        /// Starting at -10 keeps frameCount minus the frame above 1 from the first frame, so both
        /// multipliers start out at 1.
        /// </summary>
        private int boostFrame = -10;
        private int agingFrame = -10;
        public void SetBoost(float k) { boost = k; boostFrame = Time.frameCount; }
        public void SetAging(float k) { aging = k; agingFrame = Time.frameCount; }
        /// <summary>
        /// A value set on frame N is used on N and N+1, and falls back to 1 from N+2.
        /// </summary>
        private float CurrentBoost { get { return Time.frameCount - boostFrame <= 1 ? boost : 1f; } }
        private float CurrentAging { get { return Time.frameCount - agingFrame <= 1 ? aging : 1f; } }
        /// <summary>
        /// Centre of the can, half its scale above the feet. Stench, sparks and the charged effect
        /// use it.
        /// </summary>
        public Vector3 Position { get { return transform.position + Vector3.up * 0.5f * scale; } }

        private TrashWizardKit kit;
        private Transform body;
        private Transform lid;
        private Transform legL;
        private Transform legR;
        private Enemy target;
        /// <summary>
        /// Shared by every minion. It is filled and read within one call, so nothing in it lasts
        /// across calls.
        /// </summary>
        private static readonly List<Enemy> buffer = new List<Enemy>();
        private float damage;
        private float life;
        private float attackTimer;
        private float retarget;
        /// <summary>
        /// Set to 1 on a slam and brought to 0 in 0.25 s. The lid angle -110·sin(π·lidFlip) opens
        /// fully at 0.5 and closes again.
        /// </summary>
        private float lidFlip;
        private float scale;
        /// <summary>
        /// Last ground height found; the ground probe starts 1 unit above it.
        /// </summary>
        private float groundY;
        private float phase;
        /// <summary>
        /// Goes 0 to 1 over about 0.33 s after SetScale and drives the pop-in scale.
        /// </summary>
        private float spawnPop;
        /// <summary>
        /// Set from outside. While true the can shows fire and slams ignite the enemies they hit.
        /// </summary>
        public bool Burning;
        // Zap-bag charge lasts on the minion until this time
        public float ChargedUntil;

        // Fire on the can while it burns, sparks while it is charged
        private RopeFire canFire;
        /// <summary>
        /// Countdown to the next spark arc while charged.
        /// </summary>
        private float zapTimer;
        // Per-minion phase, so the stench lines aren't all in step
        private float stinkSeed;

        /// <summary>
        /// Like the pile fire, but anchored to a pivot at the top of the body, so the flame follows
        /// the body's bob and sway.
        /// </summary>
        private void MinionLooks(float dt)
        {
            // Fire level tracks the carrier's fire bag
            int level = Burning && kit != null ? Mathf.Max(1, kit.FireLevel) : 0;
            if (level > 0 && canFire == null)
            {
                Transform op = ModelKit.Pivot(body, "Fire Mouth", new Vector3(0f, 0.36f, 0f), Vector3.zero);
                GameObject go = new GameObject("Can Fire") { layer = 31 };
                go.transform.SetParent(transform, false);
                canFire = go.AddComponent<RopeFire>().Ball(op, 0.28f, 1.15f);
            }
            if (canFire != null && canFire.Level != level)
                canFire.Set(level, false);
            if (kit == null) return;
            // Sparks appear only while the kit has a zap level and Time.time is before
            // ChargedUntil.
            if (kit.ZapLevel > 0 && Time.time < ChargedUntil)
                ChargedLooks(dt, JunkLooks.Tier(kit.ZapLevel));
            MinionStench();
        }

        private void ChargedLooks(float dt, int tier)
        {
            zapTimer -= dt;
            if (zapTimer > 0f) return;
            // The interval shrinks with tier, then gets a random ×0.6 to 1.4: tier 1 gives 0.3 s,
            // tier 3 gives 0.19 s, tier 5 gives 0.08 s.
            zapTimer = Mathf.Lerp(0.3f, 0.08f, (tier - 1) / 4f) * UnityEngine.Random.Range(0.6f, 1.4f);
            Vector3 from = Position + Vector3.up * 0.2f * scale;
            using (AttackFx.Begin())
            {
                ZapArc.Play(from,
                    from + UnityEngine.Random.onUnitSphere * (0.5f + 0.1f * tier) * scale,
                    JunkLooks.Hex(tier, UnityEngine.Random.value), 0.08f, 0.03f + 0.006f * tier);
                // From tier 3 up, a 40% chance adds a second arc down to the ground within
                // 0.7·scale of the feet.
                if (tier >= 3 && UnityEngine.Random.value < 0.4f)
                {
                    Vector2 j = UnityEngine.Random.insideUnitCircle * 0.7f * scale;
                    ZapArc.Play(from, transform.position + new Vector3(j.x, 0.03f, j.y),
                        JunkLooks.Hex(tier, 1f), 0.08f, 0.03f);
                }
            }
        }

        // A burning can flares up on each slam.
        private void SlamLooks(Vector3 at)
        {
            // A slam flares only when the can's fire exists and has a level above 0.
            if (canFire == null || canFire.Level <= 0) return;
            canFire.Ignite();
            using (AttackFx.Begin()) RopeFire.Burst(at, canFire.Level, 0.9f);
        }

        private void RetireLooks(Vector3 at)
        {
            if (canFire == null || canFire.Level <= 0) return;
            using (AttackFx.Begin()) RopeFire.Burst(at, canFire.Level, 0.8f);
        }

        // Stink lines and flies over the can while it stands in the stench aura
        private void MinionStench()
        {
            // The kit is known non-null here, because MinionLooks returns before this call when it
            // is null.
            if (kit.StinkLevel <= 0) return;
            AuraWeapon aura = FusionHost.Instance != null ? FusionHost.Instance.Aura : null;
            if (aura == null || !aura.Covers(Position)) return;
            int tier = JunkLooks.Tier(kit.StinkLevel);
            if (stinkSeed <= 0f) stinkSeed = 1f + UnityEngine.Random.value * 100f;
            StinkFx.Lines(Position + Vector3.up * 0.4f * scale, (0.35f + 0.05f * tier) * scale, 2 + tier / 2, 0.04f, JunkLooks.Stink(tier), stinkSeed);
            StinkFx.Flies(Position + Vector3.up * 0.2f * scale, 0.45f * scale, 3 + tier, stinkSeed);
        }

        /// <summary>
        /// The model is built before SetScale. SetScale zeroes spawnPop, so Update grows the can in
        /// from nothing.
        /// </summary>
        public static JunkMinion Spawn(TrashWizardKit kit, Vector3 ground, float scale, float damage, float lifetime)
        {
            GameObject go = new GameObject("Junk Minion");
            go.transform.SetParent(World.Root, false);
            go.transform.position = ground;
            JunkMinion m = go.AddComponent<JunkMinion>();
            m.kit = kit;
            m.damage = damage;
            m.life = lifetime;
            m.groundY = ground.y;
            m.Build();
            m.SetScale(scale);
            Fx.Burst(FxKind.Debris, ground + Vector3.up * 0.5f, Cardboard, 14, 4f, 0.12f, 0.5f, 0.1f);
            Fx.Burst(FxKind.Puff, ground + Vector3.up * 0.5f, TrashWizardKit.MagicGreen, 12, 2f, 0.5f, 0.6f, 0.1f);
            return m;
        }

        private void Build()
        {
            BuildModel(transform, out body, out lid, out legL, out legR);
        }

        // Builds the can model under t and hands back its moving parts.
        public static void BuildModel(Transform t, out Transform body, out Transform lid, out Transform legL, out Transform legR)
        {
            body = ModelKit.Pivot(t, "Body", new Vector3(0f, 0.55f, 0f), Vector3.zero);
            ModelKit.Part(body, PrimitiveType.Cylinder, Can, Vector3.zero, new Vector3(0.6f, 0.38f, 0.6f), Vector3.zero, false, "Can");
            ModelKit.Part(body, PrimitiveType.Cylinder, ModelKit.Dim(Can, 0.8f), new Vector3(0f, 0.15f, 0f), new Vector3(0.63f, 0.02f, 0.63f), Vector3.zero, false, "Rib");
            ModelKit.Part(body, PrimitiveType.Cylinder, ModelKit.Dim(Can, 0.8f), new Vector3(0f, -0.15f, 0f), new Vector3(0.63f, 0.02f, 0.63f), Vector3.zero, false, "Rib");
            // Runs for side -1 and then +1 to mirror the eye, pupil and arm.
            for (int side = -1; side <= 1; side += 2)
            {
                ModelKit.Part(body, PrimitiveType.Sphere, Color.white, new Vector3(side * 0.12f, 0.12f, 0.28f), new Vector3(0.16f, 0.16f, 0.08f), Vector3.zero, false, "Eye");
                ModelKit.Part(body, PrimitiveType.Sphere, Color.black, new Vector3(side * 0.12f + UnityEngine.Random.Range(-0.03f, 0.03f), 0.1f, 0.32f), Vector3.one * 0.07f, Vector3.zero, false, "Pupil");
                ModelKit.Part(body, PrimitiveType.Cube, Cardboard, new Vector3(side * 0.38f, -0.05f, 0f), new Vector3(0.08f, 0.32f, 0.16f), new Vector3(0f, 0f, side * 20f), false, "Cardboard Arm");
            }
            lid = ModelKit.Pivot(body, "Lid Hinge", new Vector3(0f, 0.38f, -0.30f), Vector3.zero);
            ModelKit.Part(lid, PrimitiveType.Cylinder, Lid, new Vector3(0f, 0f, 0.30f), new Vector3(0.68f, 0.03f, 0.68f), Vector3.zero, false, "Lid");
            ModelKit.Part(lid, PrimitiveType.Cube, Lid, new Vector3(0f, 0.06f, 0.30f), new Vector3(0.20f, 0.05f, 0.05f), Vector3.zero, false, "Handle");
            legL = ModelKit.Pivot(t, "LegL", new Vector3(-0.15f, 0.20f, 0f), Vector3.zero);
            ModelKit.Part(legL, PrimitiveType.Cube, ModelKit.Dim(Can, 0.6f), new Vector3(0f, -0.10f, 0f), new Vector3(0.12f, 0.22f, 0.14f));
            legR = ModelKit.Pivot(t, "LegR", new Vector3(0.15f, 0.20f, 0f), Vector3.zero);
            ModelKit.Part(legR, PrimitiveType.Cube, ModelKit.Dim(Can, 0.6f), new Vector3(0f, -0.10f, 0f), new Vector3(0.12f, 0.22f, 0.14f));
        }

        /// <summary>
        /// Only stores the value and restarts pop-in; Update applies the actual localScale.
        /// </summary>
        public void SetScale(float s)
        {
            scale = s;
            spawnPop = 0f;
        }

        public void FallApart()
        {
            // Listeners are told first, while the minion and its position are still valid.
            if (Retired != null) Retired(this);
            // Centre of the can
            Vector3 mid = transform.position + Vector3.up * 0.5f * scale;
            RetireLooks(mid);
            Fx.Burst(FxKind.Debris, mid, Can, 12, 4f, 0.14f, 0.7f, 0.1f);
            Fx.Burst(FxKind.Debris, mid, Cardboard, 8, 3f, 0.12f, 0.6f, 0.1f);
            Sfx.Play(SfxId.Clang, 0.35f, 0.7f, 0.06f);
            Destroy(gameObject);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            Player player = Player.Instance;
            // Destroys the minion silently: no Retired event and no effects.
            if (kit == null || player == null)
            {
                Destroy(gameObject);
                return;
            }

            // Aging speeds up life loss while Age counts real time: aging 2 ends a 10 s life after
            // 5 s.
            life -= dt * CurrentAging;
            Age += dt;
            if (life <= 0f)
            {
                FallApart();
                return;
            }

            spawnPop = Mathf.Min(1f, spawnPop + dt * 3f);
            // Eases in with a slight overshoot. At p=0.5 the scale is about 0.88, at p=0.8 about
            // 1.09, then it settles at 1.
            float overshoot = spawnPop < 1f ? Mathf.Sin(spawnPop * Mathf.PI * 0.5f) * (1f + 0.25f * Mathf.Sin(spawnPop * Mathf.PI)) : 1f;
            // The boost multiplier also enlarges the model.
            transform.localScale = Vector3.one * scale * overshoot * CurrentBoost;
            MinionLooks(dt);

            retarget -= dt;
            if (retarget <= 0f)
            {
                retarget = 0.25f;
                // The shared summon target wins. The local nearest-enemy search is the fallback,
                // and both run only every 0.25 s.
                target = EquipmentCombat.SummonTarget(transform.position, 12f) ?? FindTarget(player.Position);
            }

            Vector3 pos = transform.position;
            // Without a live target the minion heads for a point 2.5 units behind the player.
            Vector3 dest = target != null && target.IsAlive ? target.Position : player.Position - player.transform.forward * 2.5f;
            Vector3 to = dest - pos;
            to.y = 0f;
            // The stop distance is flat, since y is zeroed. With a target it is 0.6·scale plus the
            // target's radius; otherwise it is 1.2.
            float stop = target != null && target.IsAlive ? 0.6f * scale + target.Radius : 1.2f;
            float walking = 0f;
            if (to.magnitude > stop)
            {
                // Walks at 9 units/s. The turn factor 1-exp(-10·dt) keeps turning speed the same
                // at any frame rate.
                Vector3 step = to.normalized * 9f * dt;
                pos += step;
                walking = 1f;
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to),
                    1f - Mathf.Exp(-10f * dt));
            }
            // The probe starts 1 unit above the last ground, so steps up to about that height are
            // found. On a miss the old height is kept, and y eases toward it at 12 units/s.
            if (World.TryGround(pos, groundY + 1f, out float g)) groundY = g;
            pos.y = Mathf.MoveTowards(pos.y, groundY, 12f * dt);
            transform.position = pos;

            // Phase moves only while walking. Legs swing ±35° in opposition, and the abs(sin)
            // bounce peaks twice per stride.
            phase += dt * 14f * walking;
            float swing = Mathf.Sin(phase) * 35f * walking;
            legL.localRotation = Quaternion.Euler(swing, 0f, 0f);
            legR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            float bounce = Mathf.Abs(Mathf.Sin(phase)) * 0.07f * walking;
            body.localPosition = new Vector3(0f, 0.55f + bounce, 0f);
            body.localRotation = Quaternion.Euler(-8f * walking, 0f, Mathf.Sin(phase) * 9f * walking);

            attackTimer -= dt;
            // The 0.3 slack lets a can that just stopped still hit. The cooldown is 0.7 s, and
            // `to` is from before this frame's step.
            if (target != null && target.IsAlive && to.magnitude <= stop + 0.3f && attackTimer <= 0f)
            {
                attackTimer = 0.7f;
                lidFlip = 1f;
                Vector3 hitAt = target.Position;
                // Hits every enemy found within 1.5·scale of the target's position, not just the
                // target.
                EnemyRegistry.Query(hitAt, 1.5f * scale, buffer, true);
                using (Attunement.Begin(CarrierType.Summon))
                {
                    for (int i = 0; i < buffer.Count; i++)
                    {
                        Enemy e = buffer[i];
                        if (!e.IsAlive) continue;
                        // Damage and crit are rolled per enemy, so each hit can crit on its own.
                        float dmg = kit.PlayerStats.RollDamage(Damage, out bool crit);
                        Vector3 away = e.Position - pos;
                        away.y = 0f;
                        // Knockback of 5 points away from the can horizontally. An enemy almost on
                        // top of it (under 0.1 squared) is pushed along the can's facing.
                        EquipmentCombat.Deal(e, dmg, crit, (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 5f, EquipmentDamage.Summon, this);
                        // Only enemies that survive the hit are ignited, using that hit's rolled
                        // damage.
                        if (Burning && e.IsAlive) e.Ignite(dmg, 3f);
                    }
                }
                Fx.Burst(FxKind.Debris, hitAt, Cardboard, 5, 3f, 0.1f, 0.4f, 0.1f);
                Sfx.Play(SfxId.Clang, 0.3f, 0.8f, 0.06f);
                SlamLooks(hitAt);
            }
            lidFlip = Mathf.MoveTowards(lidFlip, 0f, dt * 4f);
            lid.localRotation = Quaternion.Euler(-110f * Mathf.Sin(lidFlip * Mathf.PI), 0f, 0f);
        }

        /// <summary>
        /// Returns the nearest living enemy within 12 of the can that is also within 16 of the
        /// player, or null. On equal distance the earlier one is kept.
        /// </summary>
        private Enemy FindTarget(Vector3 playerPos)
        {
            EnemyRegistry.Query(transform.position, 12f, buffer);
            Enemy best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < buffer.Count; i++)
            {
                Enemy e = buffer[i];
                if (!e.IsAlive || (e.Position - playerPos).sqrMagnitude > 16f * 16f) continue;
                float sqr = (e.Position - transform.position).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                best = e;
                bestSqr = sqr;
            }
            return best;
        }

        private static readonly Color Can = new Color(0.45f, 0.50f, 0.48f);
        private static readonly Color Lid = new Color(0.55f, 0.60f, 0.58f);
        private static readonly Color Cardboard = new Color(0.7f, 0.55f, 0.35f);
    }
}
