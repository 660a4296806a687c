/*
 * Turns a bound enemy into a demi-boss: it dresses it in a tinted skin, draws a pulsing aura ring
 * and light at its feet, and runs whichever special moves its DemiBoss traits call for. Attach
 * builds the component with its aura and telegraph ring, Bind and Unbind tie it to an Enemy, Wake
 * starts the move cooldowns, and Tick, given the player and their distance, drives the traits and
 * the timed moves. LateUpdate then places the aura and the quake or blink telegraph. Each timed
 * move keeps a next-time cooldown and a pending time that is above zero only during its windup,
 * and most moves check the others' pending times before starting. A static last-pounce time is
 * shared by every fighter.
 */
using UnityEngine;
namespace BrateNo
{
    /// <summary>
    /// A demi-boss bound to an <see cref="Enemy"/>. It dresses it, gives it a visible aura, and adds
    /// whatever of the demi-boss's special moves its traits call for.
    /// </summary>
    public sealed class DemiBossFighter : MonoBehaviour
    {
        /// <summary>
        /// Vertex count for both line renderers and for the telegraph's ground survey; Ring sizes
        /// the renderers to it and PlaceRing and PlaceTell write exactly this many points, so all
        /// three stay in step when it changes.
        /// </summary>
        const int RingPoints = 48;

        /// <summary>
        /// Raw binding; code that acts on the enemy reads the Enemy property instead, which drops a
        /// dead or reissued enemy.
        /// </summary>
        Enemy enemy;
        /// <summary>The bound enemy's Life when it was bound, so a reused enemy no longer counts as this one's.</summary>
        int life;
        /// <summary>The stage this one was attached on.</summary>
        int stage;
        /// <summary>
        /// Set once by Enrage so Empower is applied a single time per binding; only Bind clears it.
        /// </summary>
        bool enraged;

        /// <summary>The skin the bound enemy wears, made once and destroyed with this.</summary>
        Material skin;
        /// <summary>
        /// Child of the host holding the aura ring, light and trait particles; it starts inactive
        /// and LateUpdate shows it only while a live enemy is bound.
        /// </summary>
        Transform aura;
        LineRenderer auraRing;
        /// <summary>
        /// Telegraph ring parented straight to the host, not the aura; only the quake and blink
        /// windups enable and place it.
        /// </summary>
        LineRenderer tell;
        Light auraLight;
        /// <summary>Where the telegraph's circle was last surveyed, so it's only resurveyed when it moves.</summary>
        Vector3 tellCentre;
        /// <summary>
        /// With tellCentre, lets PlaceTell resurvey the ground only when the centre moves more than
        /// 0.25 units (0.0625 squared) or the radius changes by more than 0.05.
        /// </summary>
        float tellReach;
        /// <summary>Beyond this distance from the camera the aura ring isn't draped over the ground.</summary>
        const float FarRing = 80f;
        /// <summary>
        /// Only updated while the camera is within FarRing; beyond that the ring is drawn flat at
        /// the feet.
        /// </summary>
        readonly GroundDrape ringGround = new GroundDrape(4);
        /// <summary>
        /// Ground heights under the telegraph circle, surveyed by PlaceTell.
        /// </summary>
        readonly GroundRing tellGround = new GroundRing();

        /// <summary>
        /// Time of the last hit on the bound enemy, set by Wake and OnEnemyHit; Regenerating heals
        /// only once four seconds have passed since it.
        /// </summary>
        float lastHit;
        /// <summary>
        /// The next-times below are the earliest moment a move may start; the matching at-times
        /// mark a pending windup ending then, with zero meaning none.
        /// </summary>
        float nextSummon;
        float nextBlink;
        float blinkAt;
        float nextVolley;
        float nextQuake;
        float quakeAt;
        /// <summary>
        /// Burn and frost puff timers share this one value.
        /// </summary>
        float nextBurn;
        float nextPuff;
        /// <summary>
        /// Destination picked when the blink telegraph starts; the tell ring is drawn around it
        /// until the warp.
        /// </summary>
        Vector3 blinkTo;

        /// <summary>
        /// The strike hits targets within this radius plus their hit radius of strikeCentre.
        /// </summary>
        const float StrikeRadius = 3.2f;
        /// <summary>
        /// Seconds between the telegraph and the hit, and also how far ahead the local player's
        /// position is predicted.
        /// </summary>
        const float StrikeWindup = 1.2f;
        const float StrikeHeight = 4f;
        /// <summary>
        /// Largest player distance at which a strike may start.
        /// </summary>
        const float StrikeRange = 30f;
        float nextStrike;
        float strikeAt;
        Vector3 strikeCentre;
        AttackZone strikeZone;
        const float PounceRadius = 3.4f;
        const float PounceWindup = 0.8f;
        const float PounceHeight = 4.5f;
        /// <summary>
        /// Largest player distance at which Cornered can hold.
        /// </summary>
        const float PounceRange = 18f;
        /// <summary>
        /// Seconds the enemy must stay cornered, without a break, before a pounce is planned.
        /// </summary>
        const float PounceStuck = 0.75f;
        /// <summary>
        /// Clearance added above obstacles when the arc's apex is worked out, the least gap between
        /// any two fighters' pounces, and the margin added to the blink telegraph's radius.
        /// </summary>
        const float PounceClear = 0.6f;
        /// <summary>
        /// Bounds on the apex PlanPounce may pick; an arc needing more than the maximum is refused.
        /// </summary>
        const float PounceMinApex = 3f;
        const float PounceMaxApex = 10f;
        float nextPounce;
        /// <summary>
        /// Shared by all fighters so two of them can't begin pounces within PounceClear seconds of
        /// each other; -10 lets the first one through at once.
        /// </summary>
        static float lastPounce = -10f;
        /// <summary>
        /// Runs before the first scene loads, so the shared time also resets when play mode starts
        /// without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            lastPounce = -10f;
        }

