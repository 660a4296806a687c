using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateNo;

/// <summary>
/// A captured enemy as a glowing silhouette. It develops, hangs beside the
/// photographer and, once fired, flies forward and hits the enemies it passes.
/// A photo carrying fire burns away at the end: it chars, shrinks and leaves
/// sparks and ash.
/// </summary>
public class Silhouette : MonoBehaviour
{
    public static event Action<Silhouette, Enemy, float, bool, int> GhostHit;

    // ---- held / flying silhouette ----

    enum State { Develop, Hang, Fly, Burn }

    public bool Flying => state == State.Fly;

    public Vector3 Position => transform.position + Vector3.up * 0.5f;

    MeshFilter filter; MeshRenderer body; Mesh mesh;
    State state = State.Develop;
    // shrinks while hanging, full size once released
    float scale = 1f;
    bool spare = false;
    float t, life, speed, radius;
    Vector3 start, dir;
    int pierce;
    readonly HashSet<Enemy> hit = new HashSet<Enemy>();
    SayCheeseWeapon weapon;
    Action<Enemy> onTouch;

    public int CapturedMask;
    /// <summary>True once the silhouette has come back from a kept negative.</summary>
    public bool IsReprint { get; private set; }
    // A reprint is faint: it has already used its sharpness.
    float Power => IsReprint ? 0.5f : 1f;

    /// <summary>
    /// Keeps one negative: the next time the silhouette vanishes it comes
    /// back as a reprint. A second call does nothing.
    /// </summary>
    public bool KeepNegative()
    {
        if (spare || IsReprint) return false;
        spare = true;
        // The spare colour marks the kept negative; Tint leaves it alone while spare is set.
        body.sharedMaterial = Prims.GlowMat(PhotographerKit.Spare);
        Fx.Burst(FxKind.Spark, Position, PhotographerKit.Spare, 5, 2f, 0.12f, 0.25f, 0.1f);
        return true;
    }

    // ---- the pocket's looks ----

    const float BurnTime = 0.42f;    // photo to ash
    const float BurnReach = 1.6f;    // a short step forward while it goes
    const float BurnScale = 0.8f;    // down to 80% lateral, then flattened
    const float HangFire = 0.4f;
    const float BurnFire = 0.6f;
    const float FrameEvery = 0.055f; // one spent frame per beat
    const float FrameLife = 0.3f;

    PhotoLook look;                 // the pocket, as it stands at release
    int shownTint = -1;
    bool dressed;
    Transform middle;               // ignition point, face-centre
    RopeFire smoulder;              // while hanging
    RopeFire burn;                  // licking off the photo on the way out
    float ember;                    // next spark off the smoulder
    float arcTimer;
    float burnT;
    int burnStep;
    Vector3 burnFrom;
    Transform halo;                 // a lit ring above the silhouette
    Renderer haloRenderer;
    TrailRenderer holyTrail;        // the halo's streaming edge in flight
    float holySparkle;              // rate-limited bright fleck off the ring
    static Material frameMat;
    System.Collections.Generic.List<Frame> frames;
    TrailRenderer ribbon;           // light off a roll frame in flight
    bool reelDim;
    float reelFlick;
    float frameTimer;

    void UpdateLooks(float dt)
    {
        if (dt <= 0f) return; // paused: nothing decays, nothing developes
        if (state == State.Burn)
        {
            UpdateBurn(dt);
            return;
        }

        // In flight the photo keeps the pocket it was fired with; otherwise it
        // mirrors what the camera holds right now.
        SayCheeseWeapon cam = state == State.Fly ? null : PhotoLooks.Camera;
        // Hanging photos read the camera's live pocket every frame; default (nothing) when there
        // is no camera, so no looks are dressed.
        PhotoLook live = state == State.Fly
            ? look
            : cam != null ? cam.Look : default;

        // Dressing is deferred until some look shows up, so plain silhouettes never create the
        // Middle pivot or get tagged.
        if (live.Any && !dressed) Dress();
        if (dressed)
        {
            using (AttackFx.Scope _fx = AttackFx.Begin())
            {
                if (live.Fire > 0) Smoulder(live.Fire, dt);
                else if (smoulder != null) smoulder.Level = 0;
                if (live.Zap > 0) Crackle(live.Zap, dt);
                UpdateHalo(live.Holy, dt);
                UpdateReel(live.Reel, dt);
            }
        }
        Tint(in live);
    }

