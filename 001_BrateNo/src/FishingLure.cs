using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The thrown half of Bait and Switch: a bobber that flies out, soaks, then yanks
    /// everything it caught back to the player in one scripted wave.
    /// One lure per weapon; recast replaces it.
    /// </summary>
    public partial class FishingLure : Lure
    {
        /// <summary>
        /// Idle means the GameObject is inactive and Update does nothing.
        /// </summary>
        private enum Phase { Idle, Flying, Soaking, Reeling }

        public const float CrowdRadius = 3f;

        /// <summary>
        /// One cached delegate, so the soak tick allocates none.
        /// </summary>
        private static readonly System.Action<Enemy> Soak = e => e.AddWet(4f);

        private BaitAndSwitchWeapon weapon;
        private Transform tip;
        private Transform bobber;
        private Transform hook;
        private LineRenderer line;
        private Phase phase = Phase.Idle;
        private Vector3 from, to;
        private float t, soak;
        private float countTimer, zapTimer, sharkTimer, dip;
        private int crowdAtReel;

        public bool Busy => phase != Phase.Idle;
        public bool IsReeling => phase == Phase.Reeling;
        public bool IsSoaking => phase == Phase.Soaking;

        /// <summary>
        /// Fish counted around the soaking lure at its last tick; frozen as the reel's crowd
        /// when the reel starts.
        /// </summary>
        public int Gathered { get; private set; }

        /// <summary>Where the lure flies from and hangs in hand while held. Set by Cast.</summary>
        public Vector3 RodTip => tip != null ? tip.position : transform.position;

        /// <summary>
        /// Build the reel. Called once by the weapon when it spawns its lure.
        /// </summary>
        public static FishingLure Create(BaitAndSwitchWeapon weapon)
        {
            var go = new GameObject("Fishing Lure");
            go.transform.SetParent(World.Root, false);
            go.SetActive(false);
            var f = go.AddComponent<FishingLure>();
            f.weapon = weapon;

            f.bobber = BuildBobber(go.transform);

            var hookColour = new Color(0.8f, 0.82f, 0.86f);
            f.hook = ModelKit.Pivot(go.transform, "Hook", Vector3.zero, Vector3.zero);
            ModelKit.MeshPart(f.hook, ModelKit.Torus, hookColour,
                Vector3.zero, new Vector3(0.45f, 1.2f, 0.45f), new Vector3(0f, 0f, 90f), false, "Big Hook");
            ModelKit.Part(f.hook, PrimitiveType.Cube, hookColour,
                new Vector3(0f, 0.25f, 0.2f), new Vector3(0.05f, 0.2f, 0.05f), new Vector3(-30f, 0f, 0f), false, "Barb");
            f.hook.gameObject.SetActive(false);

            f.line = go.AddComponent<LineRenderer>();
            f.line.useWorldSpace = true;
            f.line.positionCount = 8;
            f.line.widthMultiplier = 0.025f;
            f.line.sharedMaterial = Prims.UnlitMat(new Color(0.85f, 0.95f, 0.95f));
            f.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            f.phase = Phase.Idle;
            return f;
        }

        /// <summary>The small bobbing float the lure floats as.</summary>
        public static Transform BuildBobber(Transform parent)
        {
            var bobber = ModelKit.Pivot(parent, "Bobber", Vector3.zero, Vector3.zero);
            ModelKit.Part(bobber, PrimitiveType.Sphere, new Color(0.95f, 0.15f, 0.15f),
                new Vector3(0f, 0.12f, 0f), new Vector3(0.24f, 0.16f, 0.24f), default, false, "Bobber Top");
            ModelKit.Part(bobber, PrimitiveType.Sphere, Color.white,
                new Vector3(0f, 0.04f, 0f), new Vector3(0.24f, 0.14f, 0.24f), default, false, "Bobber Bottom");
            ModelKit.Part(bobber, PrimitiveType.Cylinder, Color.white,
                new Vector3(0f, 0.24f, 0f), new Vector3(0.03f, 0.06f, 0.03f), default, false, "Stem");
            ModelKit.Part(bobber, PrimitiveType.Sphere, NightFishermanKit.Teal,
                new Vector3(0f, -0.1f, 0f), Vector3.one * 0.12f, default, true, "Lure Glow");
            return bobber;
        }

        /// <summary>Fly from the rod tip and splash down at the landing point.</summary>
        /// <param name="rodTip">The rod tip; the lure waits there while held and spools off it
        /// once released, turning with it.</param>
        /// <param name="hold">Pocket-Cast countdown in seconds (0 = cast now): the lure hangs
        /// in hand, flying only once the countdown runs out.</param>
        public void Cast(Transform rodTip, Vector3 landing, float hold = 0f)
        {
            tip = rodTip;
            from = rodTip.position;
            to = landing;
            t = 0f;
            this.hold = hold;
            released = false;
            phase = Phase.Flying;
            Gathered = 0;
            // These flags are per cast: each new cast may wet and steam again.
            Steamed = WetSpent = false;
            reeled.Clear();

            transform.position = from;
            bobber.localPosition = Vector3.zero;
            // The attraction radius stays zero until landing, so a lure in flight draws no fish.
            dip = 0f; radius = 0f;
            hitRadius = 0.6f;
            hook.gameObject.SetActive(false);
            gameObject.SetActive(true);
        }

        /// <summary>Someone whacked the lure: bob under.</summary>
        public override void TakeHit(float damage)
        {
            dip = 1f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame (dt 0) leaves every timer untouched.
            if (dt <= 0f || phase == Phase.Idle) return;

            // A lure whose weapon or rod is gone has nothing to fly to or reel back to, so it
            // ends.
            if (weapon == null || tip == null)
            {
                End();
                return;
            }

            switch (phase)
            {
                case Phase.Flying:
                    // a carried lure (Pocket Cast countdown) waits at the tip
                    if (Held(dt)) break;
                    // eased arc from the rod tip out to the landing spot
                    t += dt / 0.45f;
                    // A parabola with peak 2.2 at mid-flight: 4 × 0.5 × 0.5 = 1.
                    transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t))
                                       + Vector3.up * 2.2f * 4f * Mathf.Clamp01(t) * (1f - Mathf.Clamp01(t));
                    if (t >= 1f)
                    {
                        transform.position = to;
                        phase = Phase.Soaking;
                        soak = weapon.SoakTime;
                        radius = weapon.Attraction;
                        Fx.Burst(FxKind.Debris, to + Vector3.up * 0.2f, NightFishermanKit.Water, 10, 3f, 0.06f, 0.5f, 0.1f);
                        Fx.Ring(to + Vector3.up * 0.05f, NightFishermanKit.Teal, 1.5f, 16, 0.3f);
                        Sfx.Play(SfxId.Splash, 0.35f, 1.4f);
                        Landed();
                    }
                    break;

                case Phase.Soaking:
                    soak -= dt;
                    dip = Mathf.MoveTowards(dip, 0f, dt * 3f);
                    bobber.localPosition = new Vector3(0f, Mathf.Sin(Time.time * 4f) * 0.04f - dip * 0.12f, 0f);

                    countTimer -= dt;
                    if (countTimer <= 0f)
                    {
                        // Rearm is passed the overshoot, so the 0.25 s count cadence keeps steady
                        // under frame-rate jitter.
                        countTimer = Weapon.Rearm(countTimer, 0.25f, dt);
                        // once the wet is spent, fish are only counted
                        Gathered = WetSpent
                            ? AreaHits.ForEach(transform.position, 3f, _ => { }, false)
                            : AreaHits.ForEach(transform.position, 3f, Soak, false);
                        if (Random.value < 0.4f)
                            Fx.Ring(transform.position + Vector3.up * 0.05f, NightFishermanKit.Teal, 0.8f, 12, 0.2f);
                    }
                    if (weapon.LiveWire) LiveWire(dt);
                    // Sharks only come while at least 5 fish were counted at the last tick.
                    if (weapon.Frenzy && Gathered >= 5) Frenzy(dt);

                    if (soak <= 0f)
                        StartReel();
                    break;

                case Phase.Reeling:
                    // retrieve in a straight line back to the rod tip
                    Vector3 back = tip.position + Vector3.down * 0.6f;
                    Vector3 at = transform.position;
                    Vector3 dir = back - at; dir.y = 0f;
                    const float speed = 16f;
                    // Also ends when a single step would pass the end point.
                    if (dir.magnitude <= speed * dt + 0.6f)
                    {
                        End();
                        return;
                    }
                    at += dir.normalized * speed * dt;
                    if (World.TryGround(at, at.y + 1f, out float grY))
                        at.y = Mathf.MoveTowards(at.y, grY + 0.3f, 8f * dt);
                    transform.position = at;
                    hook.position = at - dir.normalized * 0.4f + Vector3.up * 0.3f;
                    hook.rotation = Quaternion.LookRotation(-dir.normalized)
                                  * Quaternion.Euler(0f, 0f, Time.time * 600f);

                    // Copied into locals so the hit lambda uses this frame's weapon and frozen
                    // crowd.
                    var weaponRef = weapon;
                    int crowd = crowdAtReel;
                    // a fish already hooked this reel is never struck again if the line dips back
                    AreaHits.ForEach(at, weapon.HookRadius, e =>
                    {
                        if (!reeled.Add(e)) return;
                        weaponRef.ReelHit(e, dir.normalized, crowd);
                        Fx.Burst(FxKind.Debris, e.Position, NightFishermanKit.Water, 4, 3f, 0.06f, 0.4f, 0.1f);
                        HitLooks(e, dir.normalized);
                        if (!e.IsAlive && (EquipmentCombat.Inventory?.Trigger(EquipmentId.ChumTin, 2f) ?? false))
                            ChumTin.Drop(e.FeetPosition);
                    }, false);
                    ReelLooks(dt, at, dir.normalized);
                    break;
            }

            // ----- line + hook -----
            Vector3 a = tip.position;
            // The line meets the bobber 0.25 above its root, near the stem.
            Vector3 b = bobber.position + Vector3.up * 0.25f;
            // The line is slack while soaking, looser in flight and nearly taut while reeling.
            float sag = phase == Phase.Reeling ? 0.1f : (phase == Phase.Flying ? 0.4f : 0.8f);
            for (int i = 0; i < 8; i++)
            {
                // Eight points from tip to bobber; the sag peaks at the middle through sin(πu).
                float u = i / 7f;
                line.SetPosition(i, Vector3.Lerp(a, b, u) + Vector3.down * Mathf.Sin(u * Mathf.PI) * sag);
            }
            UpdateLooks(dt);
        }

        private void StartReel()
        {
            phase = Phase.Reeling;
            // frozen now: a fish stepping in or out after the yank changes nothing
            crowdAtReel = Gathered;
            // The reeling lure stops attracting fish.
            radius = 0f;
            hook.gameObject.SetActive(true);
            weapon.RaiseReelStarted(this);
            Sfx.Play(SfxId.Reel, 0.5f, 1f);
            // 8 or more fish counted on the yank show the popup.
            if (crowdAtReel >= 8)
                DamagePopups.Spawn(transform.position + Vector3.up * 1.5f, "BIG ONE!", NightFishermanKit.Teal, 1.3f);
        }

        /// <summary>The Live Wire rope: a crackling arc along the cast, re-zapping the whole
        /// stretch of water between the rod and the bobber several times a second.</summary>
        private void LiveWire(float dt)
        {
            zapTimer -= dt;
            if (zapTimer > 0f) return;
            // Fires every 0.4 s while soaking.
            zapTimer = Weapon.Rearm(zapTimer, 0.4f, dt);

            Vector3 a = tip.position, b = transform.position;
            Vector3 mid = (a + b) * 0.5f;
            float half = Vector3.Distance(a, b) * 0.5f;
            var w = weapon;
            int hits = 0;
            // any fish close to the cast between angler and bobber
            AreaHits.ForEach(mid, half + 0.8f, e =>
            {
                Vector3 seg = b - a, off = e.Position - a;
                seg.y = 0f; off.y = 0f;
                // Projects each fish onto the horizontal rod-to-bobber segment, clamped to its
                // ends. A near-zero segment measures from the tip.
                float along = seg.sqrMagnitude > 0.01f
                    ? Mathf.Clamp01(Vector3.Dot(off, seg) / seg.sqrMagnitude) : 0f;
                // Fish more than 1.2 from the line are skipped.
                if ((off - seg * along).sqrMagnitude > 1.2f * 1.2f) return;
                float dmg = w.PlayerStats.RollDamage(w.ZapDamage, out bool crit);
                using (ElementContext.Saved _ = Attunement.Begin(CarrierType.Signature))
                    EquipmentCombat.Deal(e, dmg, crit, Vector3.zero, EquipmentDamage.Other, this);
                // A charge is only added to fish that survive the hit.
                if (w.LiveWireCharges && e.IsAlive) e.Charge(dmg, 4f);
                hits++;
            }, false);

            ZapArc.Play(a, b + Vector3.up * 0.3f, new Color(0.6f, 1f, 0.95f), 0.25f, 0.05f);
            if (hits > 0) Sfx.Play(SfxId.Zap, 0.2f, 1.3f);
        }

        /// <summary>Frenzy rope: a crowded reel splits off one spectral shark at a time
        /// to nip a grounded fish near the pond.</summary>
        private void Frenzy(float dt)
        {
            sharkTimer -= dt;
            if (sharkTimer > 0f) return;
            // At most one shark every 0.8 s.
            sharkTimer = Weapon.Rearm(sharkTimer, 0.8f, dt);

            Enemy target = AreaHits.Nearest(
                transform.position + Random.insideUnitSphere * 2f, 3.5f, e => !e.Definition.flying);
            if (target == null) return;
            SpectralShark.Strike(target, weapon.SharkDamage, weapon.PlayerStats);
        }

        /// <summary>A region sweep took this pond back — drop any reel in flight with no bites.</summary>
        public void CancelForRegion() => End();

        private void End()
        {
            // Gathered resets, so an ended lure reports no crowd.
            phase = Phase.Idle;
            radius = 0f;
            Gathered = 0;
            hook.gameObject.SetActive(false);
            gameObject.SetActive(false);
        }
    }
}