        float pounceAt;
        /// <summary>
        /// Seconds cornered so far; UpdatePounce sets it back to zero on any tick that blocks a
        /// pounce.
        /// </summary>
        float pounceStuck;
        /// <summary>
        /// Flight time and apex set by PlanPounce and handed to LeapTo when the telegraph ends.
        /// </summary>
        float pounceFlight;
        float pounceApex;
        bool pounceAirborne;
        /// <summary>
        /// The PlayerHealth whose DamagedBy event this listens to for Vampiric healing; null when
        /// not hooked.
        /// </summary>
        PlayerHealth hooked;
        /// <summary>
        /// Centre of the slam's hit circle, at the player's feet when planned; pounceLand is where
        /// the leap actually lands, which differs when the player is up above.
        /// </summary>
        Vector3 pounceCentre;
        Vector3 pounceLand;
        AttackZone pounceZone;
        /// <summary>Whether one's mid-pounce, after the telegraph or into the slam, so it isn't recalled.</summary>
        bool Pouncing { get { return pounceAt > 0f || pounceAirborne; } }

        /// <summary>The Boss this is playing.</summary>
        public DemiBoss Boss { get; private set; }

        /// <summary>The enemy only while this is still its, alive and at the Life it was bound at.</summary>
        public Enemy Enemy
        {
            get
            {
                // Returns null when the enemy is gone, dead, or its Life differs from the value
                // Bind recorded, so every move stops as soon as the binding goes stale.
                return enemy != null && enemy.IsAlive && enemy.Life == life ? enemy : null;
            }
        }

        /// <summary>Adds the fight to a host, with its aura and its telegraph ring.</summary>
        public static DemiBossFighter Attach(GameObject host, DemiBoss boss, int stage)
        {
            // Attach does not bind an enemy; Bind must follow before Tick or LateUpdate do
            // anything, and Boss must already be set since Skin reads it.
            var f = host.AddComponent<DemiBossFighter>();
            f.Boss = boss;
            f.stage = stage;
            var c = boss.color;

            f.aura = new GameObject("Demi-boss Aura").transform;
            f.aura.SetParent(host.transform, false);
            f.auraRing = Ring(f.aura, "Ring", c, 0.12f);
            f.auraLight = VoxelProps.AddLight(f.aura, Vector3.up * 1.6f, c, 9f, 2.2f, 0.15f);
            if (boss.Has(DemiTrait.Infernal))
                Particles.Embers(f.aura, Vector3.up * 0.4f, 2.4f);
            if (boss.Has(DemiTrait.Frostbound))
            {
                // Assigning through the copied MainModule still changes the particle system, since
                // the module writes through to it.
                var m = Particles.Smoke(f.aura, Vector3.up * 0.3f, 1.6f).main;
                m.startColor = new Color(0.75f, 0.9f, 1f, 0.22f);
            }
            // Kept hidden until LateUpdate finds a live binding.
            f.aura.gameObject.SetActive(false);

            // Lightened 35% toward white so the telegraph stands apart from the aura ring.
            f.tell = Ring(host.transform, "Tell", Color.Lerp(c, Color.white, 0.35f), 0.16f);
            return f;
        }

        void OnEnable()
        {
            // Enemy.Hit is static and fires for every enemy, so OnEnemyHit filters for the bound
            // one.
            Enemy.Hit += OnEnemyHit;
        }

        void OnDisable()
        {
            // Also drops the Vampiric hook; with hooked cleared, HookPlayer subscribes again on
            // the next Tick after re-enabling.
            Enemy.Hit -= OnEnemyHit;
            if (hooked != null)
                hooked.DamagedBy -= OnPlayerHurt;
            hooked = null;
        }

        void OnDestroy()
        {
            // The skin belongs to this component, so it is destroyed here; the attack zones go
            // after a one-second delay.
            if (skin != null)
                Destroy(skin);
            if (strikeZone != null)
                Destroy(strikeZone.gameObject, 1f);
            if (pounceZone != null)
                Destroy(pounceZone.gameObject, 1f);
        }

        /// <summary>Binds this to an enemy and dresses it in this demi-boss's skin.</summary>
        public void Bind(Enemy e)
        {
            // Clears any pending windup and hides every telegraph, so nothing started for a
            // previous enemy carries over; the cooldowns are left for Wake to set.
            enemy = e;
            // Recorded so the Enemy property can tell when the same object has been reissued.
            life = e != null ? e.Life : 0;
            enraged = false;
            blinkAt = quakeAt = strikeAt = pounceAt = 0f;
            pounceAirborne = false;
            if (tell != null)
                tell.enabled = false;
            if (strikeZone != null)
                strikeZone.Hide();
            if (pounceZone != null)
                pounceZone.Hide();
            // Bind(null) leaves it cleared and unbound.
            if (e == null)
                return;
            // Made from the first bound enemy's species and reused for every later binding.
            if (skin == null)
                skin = Skin(e);
            e.SetSkin(skin);
        }

        public void Unbind()
        {
            // The same reset as Bind without dressing anything; enraged is left as it is.
            enemy = null;
            blinkAt = quakeAt = strikeAt = pounceAt = 0f;
            pounceAirborne = false;
            if (tell != null)
                tell.enabled = false;
            if (strikeZone != null)
                strikeZone.Hide();
            if (pounceZone != null)
                pounceZone.Hide();
        }

        /// <summary>Whether its popups are held back.</summary>
        public bool Quiet { get; set; }

        /// <summary>Whether it also strikes at where the local player is heading.</summary>
        public bool Pursuer { get; set; }