    void Dress()
    {
        dressed = true;
        if (gameObject.layer != 31) AttackFx.Tag(gameObject);
        middle = ModelKit.Pivot(transform, "Middle",
            mesh != null ? mesh.bounds.center : Vector3.up * 0.5f);
    }

    RopeFire Fire(string name, float scale, float girth = 0.5f)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.layer = gameObject.layer;
        // Typed from the baked mesh: a rope hung off a fixed fraction gets
        // swallowed by a tall or wide pose.
        float reach = mesh != null ? girth * Mathf.Max(mesh.bounds.extents.x, mesh.bounds.extents.y) : 0.3f;
        return go.AddComponent<RopeFire>().Ball(middle, reach, scale);
    }

    void Tint(in PhotoLook l)
    {
        // Spare and reprint silhouettes keep their own material; burning manages its own colours
        // in UpdateBurn.
        if (spare || IsReprint || state == State.Burn) return;
        int want = 0;
        Color c = PhotographerKit.Ghost;
        // want encodes effect family and tier, e.g. fire tier 3 gives 13; reel adds 5 when dimmed,
        // so the material is swapped only when that code changes.
        if (l.Fire > 0) { want = 10 + PhotoLooks.Tier(l.Fire); c = PhotoLooks.Negative(want - 10); }
        else if (l.Zap > 0) { want = 20 + PhotoLooks.Tier(l.Zap); c = PhotoLooks.Storm(want - 20); }
        else if (l.Holy > 0) { want = 30 + PhotoLooks.Tier(l.Holy); c = PhotoLooks.Icon(want - 30); }
        else if (l.Reel > 0) { want = 40 + PhotoLooks.Tier(l.Reel) + (reelDim ? 5 : 0); c = PhotoLooks.Sepia(PhotoLooks.Tier(l.Reel)) * (reelDim ? 0.78f : 1f); }
        // GlowMat is only called on a change, not every frame.
        if (want == shownTint) return;
        shownTint = want;
        body.sharedMaterial = Prims.GlowMat(c);
    }

    // ---- effect developers: every periodic effect is born right here, never at release ----

    void Smoulder(int level, float dt)
    {
        int tier = PhotoLooks.Tier(level);
        FireRopeLook rope = FireRopeLooks.For(level);

        if ((ember -= dt) <= 0f)
        {
            // Spark interval shrinks with tier, from about 0.5 s at tier 1 to 0.15 s at tier 5,
            // and halves in flight.
            ember = Mathf.Lerp(0.5f, 0.15f, (tier - 1) / 4f) * UnityEngine.Random.Range(0.7f, 1.3f)
                * (state == State.Fly ? 0.5f : 1f);
            Vector3 at = Middle + UnityEngine.Random.insideUnitSphere * Extent * 0.6f;
            if (UnityEngine.Random.value < 0.6f)
                Fx.Burst(FxKind.Puff, at, UnityEngine.Random.value < 0.5f ? rope.Crack : rope.Outer,
                    1, 0.9f, 0.04f + 0.01f * tier, 0.5f, 0.02f);
            else Fx.Burst(FxKind.Spark, at, rope.Crack, 1, BurnReach, 0.04f, FrameLife, 0.02f);
        }

        // Below tier 3 only sparks and puffs appear; the rope fire is created only from tier 3
        // upward.
        if (tier < 3)
        {
            if (smoulder != null) smoulder.Level = 0; // low tiers stop at sparks
            return;
        }
        if (smoulder == null) smoulder = Fire("Smoulder", HangFire);
        if (smoulder.Level != level) smoulder.Set(level, false);
    }

    void Crackle(int level, float dt)
    {
        if ((arcTimer -= dt) > 0f) return;
        int tier = PhotoLooks.Tier(level);
        bool flying = state == State.Fly;
        // Arc interval, hanging: about 0.55 s at tier 1 to 0.16 s at tier 5; flying: 0.12 s to
        // 0.04 s, each jittered by ±40%.
        arcTimer = Mathf.Lerp(flying ? 0.12f : 0.55f, flying ? 0.04f : 0.16f, (tier - 1) / 4f)
            * UnityEngine.Random.Range(0.6f, 1.4f);

        Vector3 a = Middle;
        float r = Extent;
        Color col = PhotoLooks.Arc(tier);
        float v = 0.02f + 0.006f * tier;

        // A random point on the photo itself.
        Vector3 home = a + UnityEngine.Random.insideUnitSphere * r * 0.5f;
        ZapArc.Play(home, a + UnityEngine.Random.onUnitSphere * (r + 0.08f * tier), col, 0.07f, v);

        if (flying)
        {
            Fx.Burst(FxKind.Spark, a, col, 1 + tier / 2, 2f, 0.05f, 0.15f, r * 0.5f);
            return;
        }
        // While hanging it can jump to a neighbour on the roll.
        if (tier >= 3 && UnityEngine.Random.value < 0.35f)
        {
            Silhouette near = NearestOnRoll(2.2f);
            if (near != null) ZapArc.Play(a, near.Middle, col, 0.1f, v);
        }
    }

    Silhouette NearestOnRoll(float within)
    {
        PhotographerKit kit = Player.Instance != null ? Player.Instance.Kit as PhotographerKit : null;
        if (kit == null) return null;
        Silhouette best = null;
        // Starts at the squared range so only silhouettes closer than within qualify; returns null
        // if none do.
        float bestSq = within * within;
        Vector3 p = transform.position;
        foreach (Silhouette s in kit.Film)
        {
            if (s == null || s == this) continue;
            float sq = (s.transform.position - p).sqrMagnitude;
            if (sq >= bestSq) continue;
            best = s; bestSq = sq;
        }
        return best;
    }

    void TouchLooks(Enemy e, int before)
    {
        if (!look.Any) return;
        using (AttackFx.Scope _fx = AttackFx.Begin())
        {
            if (look.Zap > 0)
            {
                int tier = PhotoLooks.Tier(look.Zap);
                Color c = PhotoLooks.Arc(tier);
                Fx.Burst(FxKind.Spark, e.Position, c, 4 + 2 * tier, 4f, 0.08f, 0.25f, 0.2f);
                ZapArc.Play(Middle, e.Position, c, 0.1f, 0.04f + 0.01f * tier);
            }
            if (look.Fire > 0) RopeFire.Burst(e.Position, look.Fire, 0.6f);
            if (look.Holy > 0) HolyTouch(e, before);
        }
    }

    /// <summary>A fired photo carrying fire burns out instead of fading.</summary>
    bool BurnAway()
    {
        if (look.Fire <= 0) return false;
        if (!dressed) Dress(); // the hanging look may not have started it yet
        // Leaving Fly makes Update skip movement, life and hits; UpdateLooks then runs only
        // UpdateBurn until it calls Vanish.
        state = State.Burn; // stops the flight update
        burnT = 0f; burnStep = -1;
        burnFrom = transform.position;
        if (burn == null) burn = Fire("Burn", BurnFire, 0.35f);
        burn.Set(look.Fire, true);
        if (smoulder != null) smoulder.Level = 0; // the burn takes over
        using (AttackFx.Scope _fx = AttackFx.Begin()) RopeFire.Burst(Middle, look.Fire, 0.7f);
        return true;
    }

    void UpdateBurn(float dt)
    {
        // burnT runs from 0 to 1 over BurnTime; it may pass 1 in a long frame, and k clamps it for
        // the shape while the unclamped value ends the burn.
        burnT += dt / BurnTime;
        float k = Mathf.Clamp01(burnT);
        // Ease-out: at k = 0.5 the photo has covered 75% of BurnReach, 1.2 of 1.6 units.
        float ease = 1f - (1f - k) * (1f - k); // quick at first, then slower to the end
        transform.position = burnFrom + dir * (BurnReach * ease);
        // 80% lateral over the first stage, straight seam at the end.
        float x = Mathf.Lerp(scale, BurnScale, Mathf.Clamp01(k / 0.35f));
        float flat = Mathf.Clamp01((k - 0.65f) / 0.35f);
        transform.localScale = new Vector3(x * (1f - 0.3f * flat), x * (1f - 0.85f * flat), x * 0.25f);

        int tier = PhotoLooks.Tier(look.Fire);
        FireRopeLook rope = FireRopeLooks.For(look.Fire);
        // Burn colour stages: glowing core until 22%, negative until 50%, charring until 75%, then
        // matte char.
        int step = k < 0.22f ? 0 : k < 0.5f ? 1 : k < 0.75f ? 2 : 3;
        if (step != burnStep)
        {
            burnStep = step;
            body.sharedMaterial = step switch
            {
                0 => Prims.GlowMat(rope.Core),
                1 => Prims.GlowMat(PhotoLooks.Negative(tier)),
                2 => Prims.GlowMat(Color.Lerp(PhotoLooks.Negative(tier), PhotoLooks.Char, 0.6f)),
                _ => Prims.Mat(PhotoLooks.Char),
            };
            if (step == 3 && burn != null) burn.Level = 0; // nothing left to lick
        }

        using (AttackFx.Scope _fx = AttackFx.Begin())
        {
            if (UnityEngine.Random.value < 0.5f)
                Fx.Burst(FxKind.Puff, Middle + UnityEngine.Random.insideUnitSphere * Extent * 0.7f,
                    UnityEngine.Random.value < 0.5f ? rope.Crack : rope.Outer, 1, 1.2f,
                    0.05f + 0.012f * tier, 0.45f, 0.03f);
            // Until the burn is complete only the single puff above runs; the debris, ash and
            // Vanish happen once, on the frame burnT reaches 1.
            if (burnT < 1f) return;
            Fx.Burst(FxKind.Debris, Middle, PhotoLooks.Char, 5 + tier, 2f, 0.07f, 0.6f, Extent * 0.5f);
            Fx.Burst(FxKind.Puff, Middle, PhotoLooks.Ash, 3, 0.7f, 0.25f, 0.8f, Extent * 0.4f);
            Fx.Burst(FxKind.Spark, Middle, rope.Crack, 4 + tier, 2.5f, 0.05f, 0.35f, Extent * 0.4f);
            if (burn != null) burn.Level = 0;
            // Cleared so Tint repaints should a kept negative bring this photo back as a reprint.
            shownTint = -1;
            Vanish();
        }
    }

    // ---- halo ----

    void UpdateHalo(int level, float dt)
    {
        bool flying = state == State.Fly;
        if (level <= 0 || mesh == null)
        {
            if (halo != null && halo.gameObject.activeSelf) halo.gameObject.SetActive(false);
            if (holyTrail != null && holyTrail.emitting) holyTrail.emitting = false;
            return;
        }

        int tier = PhotoLooks.Tier(level);
        Color hue = PhotoLooks.Halo(tier);
        if (halo == null)
        {
            halo = KitchenHalo.Ring(transform, "Halo", out haloRenderer);
            KitchenHalo.SetLayer(halo, gameObject.layer);
        }
        if (!halo.gameObject.activeSelf) halo.gameObject.SetActive(true);

        Vector3 sc = transform.localScale;
        // A zero scale would make the divisions below blow up; the ring is left as it was for this
        // frame.
        if (sc.x < 0.001f || sc.y < 0.001f || sc.z < 0.001f) return;

        Bounds b = mesh.bounds;
        float f = Time.time + radius * 7f; // each silhouette rides its own phase

        // Sized from the photo's real width, bobbing above its top.
        float arm = Mathf.Clamp(b.extents.x * sc.x, 0.08f, 0.6f) * (0.55f + 0.05f * tier);
        float rise = 0.08f + 0.03f * Mathf.Sin(f * 2.6f);
        halo.localPosition = new Vector3(b.center.x, b.max.y + rise / sc.y, b.center.z);
        halo.localRotation = Quaternion.Euler(8f * Mathf.Sin(f * 1.7f), 0f, 6f * Mathf.Cos(f * 1.3f));
        halo.localScale = new Vector3(arm / sc.x, arm / sc.y, arm / sc.z);
        KitchenHalo.Tint(haloRenderer, hue * (1.3f + 0.3f * tier), 0.95f);

        // In flight the halo's colour streams behind the silhouette.
        if (flying)
        {
            if (holyTrail == null)
            {
                holyTrail = KitchenHalo.Trail(transform);
                holyTrail.transform.localPosition = b.center;
                KitchenHalo.SetLayer(holyTrail.transform, gameObject.layer);
            }
            // The trail is configured only when it starts emitting; while it already emits the
            // settings are left alone.
            if (!holyTrail.emitting)
            {
                holyTrail.time = 0.14f + 0.05f * tier;
                holyTrail.widthMultiplier = 0.14f + 0.04f * tier;
                Color h = hue * (1.2f + 0.2f * tier);
                h.a = 0.8f;
                holyTrail.startColor = h;
                holyTrail.endColor = new Color(hue.r, hue.g, hue.b, 0f);
                holyTrail.Clear();
                holyTrail.emitting = true;
            }
        }
        else if (holyTrail != null && holyTrail.emitting) holyTrail.emitting = false;
        if ((holySparkle -= dt) > 0f) return;
        holySparkle = Mathf.Lerp(flying ? 0.12f : 0.6f, flying ? 0.04f : 0.2f, (tier - 1) / 4f)
            * UnityEngine.Random.Range(0.7f, 1.3f);
        Fx.Burst(FxKind.Spark, Middle + UnityEngine.Random.insideUnitSphere * Extent * 0.6f,
            Color.Lerp(hue, Color.white, 0.4f), 1, 0.5f, 0.05f + 0.012f * tier, 0.45f, 0.02f);
    }

    void HolyTouch(Enemy e, int before)
    {
        int tier = PhotoLooks.Tier(look.Holy);
        Color hue = PhotoLooks.Halo(tier);
        // Every touch lights.
        Fx.Burst(FxKind.Spark, e.Position, Color.Lerp(hue, Color.white, 0.3f),
            5 + 2 * tier, 3.5f, 0.09f, 0.35f, 0.2f);
        Fx.Ring(e.FeetPosition + Vector3.up * 0.08f, hue, 0.7f + 0.1f * tier, 14 + 2 * tier, 0.22f);
        // The column and the toll come on the first touch only.
        if (before > 0) return;
        if (tier >= 4) KitchenBeam.Play(e.FeetPosition, 0.5f + 0.1f * tier, 4f + tier, hue, 0.4f);
        Sfx.Play(SfxId.Ding, 0.05f + 0.01f * tier, 1.8f, 0.1f);
    }

    Vector3 Middle => body != null ? body.bounds.center : Position;
    float Extent => body != null
        ? Mathf.Max(0.15f, Mathf.Max(body.bounds.extents.x, body.bounds.extents.y)) : 0.3f;

    /// <summary>
    /// A point behind the silhouette and above its top, where a strike aimed
    /// at it comes down from.
    /// </summary>
    public Vector3 StrikeFrom
    {
        get
        {
            float top = body != null ? body.bounds.max.y : Position.y + 1f;
            Vector3 p = Position - dir * 0.8f;
            p.y = top + 0.9f;
            return p;
        }
    }

    /// <summary>
    /// The weapon's looks are frozen onto the photo at release; no weapon
    /// means a clean pocket.
    /// </summary>
    void ReleaseLooks(SayCheeseWeapon w)
    {
        look = w != null ? w.Look : default;
        ReleaseReel();
    }

    void DropLooks() => DropReel();

    // ---- The Reel: entrances, never a state machine ----

    static Material FrameMaterial
    {
        get
        {
            // Unlit keeps the frames readable and cheap.
            return frameMat != null ? frameMat : frameMat = Prims.UnlitMat(Color.white);
        }
    }

    /// <summary>Starts the ribbon of light behind a fired photo that carries
    /// the reel look.</summary>
    void ReleaseReel()
    {
        if (look.Reel <= 0) return;
        Transform child = transform.Find("Ghost Reel");
        if (child != null) KitchenHalo.SetLayer(child, gameObject.layer);
        if (ribbon == null)
        {
            ribbon = KitchenHalo.Trail(child != null ? child : transform);
            KitchenHalo.SetLayer(ribbon.transform, gameObject.layer);
        }
        int tier = PhotoLooks.Tier(look.Reel);
        ribbon.time = 0.1f + 0.04f * tier;
        ribbon.widthMultiplier = 0.09f + 0.02f * tier;
        Color c = PhotoLooks.FilmAmber * 1.4f;
        c.a = 0.9f;
        ribbon.startColor = c;
        ribbon.endColor = new Color(PhotoLooks.FilmDark.r, PhotoLooks.FilmDark.g, PhotoLooks.FilmDark.b, 0f);
        ribbon.Clear();
        ribbon.emitting = true;
        frameTimer = 0f;
    }

    void UpdateReel(int level, float dt)
    {
        AgeFrames(dt);

        bool flying = state == State.Fly;
        // Turning emission off lets the ribbon fade out on its own rather than cutting it.
        if (!flying && ribbon != null && ribbon.emitting) ribbon.emitting = false; // ribbons drain on their own

        if (level <= 0) { reelDim = false; return; }

        if (flying)
        {
            reelDim = false; // frames come off at a steady beat
            if ((frameTimer -= dt) > 0f) return;
            frameTimer = FrameEvery;
            DropFrame(PhotoLooks.Tier(level));
            return;
        }

        // While hanging the tint flickers dim now and then.
        if ((reelFlick -= dt) > 0f) return;
        reelFlick = UnityEngine.Random.Range(0.05f, 0.14f);
        reelDim = UnityEngine.Random.value < 0.35f;
    }

    /// <summary>
    /// Reuse a spent frame before growing the pool; at most <paramref name="tier"/>
    /// frames are alive at once, past that the oldest one is recycled.
    /// </summary>
    void DropFrame(int tier)
    {
        if (mesh == null) return;
        frames ??= new System.Collections.Generic.List<Frame>(5);

        Frame spare = null, cap = null;
        int alive = 0;
        foreach (Frame f in frames)
        {
            // Age of 1 or more means spent; the first spent frame is kept for reuse.
            if (f.Age >= 1f) { spare ??= f; continue; }
            alive++;
            if (cap == null || f.Age > cap.Age) cap = f;
        }

        // Once tier frames are alive the oldest live one is reused, otherwise a spent one; only
        // when neither exists is a new GameObject made.
        Frame frame = alive >= tier ? cap : spare;
        if (frame == null)
        {
            GameObject go = new GameObject("Frame");
            go.transform.SetParent(World.Root, false);
            go.layer = gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = FrameMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            frame = new Frame { T = go.transform, R = r };
            frames.Add(frame);
        }

        frame.T.SetPositionAndRotation(transform.position, transform.rotation);
        frame.T.localScale = transform.localScale;
        frame.Age = 0f;
        frame.Tier = tier;
        if (!frame.T.gameObject.activeSelf) frame.T.gameObject.SetActive(true);
        PaintFrame(frame);
    }

    void AgeFrames(float dt)
    {
        if (frames == null) return;
        foreach (Frame f in frames)
        {
            if (f.Age >= 1f) continue;
            f.Age += dt / FrameLife;
            // Spent frames are hidden, not destroyed, so DropFrame can reuse them; DropReel
            // destroys them with the photo.
            if (f.Age >= 1f) { f.T.gameObject.SetActive(false); continue; } // stays pooled
            PaintFrame(f);
        }
    }

    /// <summary>Warm at birth, fading out as it ages: light left, not damage.</summary>
    static void PaintFrame(Frame f)
    {
        // Alpha falls from 0.5 at birth to 0 at Age 1, e.g. about 0.2 at half life.
        KitchenHalo.Tint(f.R, PhotoLooks.Sepia(f.Tier), 0.5f * Mathf.Pow(1f - f.Age, 1.3f));
    }

    /// <summary>Photo gone: the reel goes with it, frames and all.</summary>
    void DropReel()
    {
        if (frames == null) return;
        foreach (Frame f in frames)
            if (f.T != null) UnityEngine.Object.Destroy(f.T.gameObject);
        frames.Clear();
    }

    /// <summary>One afterimage frame: a copy of the silhouette's mesh.</summary>
    sealed class Frame
    {
        public Transform T;
        public Renderer R;
        public int Tier;
        public float Age = 1f; // inactive until the first DropFrame
    }

    static void Reapply(Enemy e, int mask, float power)
    {
        // mask bits: 1 ignite, 2 charge, 4 cut, 8 bless; dead enemies and an empty mask get
        // nothing.
        if (mask == 0 || !e.IsAlive) return;
        if ((mask & 1) != 0) e.Ignite(power, 3f);
        if ((mask & 2) != 0) e.Charge(power, 4f);
        if ((mask & 4) != 0) e.Cut(power, 1);
        if ((mask & 8) != 0) e.Bless(power, 4f);
    }

    public static Silhouette Take(Enemy e)
    {
        GameObject go = new GameObject("Silhouette");
        go.transform.SetParent(World.Root, false);
        Silhouette s = go.AddComponent<Silhouette>();
        s.mesh = new Mesh { name = "Silhouette" };
        // Bake the photographed pose into the silhouette's own mesh.
        e.Skin.BakeMesh(s.mesh, true);
        s.filter = go.AddComponent<MeshFilter>();
        s.filter.sharedMesh = s.mesh;
        s.body = go.AddComponent<MeshRenderer>();
        s.body.sharedMaterial = Prims.GlowMat(PhotographerKit.Ghost);
        s.body.shadowCastingMode = ShadowCastingMode.Off;
        Transform m = e.Skin.transform;
        go.transform.SetPositionAndRotation(m.position, m.rotation);
        s.start = m.position;
        s.radius = e.Radius;
        s.state = State.Develop;
        s.CapturedMask = e.StatusMask;
        // The delegate is cached once so AreaHits.ForEach does not allocate a new one every frame.
        s.onTouch = s.Touch;
        Fx.Burst(FxKind.Spark, e.Position, PhotographerKit.Flash, 6, 3f, 0.2f, 0.3f, 0.1f);
        return s;
    }

    /// <summary>The frames and the baked mesh die with the GameObject.</summary>
    void OnDestroy() { DropLooks(); if (mesh != null) UnityEngine.Object.Destroy(mesh); }

    /// <summary>
    /// Eases into its slot beside the photographer, shrinking and turning to
    /// face the camera; it counts as hanging once it has developed.
    /// </summary>
    public void Hang(Vector3 slot, float dt)
    {
        if (state == State.Fly) return;
        if (state == State.Develop)
        {
            // Developing takes 0.4 s (dt × 2.5 up to 1).
            t += dt * 2.5f;
            if (t >= 1f) state = State.Hang;
        }
        scale = Mathf.MoveTowards(scale, 0.35f, dt * 2f);
        // Frame-rate independent smoothing: slow follow while developing, snappier once hung.
        transform.position = Vector3.Lerp(transform.position, slot,
            1f - Mathf.Exp(-(state == State.Develop ? 3f : 8f) * dt));

        // Watch the camera rather than hold a target: cheaper, and nothing to
        // go stale.
        Camera cam = Camera.main;
        if (cam != null)
        {
            Vector3 d = transform.position - cam.transform.position;
            d.y = 0f;
            // A camera almost straight overhead gives no usable flat direction, so the rotation is
            // held.
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(-d), 1f - Mathf.Exp(-5f * dt));
        }

        transform.localScale = new Vector3(scale, scale, scale * 0.2f);
    }

    /// <summary>
    /// Launch from <paramref name="from"/>, the camera's shot origin.
    /// </summary>
    /// <param name="shootOnly">
    /// Resolve at once instead of flying: the captured statuses go to the
    /// nearest enemy ahead, then the photo burns away or vanishes.
    /// </param>
    public void Release(SayCheeseWeapon weapon, Vector3 from, Vector3 direction, bool shootOnly = false)
    {
        this.weapon = weapon;
        state = State.Fly;
        dir = direction.normalized;
        // Out from just under the shot origin.
        transform.position = from + Vector3.down * 0.6f;
        transform.rotation = Quaternion.LookRotation(dir);
        speed = 22f;
        life = 1.1f;
        // Uses the weapon directly, so Release needs a non-null weapon even though ReleaseLooks
        // accepts null.
        pierce = weapon.GhostPierce;
        hit.Clear();
        ReleaseLooks(weapon);

        if (!shootOnly)
            return;

        // Out ahead there's something to drag it onto.
        Enemy e = AreaHits.Nearest(from + dir * 4f, 4f);
        if (e != null) Reapply(e, CapturedMask, weapon.GhostDamage * Power);

        // A shoot-only release never flies: fire photos burn away, others vanish at once, and a
        // kept negative can still bring it back.
        if (!BurnAway()) Vanish();
    }

    void Touch(Enemy e)
    {
        // The pierce check comes before the set insert, so a spent photo records nobody;
        // HashSet.Add returning false keeps an enemy overlapping for several frames from being hit
        // twice.
        if (pierce <= 0 || !hit.Add(e)) return;
        pierce--;
        SayCheeseWeapon w = weapon;
        float dmg = w.PlayerStats.RollDamage(w.GhostDamage * Power, out bool crit);
        using (Attunement.Begin(CarrierType.Echo))
            EquipmentCombat.Deal(e, dmg, crit, dir * 6f, EquipmentDamage.Signature, this);
        // Statuses are reapplied at the rolled damage, crits included, not at the base ghost
        // damage.
        Reapply(e, CapturedMask, dmg);
        Fx.Burst(FxKind.Spark, e.Position, PhotographerKit.Ghost, 6, 4f, 0.2f, 0.3f, 0.1f);
        // hit.Count - 1 is how many enemies this flight touched before this one, so 0 marks the
        // first touch; HolyTouch keys its column and chime on that.
        TouchLooks(e, hit.Count - 1);
        GhostHit?.Invoke(this, e, dmg, crit, hit.Count - 1);
        PhotographerKit k = Player.Instance != null ? Player.Instance.Kit as PhotographerKit : null;
        if (k != null && k.DoubleExposure)
        {
            w.Flash(e.Position - dir * 1.5f, dir, 3.5f, 50f, w.FlashDamage * 0.6f * Power, true);
            k.Pop(0.5f);
        }
    }

    void Update()
    {
        UpdateLooks(Time.deltaTime);

        if (state != State.Fly) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        life -= dt;
        // A destroyed weapon ends the flight, since Touch needs its damage and stats.
        if (life <= 0f || weapon == null) { if (!BurnAway()) Vanish(); return; }

        scale = Mathf.MoveTowards(scale, 1f, dt * 5f);
        // Depth follows scale on top of it, so the photo fattens from a flat card (0.2 deep) to
        // full depth as it reaches full size: at scale 0.35 the depth is about 0.52 × 0.35 ≈ 0.18.
        transform.localScale = new Vector3(scale, scale, Mathf.Lerp(0.2f, 1f, scale) * scale);

        Vector3 next = transform.position + dir * speed * dt;
        // Hugs the ground at up to 6 units per second instead of snapping to it.
        if (World.TryGround(next, next.y + 1f, out float gy))
            next.y = Mathf.MoveTowards(next.y, gy, 6f * dt);
        transform.position = next;

        if (Time.frameCount % 2 == 0)
            Fx.Burst(FxKind.Puff, next + Vector3.up * 0.5f, new Color(0.8f, 0.88f, 1f, 0.4f), 1, 0.3f, 0.5f, 0.3f, 0.3f);

        AreaHits.ForEach(next + Vector3.up * 0.5f, radius + 0.4f, onTouch, false);
        // Once pierce is used up the photo burns away or disappears that same frame.
        if (pierce <= 0 && !BurnAway()) Vanish();
    }

    void Vanish()
    {
        Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.5f, PhotographerKit.Ghost, 8, 2f, 0.4f, 0.5f, 0.1f);

        // A kept negative brings the silhouette back once, as a reprint.
        PhotographerKit kit = spare && Player.Instance != null ? Player.Instance.Kit as PhotographerKit : null;
        if (kit != null)
        {
            // The negative is spent before reloading, so a reprint that vanishes again is
            // destroyed; KeepNegative also refuses a reprint, which keeps the comeback to one.
            spare = false;
            IsReprint = true;
            // Back to Develop with t reset, so Hang eases it in slowly again and Update stops
            // treating it as a flight.
            state = State.Develop;
            t = 0f;   // works its way back into the row
            body.sharedMaterial = Prims.GlowMat(PhotographerKit.Reprint);
            kit.Reload(this);
            return;
        }
        Destroy(gameObject);
    }

}
