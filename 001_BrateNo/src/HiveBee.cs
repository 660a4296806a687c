using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One bee of the hive, built out of voxel meshes at Spawn().
    ///
    /// Base bees hang around the hive between runs. They wake up one at a
    /// time, fly to an enemy, sting it, and come home.
    ///
    /// Temporary (swarm) bees spawn already out, live for a few seconds,
    /// sting whatever is around, and pop. No honey.
    /// </summary>
    public class HiveBee : MonoBehaviour
    {
        /// <summary>With Ember, its fire burns fused.</summary>
        public bool Courier;
        Transform bodyPivot, halo;
        MeshFilter bodyFilter, wingFilterL, wingFilterR;
        MeshRenderer bodyRenderer, haloRenderer;
        RopeFire fire;
        int burnShown;
        bool fusedShown;
        float crackleTimer, sparkleTimer;

        /// <summary>Builds the body and both wing pivots under the given transform.</summary>
        public static void Build(Transform t, float size, out Transform wingL, out Transform wingR)
        {
            var pivot = ModelKit.Pivot(t, "Bee Body");
            pivot.localScale = Vector3.one * size;
            BeeMeshes.Attach(pivot, "Body", BeeMeshes.Body(BeeVoxels.Look.Worker), BeeMeshes.BodyMat(BeeVoxels.Look.Worker), out _);

            // WingRoot is in voxel units. The 0.0105 factor brings it to the same scale as the
            // body mesh under the pivot.
            var span = BeeVoxels.WingRoot * 0.0105f;
            wingL = ModelKit.Pivot(pivot, "WingL", new Vector3(-span.x, span.y, span.z));
            BeeMeshes.Attach(wingL, "Wing", BeeMeshes.Wing(BeeVoxels.Look.Worker, true), BeeMeshes.WingMat, out _);
            wingR = ModelKit.Pivot(pivot, "WingR", span);
            BeeMeshes.Attach(wingR, "Wing", BeeMeshes.Wing(BeeVoxels.Look.Worker, false), BeeMeshes.WingMat, out _);
        }

        /// <summary>Swap the look of an already built bee.</summary>
        public static void Dress(Transform t, BeeVoxels.Look look)
        {
            var body = t.Find("Bee Body/Body");
            if (body != null)
            {
                body.GetComponent<MeshFilter>().sharedMesh = BeeMeshes.Body(look);
                body.GetComponent<MeshRenderer>().sharedMaterial = BeeMeshes.BodyMat(look);
            }
            for (int i = 0; i < 2; i++)
            {
                var wing = t.Find(i == 0 ? "Bee Body/WingL/Wing" : "Bee Body/WingR/Wing");
                if (wing != null) wing.GetComponent<MeshFilter>().sharedMesh = BeeMeshes.Wing(look, i == 0);
            }
        }

        // Update() runs for every bee every frame, so the parts are looked up
        // by name once here instead of each frame.
        void FindParts()
        {
            bodyPivot = transform.Find("Bee Body");
            var body = bodyPivot != null ? bodyPivot.Find("Body") : null;
            if (body != null)
            {
                bodyFilter = body.GetComponent<MeshFilter>();
                bodyRenderer = body.GetComponent<MeshRenderer>();
            }
            if (wingL != null) wingFilterL = wingL.GetComponentInChildren<MeshFilter>();
            if (wingR != null) wingFilterR = wingR.GetComponentInChildren<MeshFilter>();
            // Set to 0, not -1, so the first UpdateLooks only swaps meshes when the look differs
            // from the Worker mesh Build already attached.
            shownLook = 0;
        }

        int shownLook = -1, waspShown = -1;
        float carryScale = 1f;
        int carryFrame = -10;

        /// <summary>Elemental looks. A carried bee at a wasp tier shows the
        /// wasp head instead of the bee body.</summary>
        void UpdateLooks(float dt)
        {
            if (bodyFilter == null) return;
            int fireLevel = hum.FireLevel, zap = hum.ZapLevel, holy = hum.HolyLevel;
            int fireTier = HiveLooks.Tier(fireLevel), zapTier = HiveLooks.Tier(zap), holyTier = HiveLooks.Tier(holy);
            bool charged = Charged && zap > 0;
            bool embered = Ember && fireLevel > 0;
            bool fused = Courier && embered;
            bool ember = fireTier >= 3;
            bool sanctuaried = holy > 0 && hum.Sanctuary != null && hum.Sanctuary.Covers(transform.position);

            // carryTier stays set after the carry ends, but Carried turns false one frame later,
            // so the else branch takes over.
            if (Carried && carryTier > 0)
            {
                var wasp = HiveLooks.WaspOf(carryTier);
                if (waspShown != (int)wasp)
                {
                    // Resetting shownLook makes the bee look get reapplied in full, wings
                    // included, as soon as the carry ends.
                    waspShown = (int)wasp; shownLook = -1;
                    bodyFilter.sharedMesh = BeeMeshes.WaspHead(wasp);
                    bodyRenderer.sharedMaterial = BeeMeshes.WaspHeadMat(wasp);
                    SetWings(false);
                }
            }
            else
            {
            // Later checks win, so the precedence runs Ember (own flag) over Thunder over Ember
            // (fire tier 3+) over Holy over the base look. A charged bee in a tier 3 fire hive
            // shows Thunder unless it also carries Ember.
            var look = Temporary ? BeeVoxels.Look.Royal : BeeVoxels.Look.Worker;
            if (sanctuaried) look = BeeVoxels.Look.Holy;
            if (ember) look = BeeVoxels.Look.Ember;
            if (charged) look = BeeVoxels.Look.Thunder;
            if (embered) look = BeeVoxels.Look.Ember;
            if (shownLook != (int)look)
            {
                // Resetting waspShown makes the wasp head get reapplied if the bee is carried
                // again with the same tier.
                shownLook = (int)look; waspShown = -1;
                bodyFilter.sharedMesh = BeeMeshes.Body(look);
                bodyRenderer.sharedMaterial = BeeMeshes.BodyMat(look);
                if (wingFilterL != null) wingFilterL.sharedMesh = BeeMeshes.Wing(look, true);
                if (wingFilterR != null) wingFilterR.sharedMesh = BeeMeshes.Wing(look, false);
                SetWings(true);
            }
            }

            // A carried bee burns only from its own Ember flag. The hive-wide tier 3 fire is held
            // back while it sits in the paw.
            int blaze = (embered || (ember && !Carried)) ? fireLevel : 0;
            if (blaze > 0 && fire == null && bodyPivot != null)
            {
                fire = RopeFire.On(this).Ball(bodyPivot, 0.045f, 0.32f);
            }
            if (fire != null)
            {
                // The full Set runs only when the fire relights from zero or the fused state
                // flips. Otherwise only the level is updated each frame.
                if (blaze > 0 && (burnShown <= 0 || fused != fusedShown))
                    fire.Set(blaze, fused);
                else
                    fire.Level = blaze;
                burnShown = blaze; fusedShown = fused;
            }
            // These stray sparks appear only while the bee is out and not already burning. At fire
            // tier 2 the chance is about 8 per second (dt * 4 * 2 as a per-frame probability).
            if (fireLevel > 0 && !ember && !embered && state == State.Out
                && Random.value < dt * 4f * fireTier)
            {
                using (AttackFx.Begin())
                    Fx.Burst(FxKind.Spark, transform.position, StatusTuning.BurnColor, 1, 0.6f, 0.05f, 0.3f, 0.02f);
            }

            if (charged)
            {
                Crackle(dt, zapTier);
            }
            else if (zapTier >= 2 && Random.value < dt * 0.6f * zapTier)
            {
                using (AttackFx.Begin())
                    Fx.Burst(FxKind.Spark, transform.position, HiveLooks.Arc(zapTier), 1, 0.8f, 0.04f, 0.15f, 0.02f);
            }

            bool halo = sanctuaried && holyTier >= 2 && !Carried;
            if (halo && this.halo == null) BuildHalo();
            if (this.halo != null)
            {
                if (this.halo.gameObject.activeSelf != halo) this.halo.gameObject.SetActive(halo);
                if (halo)
                {
                    this.halo.position = transform.position + Vector3.up * (0.09f * transform.localScale.x);
                    this.halo.rotation = Quaternion.Euler(8f * Mathf.Sin(Time.time * 3f + seed), 0f, 6f * Mathf.Cos(Time.time * 2.6f + seed));
                    haloRenderer.sharedMaterial = Prims.UnlitMat(HiveLooks.Holy(holyTier));
                }
            }
            if (sanctuaried && holyTier >= 3 && state == State.Out && (sparkleTimer -= dt) <= 0f)
            {
                // The sparkle gap shrinks from 0.18 s at holy tier 3 to 0.06 s at tier 5. For
                // example, tier 4 gives Lerp(0.18, 0.06, 0.5) = 0.12 s.
                sparkleTimer = Mathf.Lerp(0.18f, 0.06f, (holyTier - 3) / 2f);
                using (AttackFx.Begin())
                    Fx.Burst(FxKind.Spark, transform.position, HiveLooks.Holy(holyTier), 1, 0.2f, 0.06f, 0.4f, 0.02f);
            }
        }

        void SetWings(bool on)
        {
            if (wingL != null && wingL.gameObject.activeSelf != on) wingL.gameObject.SetActive(on);
            if (wingR != null && wingR.gameObject.activeSelf != on) wingR.gameObject.SetActive(on);
        }

        void Crackle(float dt, int tier)
        {
            if ((crackleTimer -= dt) > 0f) return;
            // The arc gap shrinks from 0.22 s at tier 1 to 0.06 s at tier 5, then gets ±30% jitter
            // so bees don't crackle in step.
            crackleTimer = Mathf.Lerp(0.22f, 0.06f, (tier - 1) / 4f) * Random.Range(0.7f, 1.3f);
            var p = transform.position;
            var c = HiveLooks.Arc(tier);
            using (AttackFx.Begin())
            {
                var end = p + Random.onUnitSphere * (0.14f + 0.04f * tier);
                ZapArc.Play(p, end, c, 0.06f, 0.012f + 0.004f * tier);
                if (tier >= 3) Fx.Burst(FxKind.Spark, p, c, 1, 1.2f, 0.04f, 0.12f, 0.03f);
            }
        }

        void BuildHalo()
        {
            halo = new GameObject("Halo").transform;
            // Local so the bee's size applies and it goes away with the bee.
            halo.SetParent(transform, false);
            halo.localScale = Vector3.one * 0.045f;
            halo.gameObject.AddComponent<MeshFilter>().sharedMesh = AuraShapes.Halo;
            haloRenderer = halo.gameObject.AddComponent<MeshRenderer>();
            haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            haloRenderer.sharedMaterial = Prims.UnlitMat(BeekeeperKit.Honey);
        }

        /// <summary>Size and heading of a carried bee this frame. Without the
        /// heading they all face the same way.</summary>
        void PoseCarried(float dt)
        {
            // carryLast is updated before the tier check, so the step stays the movement of a
            // single frame even while no wasp is shown.
            var step = carryAt - carryLast;
            carryLast = carryAt;
            if (carryTier <= 0) return;

            transform.localScale = Vector3.one * carryScale;
            // A rooted carry is posed in LateUpdate instead, so the heading here would only be
            // overwritten.
            if (carryRoot != null) return;
            step.y = 0f;
            if (step.sqrMagnitude > 0.000001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(step.normalized), 1f - Mathf.Exp(-25f * dt));
        }

        /// <summary>Re-pose after the owner's own LateUpdate has run.</summary>
        void LateUpdate()
        {
            // This runs after Update and after the owner's animation has moved the root, so the
            // wasp sticks to the swinging pivot with no lag.
            if (carryRoot == null || carryTier <= 0 || !Carried) return;
            transform.SetPositionAndRotation(carryRoot.position,
                Quaternion.LookRotation(carryRoot.right, carryRoot.up));
        }

        /// <summary>Undo the enlarging after a carry, or it keeps the size it
        /// had while carried.</summary>
        void Uncarry() => transform.localScale = Vector3.one * (Elite ? 2f : 1f);

        /// <summary>Held in the Beekeeper's paw between throws.</summary>
        public void Carry(Vector3 at, float scale = 1f, int waspTier = 0)
        {
            carryAt = at;
            // Carried stays true only while this is called every frame. Missing two frames in a
            // row releases the bee.
            carryFrame = Time.frameCount;
            carryScale = scale;
            carryTier = waspTier;
            carryRoot = null;
        }

        /// <summary>
        /// As above, but the held wasp follows the given transform, position
        /// and rotation, so it stays on a rotating pivot while a swing plays.
        /// </summary>
        public void Carry(Transform root, float scale = 1f, int waspTier = 0)
        {
            // carryRoot must be set after the positional overload, because that overload clears
            // it.
            Carry(root.position, scale, waspTier);
            carryRoot = root;
        }
        Transform carryRoot;
        Vector3 carryLast;

        enum State { Resting, Out, Home }

        TheHumWeapon hum;
        Transform wingL, wingR;
        State state;
        EnemyRef target;
        float timer, stingTimer, seed, life;
        int stings;
        Vector3 vel;

        /// <summary>Burns with the hive's fire level. Cleared at launch.</summary>
        public bool Ember;

        /// <summary>Coming home does not count toward the kit. Cleared at launch.</summary>
        public bool NoHoney;

        /// <summary>Lightning Rod: the bee crackles with the hive's zap level.</summary>
        public bool Charged;
        int carryTier;
        Vector3 carryAt;
        bool wasCarried;
        public bool Temporary { get; private set; }
        public bool IsResting => state == State.Resting;
        public bool IsOut => state == State.Out;
        public int Stings => stings;
        public bool Elite { get; private set; }

        /// <summary>A mothership bee: bigger and stings harder.</summary>
        public void MakeElite()
        {
            if (Elite) return;
            Elite = true;
            transform.localScale = Vector3.one * 2f;
        }

        /// <summary>When the bee last came to rest.</summary>
        public float RestingSince { get; private set; }

        /// <summary>Carried right now, that is this frame or the last one.</summary>
        public bool Carried => Time.frameCount - carryFrame <= 1;

        /// <summary>Cut the rest delay to zero so a resting bee looks for a
        /// target at once.</summary>
        public void SkipRest()
        {
            if (state == State.Resting) timer = 0f;
        }

        /// <summary>
        /// Call the bee back to the hive at once rather than letting it finish
        /// its run.
        /// </summary>
        public void Recall()
        {
            // Temporary bees have no resting place, and a bee that is resting or already heading
            // home is left alone.
            if (state != State.Out || Temporary) return;
            Fx.Burst(FxKind.Spark, transform.position, BeekeeperKit.Bee, 3, 2f, 0.08f, 0.3f, 0.1f);
            transform.position = hum.Hive;
            Settle();
        }

        void Settle()
        {
            state = State.Resting;
            timer = hum.Rest;
            RestingSince = Time.time;
            hum.Home(this);
        }

        public static HiveBee Spawn(TheHumWeapon hum, Vector3 at, bool temporary, float delay)
        {
            var go = new GameObject(temporary ? "Swarm Bee" : "Bee");
            go.transform.SetParent(World.Root, false);
            go.transform.position = at;
            var b = go.AddComponent<HiveBee>();
            b.hum = hum;
            b.Temporary = temporary;
            // Swarm bees get a life of 6 seconds times the capstone multiplier. Base bees never
            // decrement it.
            b.life = 6f * Capstones.SummonLife;
            b.seed = Random.value * 100f;
            // Temporary bees start out with no target. On their first Out frame the invalid target
            // makes them pick one.
            b.state = temporary ? State.Out : State.Resting;
            b.timer = delay;
            Build(go.transform, temporary ? 1.3f : 1f, out b.wingL, out b.wingR);
            b.FindParts();
            return b;
        }

        /// <summary>Let a resting bee look for a target almost at once.</summary>
        public void WakeUp()
        {
            if (state == State.Resting) timer = Random.Range(0f, 0.2f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Paused: the bees hold where they are.
            if (dt <= 0f) return;
            // The weapon is gone, so the bee goes too.
            if (hum == null) { Destroy(gameObject); return; }
            float t = Time.time;

            // The wings swing between -70 and +40 degrees, and the seed desynchronises the beat
            // between bees.
            float flap = Mathf.Sin(t * 70f + seed) * 55f - 15f;
            wingL.localRotation = Quaternion.Euler(0, 0, flap);
            wingR.localRotation = Quaternion.Euler(0, 0, -flap);

            if (Temporary)
            {
                life -= dt;
                if (life <= 0f)
                {
                    Fx.Burst(FxKind.Spark, transform.position, BeekeeperKit.Bee, 2, 1f, 0.08f, 0.3f, 0.1f);
                    Destroy(gameObject);
                    return;
                }
            }

            Vector3 before = transform.position;
            bool heldNow = Carried;
            // Uncarry must run before UpdateLooks and the state switch, so the bee resumes at its
            // normal size.
            if (wasCarried && !heldNow) Uncarry();
            wasCarried = heldNow;
            // Before the carried branch, which returns early, so a carried
            // bee shows its wasp look too.
            UpdateLooks(dt);
            if (heldNow)
            {
                // Smoothed, not snapped, so the bees ease into the hand.
                transform.position = Vector3.Lerp(before, carryAt, 1f - Mathf.Exp(-20f * dt));
                PoseCarried(dt);
                // A held bee is resting; it is launched again after the carry.
                if (state != State.Resting) { state = State.Resting; RestingSince = Time.time; }
                // The rest timer is pinned to the full rest for the whole carry, so a bee only
                // launches a full rest after it is let go.
                timer = hum.Rest;
                return;
            }

            switch (state)
            {
                case State.Resting:
                    Vector3 stay = hum.Hive;
                    float o = t * 2f + seed;
                    // The bee drifts in a small ellipse around the hive. It is placed there
                    // outright rather than steered.
                    transform.position = stay + new Vector3(Mathf.Cos(o) * 0.12f, Mathf.Sin(o * 1.3f) * 0.08f, Mathf.Sin(o) * 0.06f);
                    timer -= dt;
                    if (timer <= 0f)
                    {
                        var pick = PickTarget(before);
                        if (pick == null)
                        {
                            // Nothing to sting. Look again soon rather than sitting
                            // out the whole rest.
                            timer = 0.3f;
                            break;
                        }
                        target = new EnemyRef(pick);
                        state = State.Out;
                        stings = 0;
                        // The longest a base bee stays out.
                        timer = 3f;
                        vel = (Vector3.up + Random.insideUnitSphere) * 4f;
                        // The per-run flags are cleared before RaiseLaunched, so Launched handlers
                        // can set them again for this run.
                        Courier = Ember = NoHoney = false;
                        if (!Temporary)
                        {
                            hum.RaiseLaunched(this);
                        }
                    }
                    break;

                case State.Out:
                    timer -= dt;
                    if (!target.Valid)
                    {
                        // The old enemy died. Find a new one.
                        var pick = PickTarget(before);
                        if (pick == null)
                        {
                            if (Temporary)
                                Steer(hum.Hive + Vector3.up * 0.8f + Random.insideUnitSphere, 8f, dt);
                            else GoHome();
                            break;
                        }
                        // Temporary bees keep going until their life ends.
                        if (!Temporary && (timer <= 0f || stings >= 4))
                        { GoHome(); break; }
                        target = new EnemyRef(pick);
                    }

                    var enemy = target.Enemy;
                    // A cheap per-bee wobble around the enemy so the bees read
                    // as a crowd.
                    var jitter = new Vector3(
                        Mathf.Cos(t * 9f + seed),
                        Mathf.Sin(t * 13f + seed) * 0.5f,
                        Mathf.Sin(t * 9f + seed)) * (enemy.Radius + 0.25f);
                    var goal = enemy.Position + Vector3.up * enemy.HalfHeight * 0.5f + jitter;
                    Steer(goal, 16f, dt);

                    stingTimer -= dt;
                    // A sting needs the bee within 1 unit of the jittered goal, not of the enemy
                    // itself.
                    if ((goal - transform.position).sqrMagnitude < 1f && stingTimer <= 0f)
                    {
                        // Rearm receives the overshoot, so a sting rhythm of 0.35 s holds across
                        // frames of varying length.
                        stingTimer = Weapon.Rearm(stingTimer, 0.35f, dt);
                        stings++;
                        float damage = hum.PlayerStats.RollDamage(hum.StingDamage * (Elite ? 2f : 1f), out bool crit);
                        // Always the summon route, even for a mothership bee.
                        using (Attunement.Begin(CarrierType.Summon))
                            EquipmentCombat.Deal(enemy, damage, crit, Vector3.zero, EquipmentDamage.Summon, this);
                        if (hum.Sticky) enemy.Slow(0.25f, 1.5f);
                        hum.RaiseStung(this, enemy, damage);
                        if (Random.value < 0.3f)
                            Sfx.Play(SfxId.Buzz, 0.12f, Random.Range(1.2f, 1.6f), 0.06f);

                        // Base bees go home after a few stings.
                        if (!Temporary && stings >= 4) GoHome();
                        // Temporary bees drop their target every few hits.
                        else if (Temporary && stings % 3 == 0) GoHome();
                    }

                    // This check also runs when the target is still valid, so a chasing base bee
                    // gives up after 3 s.
                    if (timer <= 0f && !Temporary) GoHome();
                    break;

                case State.Home:
                    var at = hum.Hive;
                    Steer(at, 18f, dt);
                    // The bee counts as home within 0.3 units of the hive (0.09 is 0.3 squared).
                    if ((at - transform.position).sqrMagnitude < 0.09f) Settle();
                    break;
            }
        }

        /// <summary>A temporary bee only drops its target and stays out.</summary>
        void GoHome()
        {
            if (Temporary)
            {
                target = EnemyRef.None;
                return;
            }
            state = State.Home;
        }

        Enemy PickTarget(Vector3 from)
        {
            // The summon target first, then a smoked enemy, then one near the
            // PLAYER rather than near the hive.
            var player = Player.Instance;
            // Without a player, the fallbacks search around the bee's own position.
            var aggro = player != null ? player.Position : from;
            var target = EquipmentCombat.SummonTarget(from, hum.Range);
            target ??= EquipmentCombat.Has(47)
                ? AreaHits.Nearest(aggro, hum.Range, e => e.EquipmentSmokeUntil > Time.time)
                : null;
            // The random offset of up to 4 units spreads bees across different nearby enemies
            // instead of all on the closest.
            target ??= AreaHits.Nearest(aggro + Random.insideUnitSphere * 4f, hum.Range, null);
            return target;
        }

        void Steer(Vector3 goal, float speed, float dt)
        {
            var p = transform.position;
            var dir = goal - p;
            // Within 0.01 units the desired velocity is zero, which avoids normalising a near-zero
            // vector.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized * speed : Vector3.zero;

            // A little wobble so the swarm reads as alive rather than as lasers.
            vel = Vector3.Lerp(vel, dir, 1f - Mathf.Exp(-6f * dt));
            p += vel * dt + Random.insideUnitSphere * 0.02f;
            transform.position = p;

            // Face the movement instead of sitting in the spawn rotation.
            if (vel.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(vel);
        }
    }

    /// <summary>
    /// The Beekeeper's weapon.
    ///
    /// Runs permanently. There is no cast button. Bees launch on their own
    /// whenever their current rest expires and they find a target.
    ///
    /// At upgrade levels 3 and 5 an extra bee joins the rotation, at level 7
    /// two more.
    /// </summary>
    public class TheHumWeapon : Weapon
    {
        public float range = 12f;
        public int FireLevel, ZapLevel, HolyLevel;

        /// <summary>The aura whose reach decides whether a bee shows the holy look.</summary>
        public AuraWeapon Sanctuary;

        public int WaspLevel;

        BeekeeperKit kit;
        const float ShooEvery = 1.1f;
        float shooReady;
        readonly List<HiveBee> bees = new List<HiveBee>();
        readonly List<HiveBee> swarm = new List<HiveBee>();

        int Africanized => kit != null ? kit.Rank("africanized") : 0;

        int Colony => kit != null ? kit.Rank("colony") : 0;

        protected override float BaseCooldown => 0f;

        /// <summary>
        /// For example, level 3 with one Africanized rank gives (4 + 2.8) * 1.4 = 9.52 before the
        /// kit and doctrine scales.
        /// </summary>
        public float StingDamage => (4f + 1.4f * (Level - 1)) * (1f + 0.4f * Africanized)
            * (kit != null ? kit.StingScale : 1f) * Doctrines.SignatureDamage;
        /// <summary>
        /// AttackSpeed is floored at 0.1, so a zero or negative stat gives a long rest instead of a
        /// division by zero. Each Africanized rank lengthens the rest by 25%.
        /// </summary>
        public float Rest => 1.5f * (1f + 0.25f * Africanized) / Mathf.Max(0.1f, Stats.Get(StatType.AttackSpeed))
            * (kit != null ? kit.RestScale : 1f);
        /// <summary>
        /// How far a launched bee will hunt: range scaled by area, capped by
        /// the kit's sortie range.
        /// </summary>
        public float Range => Mathf.Min(range * Mathf.Sqrt(AreaMultiplier),
            kit != null ? kit.SortieRange : float.MaxValue);

        public List<HiveBee> Bees => bees;

        public event System.Action<HiveBee> Launched;
        public event System.Action<HiveBee> CameHome;
        public event System.Action<HiveBee, Enemy, float> Stung;

        public void RaiseLaunched(HiveBee b)
        {
            Launched?.Invoke(b);
            // The Beekeeper shoos toward the nearest enemy, at most once per
            // ShooEvery seconds.
            if (kit == null || kit.ModelAnimator == null || Time.time < shooReady) return;
            var threat = AreaHits.Nearest(Owner.position, Range, null);
            if (threat == null) return;
            // The cooldown starts only when a shoo actually plays. A launch with no threat in
            // range doesn't use it up.
            shooReady = Time.time + ShooEvery;
            kit.ModelAnimator.Play(ArmMoves.Shoo, true, threat.Position - Owner.position, 1f);
        }
        public void RaiseStung(HiveBee b, Enemy e, float damage) => Stung?.Invoke(b, e, damage);

        public bool Sticky => kit != null && kit.Sticky;

        /// <summary>
        /// Six base bees, plus two per Colony rank, plus the level bonuses (1 + 1 + 2 by level 7),
        /// plus the extra projectile and sigil bonuses.
        /// </summary>
        int BeeCount => 6 + 2 * Colony + (Level >= 3 ? 1 : 0) + (Level >= 5 ? 1 : 0) + (Level >= 7 ? 2 : 0) + ExtraProjectiles + SigilEffects.CarrierCapBonus;

        public override string NextLevelDescription => (Level + 1) switch
        {
            3 => "+1 bee, +1.4 sting damage",
            5 => "+1 bee, +1.4 sting damage",
            7 => "+2 bees, +1.4 sting damage",
            _ => "+1.4 sting damage",
        };

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<BeekeeperKit>();
        }

        void OnDestroy()
        {
            foreach (var b in bees) if (b != null) Destroy(b.gameObject);
            foreach (var b in swarm) if (b != null) Destroy(b.gameObject);
        }

        /// <summary>
        /// Where the hive currently is: the rig's Hive point, or above the
        /// owner when there is no rig.
        /// </summary>
        public Vector3 Hive
        {
            get
            {
                var rig = kit != null ? kit.ModelRig : null;
                return rig != null ? rig.PointPosition("Hive") : Owner.position + Vector3.up * 0.5f;
            }
        }

        public void Home(HiveBee bee)
        {
            // Swarm bees and NoHoney bees do not count toward the kit.
            if (kit != null && !bee.Temporary && !bee.NoHoney) kit.BeeHome();
            CameHome?.Invoke(bee);
        }

        /// <summary>
        /// While the game is playing, tops the cloud up to BeeCount and drops
        /// swarm bees that are gone.
        /// </summary>
        protected override void Update()
        {
            if (!Weapon.IsPlaying) return;
            while (bees.Count < BeeCount)
                bees.Add(HiveBee.Spawn(this, Hive, false, bees.Count * 0.15f));
            // Swarm bees destroy themselves when their life runs out. This only prunes the
            // destroyed entries.
            swarm.RemoveAll(b => b == null);
        }

        /// <summary>
        /// Wake the whole cloud early, so resting bees go out at once.
        /// </summary>
        public void Scramble()
        {
            foreach (var b in bees) if (b != null) b.WakeUp();
        }

        public void ReleaseSwarm(int count)
        {
            for (int i = 0; i < count; i++)
                swarm.Add(HiveBee.Spawn(this, Hive, true, i * 0.04f));
            Fx.Burst(FxKind.Spark, Hive, BeekeeperKit.Bee, 20, 5f, 0.12f, 0.5f, 0.1f);
        }
    }
}