        /// <summary>
        /// Does nothing unless a live enemy is bound. Starts the cooldowns relative to now: volley
        /// and pounce after 2 seconds, strike after 2.5, summon and quake after 3, blink after 4.
        /// </summary>
        public void Wake(string shout)
        {
            Enemy e = Enemy;
            if (e == null)
                return;
            e.Dormant = false;
            Stingers.Play(StingerId.Howl, 0.55f, 0.85f, AudioBus.Effects);
            e.Species.Vocalize(e, 0.6f);
            Fx.Burst(FxKind.Puff, e.FeetPosition + Vector3.up * 0.3f,
                Boss.color, 24, 5f, 0.5f, 0.9f, e.Radius);
            if (!string.IsNullOrEmpty(shout))
                DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 1.2f), shout, Boss.color, 1.6f);
            ThirdPersonCamera.Shake(0.15f);
            float now = Time.time;
            // Counts as a fresh hit so Regenerating waits four seconds after waking.
            lastHit = now;
            nextSummon = now + 3f;
            nextBlink = now + 4f;
            nextVolley = now + 2f;
            nextQuake = now + 3f;
            nextStrike = now + 2.5f;
            nextPounce = now + 2f;
        }

        /// <summary>
        /// Takes the feet position because the Enemy property is already null for a dead enemy.
        /// </summary>
        public void Died(Vector3 feet)
        {
            // Unbinds first so no windup or telegraph outlives the death.
            Unbind();
            if (Boss.Has(DemiTrait.Brood))
                SpillBrood(feet);
        }

        void OnEnemyHit(Enemy e, float amount)
        {
            // Ignores hits on other enemies and on a stale binding.
            if (e != enemy || Enemy == null)
                return;
            lastHit = Time.time;
        }

        // The enemy's body, with the demi-boss's colour laid over what it already is, so the aura and
        // the skin agree.
        Material Skin(Enemy e)
        {
            // Copies the species' normal material and sets whichever colour properties its shader
            // has. The base colour is 45% of the way from white to the boss colour, so a red
            // (1,0,0) boss gives (1,0.55,0.55); emission is the boss colour times 2.6.
            var skin = new Material(e.Species.Rig.Normal) { name = "Demi-boss " + Boss.name };
            var c = Color.Lerp(Color.white, Boss.color, 0.45f);
            if (skin.HasProperty("_BaseColor"))
                skin.SetColor("_BaseColor", c);
            if (skin.HasProperty("_Color"))
                skin.SetColor("_Color", c);
            if (skin.HasProperty("_EmissionColor"))
                skin.SetColor("_EmissionColor", Boss.color * 2.6f);
            return skin;
        }

        void LateUpdate()
        {
            Enemy e = Enemy;
            if (e == null)
            {
                // No live binding: hide the aura and leave the telegraph untouched.
                if (aura != null && aura.gameObject.activeSelf)
                    aura.gameObject.SetActive(false);
                return;
            }
            if (!aura.gameObject.activeSelf)
                aura.gameObject.SetActive(true);

            Vector3 feet = e.FeetPosition;
            Vector3 centre = feet + Vector3.up * 0.12f;
            aura.position = centre;
            bool awake = !e.Dormant;
            auraRing.enabled = true;
            // A dormant enemy gets a thinner ring and a dimmer light than an awake one.
            float width = awake ? 0.2f : 0.1f;
            auraRing.startWidth = auraRing.endWidth = width;
            // Pulses the radius by up to 3% either way, about 0.64 cycles per second.
            float radius = AuraRadius(e) * (1f + 0.03f * Mathf.Sin(Time.time * 4f));
            Camera cam = Camera.main;
            // With no main camera the ring is always draped.
            bool near = cam == null || (cam.transform.position - feet).sqrMagnitude < FarRing * FarRing;
            if (near)
                ringGround.Update(feet, feet.y, feet.y, radius + 0.25f);
            PlaceRing(auraRing, feet, radius, near ? ringGround : null);
            auraLight.intensity = awake ? 2.6f : 1.6f;

            // The quake telegraph wins over the blink's if both are pending; in each case the
            // width flickers between 0.12 and 0.22.
            if (quakeAt > 0f)
            {
                tell.startWidth = tell.endWidth = 0.12f + 0.1f * Mathf.Abs(Mathf.Sin(Time.time * 14f));
                PlaceTell(feet, QuakeRadius(e));
            }
            else if (blinkAt > 0f)
            {
                tell.startWidth = tell.endWidth = 0.12f + 0.1f * Mathf.Abs(Mathf.Sin(Time.time * 14f));
                // Circles the blink destination, slightly wider than the enemy's body.
                PlaceTell(blinkTo, e.Radius + PounceClear);
            }
        }

        void PlaceTell(Vector3 centre, float radius)
        {
            // Skips the costly ground survey while the circle barely moves, which is most frames
            // since the quake follows the feet.
            if ((centre - tellCentre).sqrMagnitude > 0.0625f || Mathf.Abs(radius - tellReach) > 0.05f)
            {
                tellGround.Survey(centre, radius, RingPoints, 3f);
                tellCentre = centre;
                tellReach = radius;
            }
            // Same lift as PlaceRing so both rings sit just above the ground.
            const float Lift = 0.12f;
            for (int i = 0; i < RingPoints; i++)
            {
                float t = i * Mathf.PI * 2f / RingPoints;
                float x = centre.x + Mathf.Cos(t) * radius;
                float z = centre.z + Mathf.Sin(t) * radius;
                tell.SetPosition(i, new Vector3(x, tellGround.At(x, z) + Lift, z));
            }
        }

        float AuraRadius(Enemy e)
        {
            // Frostbound takes precedence over Infernal: with body radius 1, Frostbound gives 5.5,
            // Infernal 3.6, others 1.7. UpdateAura uses the same radius, so the drawn ring (apart
            // from its pulse) marks where the aura reaches.
            return e.Radius + (Boss.Has(DemiTrait.Frostbound) ? 4.5f : Boss.Has(DemiTrait.Infernal) ? 2.6f : 0.7f);
        }

        static float QuakeRadius(Enemy e)
        {
            // A body radius of 1 gives a 6.5 stomp.
            return e.Radius + 5.5f;
        }

        static LineRenderer Ring(Transform parent, string name, Color color, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            // World-space looped line, disabled until first placed.
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = RingPoints;
            lr.sharedMaterial = Prims.GlowMat(color);
            lr.startWidth = lr.endWidth = width;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// A null ground lays every point flat at the centre height plus 0.12.
        /// </summary>
        static void PlaceRing(LineRenderer lr, Vector3 center, float radius, GroundDrape ground)
        {
            for (int i = 0; i < RingPoints; i++)
            {
                float t = i * Mathf.PI * 2f / RingPoints;
                float x = center.x + Mathf.Cos(t) * radius;
                float z = center.z + Mathf.Sin(t) * radius;
                lr.SetPosition(i, new Vector3(x, (ground != null ? ground.GroundAt(x, z) : center.y) + 0.12f, z));
            }
        }

        /// <summary>
        /// Angles run from +z toward +x: 0° gives c plus radius on z, 90° gives c plus radius on x.
        /// </summary>
        static Vector3 AtAngle(Vector3 c, float degrees, float radius)
        {
            float a = degrees * Mathf.Deg2Rad;
            return c + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius;
        }

        /// <summary>Runs this one's traits and moves against the player, <paramref name="distance"/> away.</summary>
        public void Tick(Player player, float distance)
        {
            // The traits and pounce run before the early returns so healing, auras and a pending
            // leap still progress while the enemy is stunned or hurled; summons, blinks, volleys
            // and quakes come after them and wait.
            Enemy e = Enemy;
            if (e == null || player == null)
                return;
            float now = Time.time;
            float dt = Time.deltaTime;

            if (Boss.Has(DemiTrait.Vampiric))
                HookPlayer(player);
            // Heals 2.5% of MaxHealth per second once unhit for four seconds; MaxHealth 400 heals
            // 10 per second, with a spark puff every 0.4 seconds.
            if (Boss.Has(DemiTrait.Regenerating) && now - lastHit > 4f && e.Health < e.MaxHealth)
            {
                e.Heal(e.MaxHealth * 0.025f * dt);
                if (now >= nextPuff)
                {
                    nextPuff = now + 0.4f;
                    Fx.Burst(FxKind.Spark, e.Position, DemiBoss.TraitColor(DemiTrait.Regenerating),
                        4, 1.5f, 0.14f, 0.6f, e.Radius);
                }
            }
            // Triggers once, when health first drops below half.
            if (Boss.Has(DemiTrait.Enraged) && !enraged && e.Health < e.MaxHealth * 0.5f)
                Enrage(e);

            if (Boss.Has(DemiTrait.Infernal) || Boss.Has(DemiTrait.Frostbound))
                UpdateAura(player, e);
            // The strike only runs for a pursuer, so its windup only advances while Pursuer is
            // set.
            if (Pursuer)
                UpdateStrike(e, distance);
            UpdatePounce(player, e, distance);
            if (Pouncing)                               // keeps its feet until it lands
                return;
            if (e.IsStunned && quakeAt <= 0f)           // a quake is timed to its windup, so it holds
                return;
            // A hurled enemy is also never stunned-through: every later move waits until it lands.
            if (e.IsHurled)
                return;

            if (Boss.Has(DemiTrait.Warcaller) && now >= nextSummon)
            {
                // The cooldown restarts even when Summon spawns nothing.
                nextSummon = now + 9f;
                Summon(e);
            }
            if (Boss.Has(DemiTrait.Phasing))
                UpdateBlink(player, e, distance);
            // Volleys fire only within 24 units, and the next one waits StrikeRadius (3.2)
            // seconds.
            if (Boss.Has(DemiTrait.Volley) && now >= nextVolley && distance < 24f)
            {
                nextVolley = now + StrikeRadius;
                Volley(player, e);
            }
            if (Boss.Has(DemiTrait.Quaking))
                UpdateQuake(player, e, distance);
        }

        /// <summary>
        /// Called every Tick but only rewires when the player's Health object differs from the
        /// hooked one, moving the DamagedBy subscription across.
        /// </summary>
        void HookPlayer(Player player)
        {
            var h = player != null ? player.Health : null;
            if (h == hooked)
                return;
            if (hooked != null)
                hooked.DamagedBy -= OnPlayerHurt;
            hooked = h;
            if (hooked != null)
                hooked.DamagedBy += OnPlayerHurt;
        }

        void OnPlayerHurt(float amount, Enemy attacker)
        {
            Enemy e = Enemy;
            // Only damage dealt by the bound enemy itself heals it.
            if (e == null || attacker != e)
                return;
            // With MaxHealth 400 each such hit heals 24.
            e.Heal(e.MaxHealth * 0.06f);         // on top of Regenerating's upkeep, so a monster can be both
            var c = DemiBoss.TraitColor(DemiTrait.Vampiric);
            Fx.Burst(FxKind.Spark, e.Position + Vector3.up * e.HalfHeight * 0.5f, c,
                12, 3f, 0.16f, 0.6f, e.Radius);
            if (!Quiet)
                DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + PounceWindup), "FEEDS", c, 1.1f);
        }

        /// <summary>
        /// Empower is applied through the enraged flag so a second drop below half health does
        /// nothing.
        /// </summary>
        void Enrage(Enemy e)
        {
            enraged = true;
            e.Empower(1.45f, 1.3f);
            var c = DemiBoss.TraitColor(DemiTrait.Enraged);
            Fx.Burst(FxKind.Spark, e.Position, c, 30, 7f, 0.2f, 0.7f, e.Radius);
            if (!Quiet)
                DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 1f), "ENRAGED!", c, 1.6f);
            Sfx.Play(SfxId.Roar, 0.55f, 0.7f, 0.06f);
            ThirdPersonCamera.Shake(0.15f);
        }

        void UpdateAura(Player player, Enemy e)
        {
            // Horizontal reach is AuraRadius plus the player's hit radius; vertically the point
            // one unit below the player's position must be within 3 of the enemy's feet.
            Vector3 d = player.Position - e.FeetPosition;
            float aboveFeet = Mathf.Abs(player.Position.y - 1f - e.FeetPosition.y);
            d.y = 0f;
            float reach = AuraRadius(e) + player.HitRadius;
            if (aboveFeet > 3f || d.sqrMagnitude > reach * reach)
                return;
            float now = Time.time;
            if (Boss.Has(DemiTrait.Infernal) && now >= nextBurn)
            {
                nextBurn = now + 0.5f;
                // Burns for 35% of the enemy's damage every half second, so Damage 20 deals 7
                // twice a second.
                player.Health.TakeDamage(e.Damage * 0.35f, e);
                Fx.Burst(FxKind.Spark, player.Position, DemiBoss.TraitColor(DemiTrait.Infernal),
                    6, 2.5f, 0.14f, 0.5f, 0.4f);
            }
            if (Boss.Has(DemiTrait.Frostbound))
            {
                // The slow is reapplied on every tick the player stands in the aura.
                player.Controller.ApplyHazardSlow(0.3f);
                if (now >= nextBurn)
                {
                    nextBurn = now + 0.4f;
                    Fx.Burst(FxKind.Puff, player.Position - Vector3.up * 0.6f,
                        DemiBoss.TraitColor(DemiTrait.Frostbound), 3, 1f, 0.35f, 0.8f, 0.4f);
                }
            }
        }

        void Summon(Enemy e)
        {
            EnemySpawner s = EnemySpawner.Instance;
            // The spawner's cap is checked once, before the batch.
            if (s == null || EnemyRegistry.All.Count >= s.maxAlive)
                return;
            EnemyModel[] roster = CampaignDefinition.ForStage(stage).roster;
            StageDirector plan = StageDirector.Current;
            // Number of spawn tries: stage 3 at tier 1 gives 3 + 1 + 1 = 5. A try that lands out
            // of bounds, in an inaccessible spot or without ground is skipped, not retried.
            int p = 3 + CampaignDefinition.Tier(stage) + (stage >= 3 ? 1 : 0);
            Vector3 feet = e.FeetPosition;
            int summoned = 0;
            for (int i = 0; i < p; i++)
            {
                float a = Random.value * 360f;
                Vector3 near = AtAngle(feet, a, Random.Range(3f, 5.5f));
                if (!World.InBounds(near, 2f) || (plan != null && !plan.IsAccessible(near)))
                    continue;
                float ground;
                if (!World.TryGround(near, feet.y, out ground))
                    continue;
                near.y = ground;
                // The first try copies the boss's own model; the rest use the stage roster's first
                // entry.
                EnemyModel model = i == 0 ? Boss.model : roster[0];
                Enemy target = s.Spawn(CampaignDefinition.Enemy(model, false), near, false, false);
                // Summoned enemies are flagged so they give no equipment reward.
                target.EquipmentNoReward = true;
                summoned++;
            }
            // Nothing is shown or heard when every try failed.
            if (summoned == 0)
                return;
            var c = DemiBoss.TraitColor(DemiTrait.Warcaller);
            if (!Quiet)
                DamagePopups.Spawn(e.Position + Vector3.up * (e.HalfHeight + 1f), "TO ME!", c, 1.4f);
            Fx.Ring(feet + Vector3.up * 0.2f, c, 5f, 32, 0.35f);
            Stingers.Play(StingerId.Howl, 0.45f, 0.65f, AudioBus.Effects);
        }

        /// <summary>
        /// Two phases: a 0.9-second telegraph at the chosen destination, then the warp; each runs
        /// only when Tick gets past its early returns, so a stunned or hurled enemy warps late.
        /// </summary>
        void UpdateBlink(Player player, Enemy e, float distance)
        {
            float now = Time.time;
            if (blinkAt > 0f)                         // the telegraph before it vanishes
            {
                if (now < blinkAt)
                    return;

                blinkAt = 0f;
                tell.enabled = false;
                // The next blink waits 6 to 8 seconds after a warp.
                nextBlink = now + Random.Range(6f, 8f);
                var c = DemiBoss.TraitColor(DemiTrait.Phasing);
                Fx.Burst(FxKind.Puff, e.Position, c, 20, 4f, 0.45f, 0.7f, e.Radius);
                e.Warp(blinkTo);
                Fx.Burst(FxKind.Puff, e.Position, c, 20, 4f, 0.45f, 0.7f, e.Radius);
                Sfx.Play(SfxId.Poof, 0.5f, 0.7f, 0.06f);
                return;
            }

            // Starts only between 9 and 40 units from the player and not during a quake or pounce.
            if (now < nextBlink || distance < 9f || distance > 40f || quakeAt > 0f || Pouncing)
                return;
            Vector3 around = World.Standing(player.Position, 60f);      // it's after the player
            Vector3 fromPlayer = e.Position - around;
            fromPlayer.y = 0f;
            // Bearing from the player to the enemy in the same convention as AtAngle; with the two
            // nearly on top of each other it falls back to 0°.
            float bearing = fromPlayer.sqrMagnitude > 0.01f ? Mathf.Atan2(fromPlayer.x, fromPlayer.z) * Mathf.Rad2Deg : 0f;
            StageDirector plan = StageDirector.Current;
            CampaignNavigation nav = CampaignNavigation.Current;
            // Up to six random spots 3.5 plus body radius from the player, within 70° of that
            // bearing, so it reappears on its own side of the player; each must be in bounds,
            // accessible, reachable and grounded.
            for (int i = 0; i < 6; i++)
            {
                Vector3 to = AtAngle(around, bearing + Random.Range(-70f, 70f), 3.5f + e.Radius);
                if (!World.InBounds(to, 2f) || (plan != null && !plan.IsAccessible(to)))
                    continue;
                if (nav != null && !nav.Reachable(to + Vector3.up))
                    continue;
                float ground;
                if (!World.TryGround(to, around.y - 1f, out ground))
                    continue;
                to.y = ground;
                blinkTo = to;
                blinkAt = now + 0.9f;
                tell.enabled = true;
                Sfx.Play(SfxId.Whoosh, 0.4f, 0.6f, 0.06f);
                return;
            }
            // Every try failed: look again in 1.5 seconds.
            nextBlink = now + 1.5f;
        }

        void Volley(Player player, Enemy e)
        {
            // Fired from up to 1.6 units above the feet, or 1.2 half-heights if that is lower.
            Vector3 from = e.FeetPosition + Vector3.up * Mathf.Min(e.HalfHeight * 1.2f, 1.6f);
            Vector3 to = player.Position - from;
            if (Pursuer)
                to = BatFlock.Lead(PlayerTargets.Local, to.magnitude / 9f) - from;
            if (to.sqrMagnitude < 0.01f)
                return;
            to.Normalize();
            // Frostbound wins over Infernal; without either it fires venom.
            HostileProjectile.Look look = Boss.Has(DemiTrait.Frostbound) ? HostileProjectile.Look.Hail
                : Boss.Has(DemiTrait.Infernal) ? HostileProjectile.Look.Ember : HostileProjectile.Look.Venom;
            // Five shots fanned at -28, -14, 0, 14 and 28 degrees of yaw.
            for (int i = -2; i <= 2; i++)
                HostileProjectile.Fire(e, from, Quaternion.Euler(0f, i * 14f, 0f) * to, look);
            if (look == HostileProjectile.Look.Venom) Sfx.Play(SfxId.FlySpew, 0.5f, 0.7f, 0.06f);
            else if (look == HostileProjectile.Look.Hail) Sfx.Play(SfxId.Whoosh, 0.45f, 0.6f, 0.06f);
            else Sfx.Play(SfxId.FireballLaunch, 0.3f, 1.4f, 0.06f);
        }

        /// <summary>
        /// A telegraphed slam at where the local player is predicted to be after the windup; the
        /// pending phase resolves or cancels it, the rest starts it.
        /// </summary>
        void UpdateStrike(Enemy e, float distance)
        {
            float now = Time.time;
            if (strikeAt > 0f)
            {
                // Hurling or a stun cancels the windup, except a stun while a quake windup is
                // pending, which is the quake's own; a retry is allowed after 2 seconds.
                if ((e.IsStunned && quakeAt <= 0f) || e.IsHurled)
                {
                    strikeAt = 0f;
                    if (strikeZone != null)
                        strikeZone.Hide();
                    nextStrike = now + 2f;
                    return;
                }
                if (now < strikeAt)
                    return;
                strikeAt = 0f;
                nextStrike = now + Random.Range(3.5f, 5f);
                strikeZone.Strike();
                Stingers.PlayAt(StingerId.Slam, strikeCentre, 0.45f, 40f, 0.9f, AudioBus.Effects);
                // Hits every valid target, not only the local one, whose horizontal distance is
                // inside StrikeRadius plus its hit radius and whose feet are between 1.5 below and
                // 4 above the centre, for 1.2 times the enemy's damage.
                foreach (PlayerTarget t in PlayerTargets.All)
                {
                    if (!t.Valid)
                        continue;
                    Vector3 d = t.Position - strikeCentre;
                    float above = BatFlock.Feet(t) - strikeCentre.y;
                    d.y = 0f;
                    if (d.sqrMagnitude < (StrikeRadius + t.HitRadius) * (StrikeRadius + t.HitRadius)
                        && above > -1.5f && above < StrikeHeight)
                        t.Hurt(e.Damage * 1.2f, e);
                }
                return;
            }

            // Needs the player within 30 units and no other windup or stun pending.
            if (now < nextStrike || distance > StrikeRange
                || e.IsStunned || e.IsHurled || blinkAt > 0f || quakeAt > 0f || Pouncing)
                return;
            PlayerTarget aim = PlayerTargets.Local;
            if (!aim.Valid || !aim.Alive)
                return;
            // The place players move to, not the one they started at.
            Vector3 lead = BatFlock.Lead(aim, StrikeWindup);
            float ground;
            // No ground under the predicted spot: try again in a second.
            if (!World.TryGround(lead, BatFlock.Sky(aim).Ground, out ground))
            {
                nextStrike = now + 1f;
                return;
            }

            strikeCentre = new Vector3(lead.x, ground, lead.z);
            strikeAt = now + StrikeWindup;
            // Made on first use and reused; OnDestroy removes it.
            if (strikeZone == null)
                strikeZone = AttackZone.Make("Pursuer strike zone");
            strikeZone.Show(strikeCentre, StrikeRadius, StrikeWindup, false);
            // The same circle and windup go to CoopWorld.Tell as to the local zone.
            CoopWorld.Tell(e, CoopWorld.TellShape.Circle, e.FeetPosition, strikeCentre, StrikeRadius, StrikeWindup);
            Fx.Burst(FxKind.Spark, e.Position + Vector3.up * 0.4f, AttackZone.Red, 6, 2.5f, 0.12f, 0.35f, 0.1f);
            Sfx.Play(SfxId.Growl, 0.3f, 0.8f, 0.05f);
        }

        /// <summary>A pounce when it's cornered: a telegraph, a leap with <see cref="Enemy.LeapTo"/>, and a
        /// slam that hits every player in the ring where it lands. Per tick.</summary>
        void UpdatePounce(Player player, Enemy e, float distance)
        {
            // Three phases checked in order: in the air, waiting for LeapTo to finish before the
            // slam; in the telegraph, waiting for the windup; otherwise counting time cornered.
            float now = Time.time;
            if (pounceAirborne)
            {
                if (e.IsLeaping)
                    return;
                pounceAirborne = false;
                nextPounce = now + Random.Range(3.5f, 5f);
                PounceSlam(e);
                return;
            }
            if (pounceAt > 0f)                        // the telegraph before it commits
            {
                // Only hurling cancels the telegraph; the windup stuns the enemy itself, so a stun
                // check here would cancel every pounce.
                if (e.IsHurled)
                {
                    pounceAt = 0f;
                    pounceZone.Hide();
                    nextPounce = now + 2f;
                    return;
                }
                if (now < pounceAt)
                    return;
                pounceAt = 0f;
                pounceAirborne = true;
                Fx.Burst(FxKind.Debris, e.FeetPosition + Vector3.up * 0.2f,
                    new Color(0.16f, 0.13f, 0.10f), 16, 5f, 0.18f, PounceClear, e.Radius);
                Sfx.Play(SfxId.Whoosh, 0.5f, 0.55f, 0.06f);
                e.Species.Vocalize(e, 0.5f);
                e.LeapTo(pounceLand, pounceFlight, pounceApex);
                return;
            }

            // Any blocked tick resets the count, so the 0.75 seconds must be spent cornered
            // without a break.
            if (now < nextPounce || now < lastPounce + PounceClear || blinkAt > 0f || quakeAt > 0f || strikeAt > 0f
                || e.IsStunned || e.IsHurled || !Cornered(player, e, distance))
            {
                pounceStuck = 0f;
                return;
            }
            pounceStuck += Time.deltaTime;
            if (pounceStuck < PounceStuck)
                return;
            pounceStuck = 0f;
            if (!PlanPounce(player, e))
            {
                // No workable landing or arc: wait a second before counting again.
                nextPounce = now + 1f;
                return;
            }

            lastPounce = now;
            pounceAt = now + PounceWindup;
            // Keeps it still through the telegraph, and Tick returns early while Pouncing so no
            // other move starts.
            e.Stun(1.3333333f);
            if (pounceZone == null)
                pounceZone = AttackZone.Make("Demi-boss pounce zone");
            // Shown for the windup plus the planned flight, so the circle lasts until the slam.
            pounceZone.Show(pounceCentre, PounceRadius, PounceWindup + pounceFlight, false);
            CoopWorld.Tell(e, CoopWorld.TellShape.Circle, e.FeetPosition, pounceCentre, PounceRadius, PounceWindup + pounceFlight);
            Fx.Burst(FxKind.Spark, e.Position + Vector3.up * 0.4f, AttackZone.Red, 6, 2.5f, 0.12f, 0.35f, 0.1f);
            Sfx.Play(SfxId.Growl, 0.45f, 0.6f, 0.05f);
        }

        /// <summary>Close enough to reach, and walking round is much longer than the way across, or there's
        /// no walk at all — or the player is up above it, or something stands in the way.</summary>
        static bool Cornered(Player player, Enemy e, float distance)
        {
            PlayerTarget aim = PlayerTargets.Local;
            // Never cornered unless the local target is valid and alive, the player is grounded,
            // and the distance is within PounceRange.
            if (!aim.Valid || !aim.Alive || !player.Controller.IsGrounded || distance > PounceRange)
                return false;
            Vector3 feet = e.FeetPosition;
            bool above = player.Controller.FeetY - feet.y > 2.4f;
            // A player more than 2.4 above and within 6 units is cornered at once.
            if (above && distance < 6f)
                return true;
            var plan = CampaignNavigation.Current;
            if (plan != null)
            {
                float route = plan.PathToPlayer(feet + Vector3.up);
                // A walkable route under 1.8 times the distance plus 6 means it can walk there: at
                // distance 10 any path under 24 rules a pounce out. A negative route is not
                // treated as a walk.
                if (route >= 0f && route < distance * 1.8f + 6f)
                    return false;
            }
            if (above)
                return true;
            Vector3 p = player.Position;
            RaycastHit hit;
            // Otherwise cornered only when something other than the player blocks a line between
            // the two at 1.2 above the feet.
            return Physics.Linecast(feet + Vector3.up * 1.2f,
                    new Vector3(p.x, player.Controller.FeetY + 1.2f, p.z),
                    out hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Player>() == null;
        }

        /// <summary>Where it'll land and the apex the arc needs to clear what's in the way. Fails when
        /// there's no landing for it there, or no arc under the highest apex clears the way.</summary>
        bool PlanPounce(Player player, Enemy e)
        {
            Vector3 feet = e.FeetPosition;
            Vector3 p = player.Position;
            // What the slam hits — the player's own feet height, not the ground under the point, so the
            // circle on screen marks what it reaches on a stair or a ridge too.
            float there = player.Controller.FeetY;
            pounceCentre = new Vector3(p.x, there, p.z);
            Vector3 land = pounceCentre;
            // The landing is set back from the player toward the enemy by body radius plus 0.8, or
            // behind the player's facing when the two are level above each other, then dropped
            // onto ground found from the player's feet height.
            if (there - feet.y > 2.4f)              // lands beside them, on their side of the drop
            {
                Vector3 away = feet - pounceCentre;
                away.y = 0f;
                land = pounceCentre + (away.sqrMagnitude > 0.01f ? away.normalized : -player.transform.forward)
                     * (e.Radius + PounceWindup);
                float lift;
                if (!World.TryGround(land, there, out lift))
                    return false;
                land.y = lift;
            }
            var regard = StageDirector.Current;
            if (!World.InBounds(land, 2f) || (regard != null && !regard.IsAccessible(land)))
                return false;

            // Highest point checked, up to the maximum apex plus the body's height above the
            // higher end; both ends must be open to it.
            float ceiling = Mathf.Max(feet.y, land.y) + PounceMaxApex + e.HalfHeight * 2f;
            if (Roofed(feet, e, ceiling) || Roofed(land, e, ceiling))
                return false;
            Vector3 flatTo = land - feet;
            flatTo.y = 0f;
            float need = PounceMinApex;
            // Samples the way every half unit, at least 10 steps.
            int steps = Mathf.Max(10, Mathf.CeilToInt(flatTo.magnitude / 0.5f));
            for (int i = 1; i < steps; i++)
            {
                float along = (float)i / steps;
                Vector3 b = Vector3.Lerp(feet, land, along);
                RaycastHit hit;
                if (!Physics.Raycast(new Vector3(b.x, ceiling, b.z), Vector3.down, out hit, ceiling - Mathf.Min(feet.y, land.y) + 1f,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    continue;
                if (hit.collider.GetComponentInParent<Player>() != null)
                    continue;
                // Takes the arc as rising apex·4t(1−t) above the straight line, so clearing a hit
                // needs its height above the line plus 0.6, divided by 4t(1−t). A hit 2 above at
                // the midpoint needs 2.6 (raised to the 3 minimum); at a quarter of the way it
                // needs about 3.47.
                need = Mathf.Max(need, (hit.point.y - b.y + PounceClear) / (4f * along * (1f - along)));
            }
            if (need > PounceMaxApex)
                return false;

            pounceLand = land;
            pounceApex = need;
            // Flight time grows with distance and apex, clamped to 0.55–1 second: 10 units with
            // apex 3 gives 0.45 + 0.3 + 0.12 = 0.87.
            pounceFlight = Mathf.Clamp(0.45f + flatTo.magnitude * 0.03f + need * 0.04f, 0.55f, 1f);
            return true;
        }

        static bool Roofed(Vector3 feet, Enemy e, float top)
        {
            // Casts upward from 0.3 above the head, at least one unit, so a low ceiling blocks the
            // leap.
            float headY = feet.y + e.HalfHeight * 2f + 0.3f;
            return Physics.Raycast(new Vector3(feet.x, headY, feet.z), Vector3.up, Mathf.Max(1f, top - headY),
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Where it landed: a ring out, and every player in it hurt, with the shove and the strong
        /// camera shake kept to the local one.</summary>
        void PounceSlam(Enemy e)
        {
            if (pounceZone != null)
                pounceZone.Strike();
            // Effects are at the landing, but the hit test below is centred on pounceCentre, the
            // player's point when it was planned.
            Vector3 at = e.FeetPosition;
            Fx.Ring(at + Vector3.up * 0.2f, Boss.color, PounceRadius, 40, 0.45f);
            Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, new Color(0.16f, 0.13f, 0.10f),
                30, 7f, 0.2f, 0.8f, e.Radius);
            Sfx.Play(SfxId.Thud, 0.65f, 0.6f, 0.06f);
            Stingers.PlayAt(StingerId.Slam, pounceCentre, 0.5f, 40f, 0.85f, AudioBus.Effects);
            bool nearYou = false;
            foreach (PlayerTarget t in PlayerTargets.All)
            {
                if (!t.Valid || !t.Alive)
                    continue;
                Vector3 d = t.Position - pounceCentre;
                float above = BatFlock.Feet(t) - pounceCentre.y;
                d.y = 0f;
                // Whether the local player is within 12 units decides the shake strength, hit or
                // not.
                if (t.IsLocal)
                    nearYou = d.sqrMagnitude < 12f * 12f;
                // Hits targets within PounceRadius plus their hit radius horizontally and with
                // feet between 3.5 below and 4.5 above the centre, for 1.3 times the enemy's
                // damage.
                if (d.sqrMagnitude >= (PounceRadius + t.HitRadius) * (PounceRadius + t.HitRadius)
                    || above < -3.5f || above > PounceHeight)
                    continue;
                t.Hurt(e.Damage * 1.3f, e);
                if (!t.IsLocal || Player.Instance == null)
                    continue;
                Vector3 shoved = t.Position - at;
                shoved.y = 0f;
                // Shoves away from the landing point, or backward from the player's facing when
                // standing almost on it.
                shoved = shoved.sqrMagnitude > 0.04f ? shoved.normalized : -Player.Instance.transform.forward;
                Player.Instance.Controller.AddImpulse(shoved * 9f + Vector3.up * 7f);
            }
            ThirdPersonCamera.Shake(nearYou ? 0.35f : 0.1f);
        }

        /// <summary>
        /// A 1.1-second windup with a stun, then a stomp round the enemy's own feet.
        /// </summary>
        void UpdateQuake(Player player, Enemy e, float distance)
        {
            float now = Time.time;
            if (quakeAt > 0f)                         // the stomp itself
            {
                if (now < quakeAt)
                    return;
                quakeAt = 0f;
                tell.enabled = false;
                nextQuake = now + Random.Range(6f, 8f);
                Vector3 at = e.FeetPosition;
                float reach = QuakeRadius(e);
                Fx.Ring(at + Vector3.up * 0.2f, DemiBoss.TraitColor(DemiTrait.Quaking), reach, RingPoints, 0.5f);
                Fx.Burst(FxKind.Debris, at + Vector3.up * 0.2f, new Color(0.16f, 0.13f, 0.10f),
                    30, 7f, 0.2f, 0.8f, reach * 0.5f);
                Sfx.Play(SfxId.Thud, 0.65f, 0.55f, 0.06f);
                Stingers.Play(StingerId.Slam, 0.5f, 0.8f, AudioBus.Effects);
                // Only the player passed to Tick is tested, with the same one-unit offset as the
                // aura check.
                Vector3 d = player.Position - at;
                float above = Mathf.Abs(player.Position.y - 1f - at.y);
                d.y = 0f;
                // A strong shake within twice the stomp radius, a light one beyond.
                ThirdPersonCamera.Shake(d.sqrMagnitude < reach * 2f * (reach * 2f) ? 0.35f : 0.1f);
                // Must be inside the stomp radius plus hit radius, within 2.5 vertically and on
                // the ground, so a jump clears it; it deals 1.3 times the enemy's damage.
                if (d.sqrMagnitude < (reach + player.HitRadius) * (reach + player.HitRadius)
                    && above < 2.5f
                    && player.Controller.IsGrounded)
                    player.Health.TakeDamage(e.Damage * 1.3f, e);
                return;
            }

            // Starts within 9 units and not during a blink or pounce.
            if (now < nextQuake || distance > 9f || blinkAt > 0f || Pouncing)
                return;
            quakeAt = now + 1.1f;
            // The stun outlasts the windup by 0.75 seconds, so it stays rooted briefly after
            // stomping.
            e.Stun(1.85f);        // a pause while it plants, long enough to get out from under it
            tell.enabled = true;
            Sfx.Play(SfxId.Growl, 0.5f, 0.5f, 0.06f);
        }

        void SpillBrood(Vector3 feet)
        {
            EnemySpawner s = EnemySpawner.Instance;
            if (s == null)
                return;
            EnemyDefinition def = CampaignDefinition.Enemy(Boss.model, false);
            // Spawned evenly round the feet at 1.5 units: tier 2 gives 6, 60° apart, each skipped
            // if no ground is found.
            int n = 4 + CampaignDefinition.Tier(stage);
            for (int i = 0; i < n; i++)
            {
                Vector3 at = AtAngle(feet, i * 360f / n, 1.5f);
                float ground;
                if (!World.TryGround(at, feet.y, out ground))
                    continue;
                at.y = ground;
                // Unlike summons, these are not flagged EquipmentNoReward.
                s.Spawn(def, at, false, false);
            }
            var c = DemiBoss.TraitColor(DemiTrait.Brood);
            // The burst and popup appear even if no spot had ground.
            Fx.Burst(FxKind.Debris, feet + Vector3.up * 0.5f, c, 30, 6f, 0.2f, 0.8f, 1f);
            if (!Quiet)
                DamagePopups.Spawn(feet + Vector3.up * 2.5f, "ITS BROOD SPILLS OUT", c, 1.4f);
        }
    }
}
