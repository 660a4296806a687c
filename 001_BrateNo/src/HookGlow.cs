/*
 * Drives three effects that run on their own once created: a camera-facing glow that follows a
 * hook transform, pooled cuff rings that clamp onto grabbed enemies, and a temporary spectral copy
 * of an enemy that hunts and damages others. Each one is built by a static factory (On, Clamp,
 * Spawn) that creates a GameObject, adds the component and wires up its child transforms. From
 * then on, the component's own per-frame update handles all motion, tinting and teardown. HookGlow
 * is steered from outside only through Tier, Shown and Flare. RepoShackle keeps a static list of
 * enabled instances, which Clamp scans to reuse a set per enemy and to enforce a cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// <summary>Camera-facing glow on the hook, tinted by charge tier; fades in while shown and pulses on a flare.</summary>
public sealed class HookGlow : MonoBehaviour
{
    /// <summary>Current charge tier; 0 hides the glow.</summary>
    public int Tier;
    /// <summary>Whether the glow should be visible.</summary>
    public bool Shown;

    private Transform hook;
    private Transform glow;
    private Renderer glowRenderer;
    /// <summary>
    /// Eased 0..1 visibility blend, separate from the public Shown request; it also scales the tint
    /// strength.
    /// </summary>
    private float shown;
    private float flare;

    /// <summary>Creates the glow as a child of owner, following the given hook transform.</summary>
    public static HookGlow On(Component owner, Transform hook)
    {
        var host = new GameObject("Hook Glow");
        host.transform.SetParent(owner.transform, false);
        var glow = host.AddComponent<HookGlow>();
        glow.hook = hook;
        // The out argument writes the renderer straight into the new component's field.
        glow.glow = KitchenHalo.Glow(host.transform, "Glow", out glow.glowRenderer);
        return glow;
    }

    /// <summary>Raises the flare to at least k; it decays over time.</summary>
    public void Flare(float k) => flare = Mathf.Max(flare, k);

    /// <summary>
    /// Remembers the last nonzero tier, so colour and size stay steady while the glow fades out
    /// after Tier drops to 0. It starts at 1 so a glow that never had a tier still gets a valid
    /// colour.
    /// </summary>
    private int lastTier = 1;

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (Tier > 0) lastTier = Tier;
        // At 5 per second, shown goes from 0 to 1 in 0.2 s; a flare of 1 decays to 0 in about 0.33
        // s.
        shown = Mathf.MoveTowards(shown, Tier > 0 && Shown ? 1f : 0f, dt * 5f);
        flare = Mathf.MoveTowards(flare, 0f, dt * 3f);

        Camera cam = Camera.main;
        // Hides the glow once it has nearly faded, or when the hook or main camera is gone; the
        // early return then skips all positioning.
        bool on = shown > 0.01f && hook != null && cam != null;
        glow.gameObject.SetActive(on);
        if (!on) return;

        Color warrant = RepoLooks.Warrant(lastTier);
        // Copying the camera rotation keeps the glow facing the camera.
        glow.SetPositionAndRotation(hook.position, cam.transform.rotation);
        // Example: tier 2, no flare, pulse at its midpoint gives (0.45+0.16)*1*0.92 ≈ 0.56. The
        // sine pulse swings size between 84% and 100%, and a full flare adds 60%.
        glow.localScale = Vector3.one * ((0.45f + 0.08f * lastTier) * (1f + 0.6f * flare) * (0.92f + 0.08f * Mathf.Sin(Time.time * 5f)));
        // Tier 2 fully shown with no flare gives 0.3+0.16 = 0.46; a full flare adds 0.5 even while
        // shown is low.
        KitchenHalo.Tint(glowRenderer, warrant, (0.3f + 0.08f * lastTier) * shown + 0.5f * flare);
    }
}

/// <summary>Cuffs around a grabbed enemy. At most <see cref="MaxShackles"/> exist at once; when full, the oldest is ended.</summary>
public sealed class RepoShackle : MonoBehaviour
{
    /// <summary>
    /// Because OnEnable appends, index 0 of the active list is the earliest-enabled set still
    /// running, which Clamp ends when the cap is reached.
    /// </summary>
    public const int MaxShackles = 16;
    /// <summary>Time for the cuffs to snap shut.</summary>
    private const float SnapTime = 0.14f;
    /// <summary>Fade-out duration at the end of the lifetime.</summary>
    private const float FadeTime = 0.3f;

    /// <summary>
    /// Holds only enabled shackles; only OnEnable and OnDisable change it.
    /// </summary>
    private static readonly List<RepoShackle> active = new();
    private static ComponentPool<RepoShackle> pool;

    private Transform ankle, waist;
    private Renderer ankleRenderer, waistRenderer;
    private EnemyRef debtor;
    private int tier;
    private float age, life, mote, seed;

    /// <summary>
    /// Clears the statics at subsystem registration, so a play session started without a domain
    /// reload does not inherit the previous session's pool or list.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        pool = null;
        active.Clear();
    }

    /// <summary>Binds a shackle set to a grabbed enemy, reusing the existing set or ending the oldest if at capacity.</summary>
    public static void Clamp(Enemy e, int tier)
    {
        // If the enemy already has a set, Begin restarts it (age, lifetime, tier) instead of
        // adding a second set.
        for (int i = 0; i < active.Count; i++)
        {
            if (active[i].debtor.Valid && active[i].debtor.Enemy == e)
            {
                active[i].Begin(e, tier);
                return;
            }
        }
        if (active.Count >= MaxShackles) active[0].End();
        (pool ??= new ComponentPool<RepoShackle>(Create)).Get().Begin(e, tier);
    }

    /// <summary>
    /// Pool factory that builds both cuffs under World.Root. It leaves the object inactive, so it
    /// is neither listed nor updated until activated.
    /// </summary>
    private static RepoShackle Create()
    {
        var host = new GameObject("Shackle");
        host.transform.SetParent(World.Root, false);
        var shackle = host.AddComponent<RepoShackle>();
        shackle.ankle = KitchenHalo.Ring(host.transform, "Ankle Cuff", out shackle.ankleRenderer);
        shackle.waist = KitchenHalo.Ring(host.transform, "Waist Cuff", out shackle.waistRenderer);
        AttackFx.Tag(host);
        host.SetActive(false);
        return shackle;
    }

    private void OnEnable() { active.Add(this); }
    private void OnDisable() { active.Remove(this); }

    /// <summary>
    /// Tier is clamped to at least 1 and sets the lifetime, e.g. tier 3 gives 1.4+0.9 = 2.3 s. The
    /// random seed offsets the wobble phases so separate sets don't move in sync. Calling Place at
    /// once positions the cuffs before the first update.
    /// </summary>
    private void Begin(Enemy e, int t)
    {
        debtor = new EnemyRef(e);
        tier = Mathf.Max(1, t);
        age = 0f;
        life = 1.4f + 0.3f * tier;
        seed = UnityEngine.Random.value * 10f;
        waist.gameObject.SetActive(tier >= 3);
        Place(e);
    }

    /// <summary>
    /// Returns the set to the pool, or just deactivates it if no pool exists.
    /// </summary>
    private void End()
    {
        if (pool != null)
            pool.Release(this);
        else
            gameObject.SetActive(false);
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        age += dt;
        // Example: at age 0.5 with life 2.3, losing the enemy cuts life to 0.65. A set already
        // within 0.15 s of its end keeps its lifetime.
        bool alive = debtor.Valid && debtor.Enemy.IsAlive;
        // Shorten the remaining lifetime once the enemy is gone.
        if (!alive && life - age > 0.15f) life = age + 0.15f;
        if (age >= life) { End(); return; }

        if (alive)
            Place(debtor.Enemy);
        else
            Shade(Mathf.Clamp01(age / SnapTime)); // Stop tracking the body but let the shackles finish fading in place

        // Puffs are emitted only while the enemy lives, each time the mote countdown reaches zero.
        if (!alive || (mote -= dt) > 0f) return;
        // Interval is 0.3 s at tier 1, 0.2 s at tier 3 and 0.1 s at tier 5; Lerp clamps, so higher
        // tiers stay at 0.1 s.
        mote = Mathf.Lerp(0.3f, 0.1f, (tier - 1) / 4f);
        // Random horizontal direction, pushed out by the ankle cuff's current scale.
        Vector2 out2 = UnityEngine.Random.insideUnitCircle.normalized * ankle.localScale.x;
        using var fx = AttackFx.Begin();
        Fx.Burst(FxKind.Puff, ankle.position + new Vector3(out2.x, 0f, out2.y), RepoLooks.Warrant(tier), 1, 0.3f, 0.05f + 0.01f * tier, 0.9f, 0.02f);
    }

    private void Place(Enemy e)
    {
        // Snap progress, smoothed from 0 to 1 over SnapTime (0.14 s).
        float t = ProcAnim.Smooth01(Mathf.Clamp01(age / SnapTime));
        float clock = Time.time + seed;
        float girth = e.Radius;
        transform.position = e.FeetPosition;

        // Ankle cuff
        ankle.localPosition = Vector3.up * (0.15f + 0.04f * Mathf.Sin(clock * 4f));
        ankle.localRotation = Quaternion.Euler(6f * Mathf.Sin(clock * 3f), 0f, 5f * Mathf.Cos(clock * 2.5f));
        // Shrinks from loose to snug; for radius 0.5 the scale goes from 2.0 to about 0.59.
        ankle.localScale = Vector3.one * Mathf.Lerp(girth * 2.4f + 0.8f, girth * 1.05f + 0.06f, t);

        // Waist cuff, tier 3 and up
        if (tier >= 3)
        {
            // Sits 1.1 half-heights above the feet, with a bob phase-shifted from the ankle's.
            waist.localPosition = Vector3.up * (e.HalfHeight * 1.1f + 0.04f * Mathf.Sin(clock * 4f + 1f));
            waist.localRotation = Quaternion.Euler(-5f * Mathf.Cos(clock * 3f), 0f, 6f * Mathf.Sin(clock * 2f));
            waist.localScale = Vector3.one * Mathf.Lerp(girth * 2.2f + 0.6f, girth * 1.1f + 0.08f, t);
        }
        Shade(t);
    }

    private void Shade(float snapped)
    {
        // Stays 1 until the last 0.3 s of life, then falls linearly to 0.
        float fade = Mathf.Clamp01((life - age) / FadeTime);
        // Brighter while snapping shut.
        Color color = RepoLooks.Warrant(tier) * (1.4f + 0.3f * tier + 2.0f * (1f - snapped));
        KitchenHalo.Tint(ankleRenderer, color, 0.95f * fade);
        if (tier >= 3) KitchenHalo.Tint(waistRenderer, color, 0.8f * fade);
    }
}

/// <summary>Spectral ghost of an enemy. Chases nearby targets, deals area damage, vanishes after a fixed lifetime.</summary>
public class RepoGhost : MonoBehaviour
{
    private MonsterBody body;
    private RepoManKit kit;
    private Transform model;
    private Enemy target;
    private float life;
    private float retarget;
    private float attackTimer;
    private float scale;
    private float hover;
    private float radius;
    private float groundY;
    private Vector3 velocity;
    /// <summary>
    /// -1 means no swing is playing; 0..1 is swing progress passed to the body animation.
    /// </summary>
    private float attack = -1f;

    public static RepoGhost Spawn(RepoManKit kit, Enemy from)
    {
        var root = new GameObject("Repo Ghost");
        root.transform.SetParent(World.Root, false);
        root.transform.SetPositionAndRotation(from.FeetPosition, from.transform.rotation);
        var ghost = root.AddComponent<RepoGhost>();
        ghost.kit = kit;
        // Base lifetime of 8 s, scaled by Capstones.SummonLife.
        ghost.life = 8f * Capstones.SummonLife;

        var species = from.Species;
        // Ratio of this enemy's half-height to its species' base, guarded against a zero base;
        // radius uses the same ratio.
        ghost.scale = from.HalfHeight / Mathf.Max(0.01f, species.HalfHeight);
        ghost.radius = species.Radius * ghost.scale;
        ghost.hover = from.Definition.flying ? 2.2f : 0.15f;
        ghost.groundY = from.FeetPosition.y;
        ghost.model = new GameObject("Model").transform;
        ghost.model.SetParent(root.transform, false);
        ghost.model.localScale = Vector3.one * ghost.scale;
        ghost.body = new MonsterBody(species, ghost.model);
        ghost.body.Reset();
        ghost.body.Renderer.sharedMaterial = Prims.GlowMat(RepoManKit.Spectral);
        ghost.body.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Fx.Burst(FxKind.Puff, from.Position, RepoManKit.Spectral, 16, 3f, 0.5f, 0.7f, 0.1f);
        return ghost;
    }

    /// <summary>Plays a puff and destroys the ghost.</summary>
    public void Vanish()
    {
        // Unity's overloaded null check makes a call on an already-destroyed ghost do nothing.
        if (this == null) return;
        Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.8f, RepoManKit.Spectral,
            12, 2f, 0.5f, 0.7f, 0.1f);
        Destroy(gameObject);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // A zero delta, such as while paused, freezes the ghost and its lifetime.
        if (dt <= 0f) return;
        var player = Player.Instance;
        // The ghost is removed without a puff when its kit or the player is gone.
        if (kit == null || player == null)
        {
            Destroy(gameObject);
            return;
        }
        life -= dt;
        if (life <= 0f)
        {
            Vanish();
            return;
        }
        retarget -= dt;
        // Picks a target every 0.4 s, or sooner if the target died. The fallback takes the nearest
        // enemy within 14 units that is also within 18 units of the player (324 = 18²).
        if (retarget <= 0f || target == null || !target.IsAlive)
        {
            retarget = 0.4f;
            target = EquipmentCombat.SummonTarget(transform.position, 14f)
                ?? AreaHits.Nearest(transform.position, 14f,
                    e => (e.Position - player.Position).sqrMagnitude < 324f);
        }

        Vector3 position = transform.position;
        Vector3 destination = target != null
            ? target.FeetPosition
            : player.Position - player.transform.forward * 2f;
        Vector3 flat = destination - position;
        flat.y = 0f;
        // Stops at edge-to-edge contact plus 0.3, or 1.5 units from the follow point.
        float standoff = target != null ? radius + target.Radius + 0.3f : 1.5f;
        Vector3 wish = flat.magnitude > standoff ? flat.normalized * 7.5f : Vector3.zero;
        // Frame-rate-independent smoothing; at 60 fps each frame closes about 12.5% of the gap.
        velocity = Vector3.Lerp(velocity, wish, 1f - Mathf.Exp(-8f * dt));
        position += velocity * dt;
        // Probes from 1 unit above the last ground height and keeps the old value when nothing is
        // hit.
        if (World.TryGround(position, groundY + 1f, out float ground)) groundY = ground;
        position.y = Mathf.Lerp(position.y,
            groundY + hover + Mathf.Sin(Time.time * 3f) * 0.08f, 1f - Mathf.Exp(-10f * dt));
        transform.position = position;
        if (flat.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(flat), 540f * dt);

        attackTimer -= dt;
        if (attack >= 0f)
        {
            // A swing lasts 0.5 s, then resets to -1.
            attack += dt / 0.5f;
            if (attack >= 1f) attack = -1f;
        }
        // Attacks within standoff+0.4 on a 0.65 s cooldown, damaging a radius+0.6 area around the
        // target.
        if (target != null && flat.magnitude <= standoff + 0.4f && attackTimer <= 0f)
        {
            attackTimer = 0.65f;
            attack = 0f;
            using (Attunement.Begin(CarrierType.Summon))
                AreaHits.Damage(kit.PlayerStats, target.Position, radius + 0.6f,
                    kit.GhostDamage, 5f, null, false, EquipmentDamage.Summon, this, Element.None, CarrierType.None);
            Fx.Burst(FxKind.Spark, target.Position, RepoManKit.Spectral, 5, 3f, 0.2f, 0.3f, 0.1f);
        }
        // Full size until 0.48 s of life remain, then shrinks linearly to 20% at expiry.
        model.localScale = Vector3.one * scale * Mathf.Clamp01(life / 0.6f + 0.2f);
        var input = new MonsterInput
        {
            Dt = dt, Time = Time.time, Velocity = velocity,
            Speed = new Vector2(velocity.x, velocity.z).magnitude,
            ToTarget = flat, Distance = flat.magnitude, Target = destination,
            GroundY = groundY, Attack = attack, Spawn = 1f, Death = -1f, Hurled = false,
        };
        body.Animate(ref input);
    }
}
