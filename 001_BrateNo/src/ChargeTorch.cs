/*
 * Places and runs charge torches. A static scatter step picks floor sites that are clear of the
 * player start, gates, liquids and cramped ground. It packs those sites into small clusters and
 * creates each torch with a luck-weighted rarity. Each torch checks the player every frame:
 * standing inside its stone ring builds charge, stepping out drains it, and a full charge ignites
 * the torch. Ignition grants draft charges and queues three rarity-scaled stat boons from
 * TorchBoons. Enabled torches register in a shared static list, which LitCount, the ignition title
 * and TorchHud all read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public sealed class ChargeTorch : MonoBehaviour
    {
        public const int   PerMap      = 16;
        /// <summary>
        /// Serves as the radius of the stone ring and flame ring, and also as the horizontal
        /// trigger distance for charging.
        /// </summary>
        public const float Radius      = 12.2f;
        /// <summary>
        /// Serves as the top of the vertical band in which the player still charges, and as the
        /// pillar height; the flame sits at Height - 0.55.
        /// </summary>
        public const float Height      = 12.2f;
        /// <summary>
        /// Seconds of standing in the ring needed to ignite; Charge01 is measured against this.
        /// </summary>
        public const float ChargeTime  = 7.5f;
        /// <summary>
        /// Charge lost per second while off the ring: three seconds of charge takes five seconds to
        /// drain away.
        /// </summary>
        const float Drain    = 0.6f;
        /// <summary>
        /// Number of flame props placed around the ring when the torch is revealed; the ring array
        /// is sized by it.
        /// </summary>
        const int   RingFlames = 80;

        /// <summary>
        /// Horizontal distance at which the torch counts as discovered; the player must also be
        /// within 14 units vertically.
        /// </summary>
        const float SightRange   = 70f;
        /// <summary>
        /// Cluster partners must sit between ClusterMin and ClusterMax from the cluster's anchor
        /// site.
        /// </summary>
        const float ClusterMin   = 28f;
        const float ClusterMax   = 42f;
        /// <summary>
        /// Only used by LargestCluster, to decide which torches count as linked in the log line.
        /// </summary>
        const float ClusterLink  = 46f;
        const float GroupGap     = 50f;   // clearance between clusters
        /// <summary>
        /// Floor sites closer than this to the player start are never used.
        /// </summary>
        const float StartClear   = 45f;

        /// <summary>
        /// Filled by OnEnable and emptied by OnDisable, so it holds only enabled torches;
        /// ResetStatics clears it so stale entries do not carry over between play sessions when
        /// domain reload is off.
        /// </summary>
        public static readonly List<ChargeTorch> All = new List<ChargeTorch>();

        public Rarity Rarity  { get; private set; }
        public bool   Lit     { get; private set; }
        public bool   Discovered { get; private set; }
        public bool   Revealed   { get; private set; }
        public bool   Charging   { get; private set; }

        /// <summary>
        /// Fraction of ChargeTime built up; for example, a charge of 3.75 reads 0.5.
        /// </summary>
        public float Charge01 => Mathf.Clamp01(charge / ChargeTime);
        public Color Fire     => FireColor(Rarity);

        public static int LitCount
        {
            // Linear scan that skips destroyed entries.
            get { int n = 0; foreach (var c in All) if (c != null && c.Lit) n++; return n; }
        }

        /// <summary>
        /// Common, and any value not listed, falls through to orange.
        /// </summary>
        public static Color FireColor(Rarity r) => r switch
        {
            Rarity.Rare      => new Color(0.30f, 0.60f, 1f),
            Rarity.Epic      => new Color(0.72f, 0.32f, 1f),
            Rarity.Legendary => new Color(1f, 0.88f, 0.25f),
            _                => new Color(1f, 0.5f, 0.12f),
        };

        /// <summary>
        /// Upper-cased enum name, used in popups, HUD lines and boon labels.
        /// </summary>
        public static string RarityName(Rarity r) => r.ToString().ToUpperInvariant();

        /// <summary>
        /// charge is in seconds; ringFade counts down the ring's fade after ignition; nextSpark is
        /// the Time.time of the next ring spark.
        /// </summary>
        float charge, ringFade, nextSpark;
        float yaw;
        Transform ringRoot, flame;
        /// <summary>
        /// Stays all null until Reveal fills it, which is why every loop over it skips nulls.
        /// </summary>
        readonly Transform[] ring = new Transform[RingFlames];
        Light ringLight, flameLight;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Rarity and yaw must be set before Build, because Build faces the props by yaw and
        /// colours the lights with Fire, which depends on Rarity.
        /// </summary>
        public static ChargeTorch Create(Transform parent, Vector3 ground, Rarity rarity, float yaw)
        {
            var go = new GameObject($"Charge Torch ({rarity})");
            go.transform.SetParent(parent, false);
            // Parenting with worldPositionStays false and then setting position keeps ground as a
            // world position.
            go.transform.position = ground;
            var t = go.AddComponent<ChargeTorch>();
            t.Rarity = rarity;
            t.yaw = yaw;
            t.Build();
            return t;
        }

        void Build()
        {
            var c = transform.position;
            // The post is placed at the torch base with the torch's facing.
            VoxelProps.Place(transform, VoxelProps.ChargeTorchPost(), c, yaw, 1f, true, default, "Torch");
            // the ring's stone arcs rise and fall with the ground under them, so step up slopes
            // and dip into gullies instead of hanging over a floating disc
            const int Stones = 24;
            for (int i = 0; i < Stones; i++)
            {
                // The angle is in degrees: 24 stones give 15 degree steps, offset by the torch's
                // yaw.
                float a = yaw + i * 360f / Stones;
                var  dir = Quaternion.Euler(0f, a, 0f) * Vector3.right;
                var outer = c + dir * Radius;
                // Probes for ground from 2.5 above the base. The hit is only accepted within 3
                // units of the base height; otherwise the arc stays level with the base.
                float y = World.TryGround(outer, c.y + 2.5f, out var g) && Mathf.Abs(g - c.y) < 3f ? g : c.y;
                // Each arc is placed at the torch centre, raised to the sampled height and turned
                // to angle a.
                VoxelProps.Place(transform, VoxelProps.TorchRingArc(), new Vector3(c.x, y + 0.02f, c.z), a, 1f, false, default, "Ring Stones");
            }

            ringRoot = new GameObject("Ring of Fire").transform;
            ringRoot.SetParent(transform, false);
            // Both lights start disabled at zero intensity; ShowRing enables the ring light and
            // Ignite enables the torch light.
            ringLight = VoxelProps.AddLight(transform, new Vector3(0f, 0.8f, 0f), Fire, Radius * 3f, 0f);
            ringLight.name  = "Ring Light";
            ringLight.enabled = false;
            flameLight = VoxelProps.AddLight(transform, new Vector3(0f, 12.55f, 0f), Fire, 40f, 0f);
            flameLight.name = "Torch Light";
            flameLight.enabled = false;
        }

        /// <summary>
        /// Runs once, the first time the player steps into the ring. It builds the 80 ring flames,
        /// hidden until ShowRing activates them.
        /// </summary>
        void Reveal()
        {
            Revealed = true;
            var c = transform.position;
            for (int i = 0; i < RingFlames; i++)
            {
                // Radians here, unlike the degree angles in Build; 80 flames sit 4.5 degrees
                // apart.
                float a = i * Mathf.PI * 2f / RingFlames;
                var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                // Uses the same 3-unit tolerance as the stones, so flames follow the same ground
                // the arcs do.
                if (World.TryGround(p, c.y + 2.5f, out var ground) && Mathf.Abs(ground - c.y) < 3f) p.y = ground;
                var f = VoxelProps.Place(ringRoot, VoxelProps.TorchFire((int)Rarity, tuft: true), p, Random.Range(0f, 360f), 1f, false, default, "Flame");
                f.gameObject.SetActive(false);
                ring[i] = f;
            }
            Sfx.Play(SfxId.FireballLaunch, 0.35f, 1.6f);
            DamagePopups.Spawn(c + Vector3.up * 13f, $"{RarityName(Rarity)} TORCH", Fire, 1.4f);
        }

        /// <summary>
        /// Runs the discovery check first, so lit torches still get discovered. A lit torch then
        /// only burns; an unlit one charges or drains.
        /// </summary>
        void Update()
        {
            var player = Player.Instance;
            float dt = Time.deltaTime;
            // A zero delta time, as when the game is paused, freezes charging and draining.
            if (player == null || dt <= 0f) return;

            var between = player.Position - transform.position;
            // Squared horizontal distance, compared against squared ranges to avoid a square root.
            var horiz   = between.x * between.x + between.z * between.z;
            if (!Discovered && horiz < SightRange * SightRange && Mathf.Abs(between.y) < 14f) Discovered = true;

            // A lit torch never returns to charging.
            if (Lit) { Burn(dt); return; }

            // Charges while you stand on the ring of stones, even with no ground under your feet.
            bool stepping = horiz <= Radius * Radius
                            && between.y > -2.5f && between.y <= Height
                            && !player.Health.IsDead;
            // Revealed stays true afterwards, so the flame ring is built only once.
            if (stepping && !Revealed) Reveal();
            // The charge sound plays only on the frame the player enters the ring.
            if (stepping && !Charging) Sfx.Play(SfxId.Charge, 0.4f, 0.8f);
            Charging = stepping;
            // Standing 4 seconds gives 4; leaving for 2 seconds drops it to 4 - 1.2 = 2.8, and it
            // never goes below 0.
            charge = stepping ? charge + dt : Mathf.Max(0f, charge - Drain * dt);

            ShowRing();
            // Ignite pins charge to ChargeTime and sets Lit, so this fires once.
            if (charge >= ChargeTime) Ignite();
        }

        void ShowRing()
        {
            if (!Revealed) return;
            // With no charge at all, every flame is hidden.
            bool any = charge > 0f;
            // Flames with an index below lit burn large, the rest stay small embers. Charge01 0.5
            // lights 40; any charge above zero lights at least one, since 0.01 * 80 rounds up to
            // 1.
            int  lit = Mathf.CeilToInt(Charge01 * RingFlames);
            float t = Time.time;
            for (int i = 0; i < RingFlames; i++)
            {
                var f = ring[i];
                if (f == null) continue;
                if (f.gameObject.activeSelf != any) f.gameObject.SetActive(any);
                if (!any) continue;
                // The per-index phase offset keeps neighbouring flames from pulsing in step.
                float flick = Mathf.Sin(t * 9f + i * 1.7f);
                f.localScale = Vector3.one * (i < lit ? 0.95f + 0.20f * flick + 0.30f * Charge01 : 0.4f + 0.08f * flick);
            }
            ringLight.enabled = charge > 0f;
            // The ring light brightens from 0.8 to 3.0 as charge fills.
            ringLight.intensity = Mathf.Lerp(0.8f, 3.0f, Charge01);

            // Sparks come every 0.18 seconds, and only while the player is actually standing in
            // the ring, not while it drains.
            if (Charging && t >= nextSpark)
            {
                nextSpark = t + 0.18f;
                float a = Random.value * Mathf.PI * 2f;
                Fx.Burst(FxKind.Spark, transform.position + new Vector3(Mathf.Cos(a) * Radius, 0.4f, Mathf.Sin(a) * Radius), Fire, 5, 2.5f, 0.12f, Drain, 0.1f);
            }
        }

        /// <summary>Lights the torch right away, no flourish.</summary>
        public void FastForwardLight()
        {
            // Does nothing if the torch is already lit.
            if (Lit) return;
            // Marks the torch revealed without calling Reveal, so no ring flames are built; Burn
            // and ShowRing already skip null entries.
            Discovered = Revealed = true;
            Ignite(quiet: true);
        }

        void Ignite() => Ignite(quiet: false);

        /// <summary>
        /// Sets the lit state and builds the top flame, light and embers. Quiet ignition stops
        /// there.
        /// </summary>
        void Ignite(bool quiet)
        {
            Lit = true;
            Charging = false;
            // Pinned to full so Charge01 reads 1 from now on.
            charge = ChargeTime;
            // Burn counts this 1.5 seconds down to fade the ring out.
            ringFade = 1.5f;
            var top = transform.position + Vector3.up * (Height - 0.55f);
            flame = VoxelProps.Place(transform, VoxelProps.TorchFire((int)Rarity, false), top, yaw, 2.6f, false, default, "Torch Fire");
            flameLight.enabled = true;
            flameLight.intensity = 3.4f;
            flameLight.gameObject.AddComponent<Flicker>().amount = 0.22f;
            // Registers the torch light with the stage's LevelLights, if both exist.
            StageDirector.Current?.GetComponent<LevelLights>()?.Collect(flameLight.transform);
            var em = Particles.Embers(transform, Vector3.up * (Height + 0.25f), 1.3f).main;
            em.startColor = new ParticleSystem.MinMaxGradient(Fire, Color.Lerp(Fire, Color.white, 0.5f));
            // A quiet ignition grants no draft charges and queues no boon choice.
            if (quiet) return;
            Fx.Ring(transform.position + Vector3.up * 0.3f, Fire, Radius, 120, 0.5f);
            Fx.Burst(FxKind.Spark, top + Vector3.up * Drain, Fire, 50, 9f, 0.22f, 1f, 0.4f);
            Sfx.Play(SfxId.FireballBoom, 0.45f, 1.5f);
            Stingers.Play(StingerId.Burst, 0.5f, 1.3f);
            ThirdPersonCamera.Shake(0.2f);
            DamagePopups.Spawn(top + Vector3.up * 1.4f, $"{RarityName(Rarity)} TORCH LIT", Fire, 2f);

            // The torch hands over its charge: a reroll always, a banish from a Legendary.
            var charges = DraftCharges.Current;
            // Grants are skipped when there is no draft-charge tracker or no player.
            if (charges != null && Player.Instance != null)
            {
                charges.Grant(DraftCharge.Reroll, 1, Player.Instance.Position);
                if (Rarity == Rarity.Legendary) charges.Grant(DraftCharge.Banish, 1, Player.Instance.Position + Vector3.up * Drain);
            }

            // Lit is already set, so LitCount includes this torch; All.Count counts every enabled
            // torch.
            GameManager.Instance?.QueueChoices($"{RarityName(Rarity)} TORCH  ·  {LitCount} / {All.Count} LIT",
                                               TorchBoons.Roll(Rarity, 3, Fire));
        }

        /// <summary>
        /// Shrinks the ring linearly from scale 1.2 to zero over 1.5 seconds. At 0.75 seconds left,
        /// k is 0.5, giving scale 0.6 and intensity 1.5. The ring root and light are then hidden,
        /// and the top flame keeps pulsing.
        /// </summary>
        void Burn(float dt)
        {
            if (ringFade > 0f)
            {
                ringFade -= dt;
                float k = Mathf.Clamp01(ringFade / 1.5f);
                foreach (var f in ring) if (f != null) f.localScale = Vector3.one * (1.2f * k);
                ringLight.intensity = 3f * k;
                if (ringFade <= 0f) { ringRoot.gameObject.SetActive(false); ringLight.enabled = false; }
            }
            // The yaw is added to the phase so that nearby torches do not pulse in step.
            if (flame != null) flame.localScale = Vector3.one * (2.6f + 0.18f * Mathf.Sin(Time.time * 7f + yaw));
        }

        /// <summary>
        /// Returns how many torches were created, which can be fewer than asked, and appends each
        /// chosen position to taken.
        /// </summary>
        public static int Scatter(StageDirector dir, CampaignNavigation nav, List<Vector3> floors, List<Vector3> taken, System.Random random)
        {
            int count = dir != null ? dir.torchCount : 0;
            // No director, no requested count, no navigation or no floor list means no torches.
            if (count <= 0 || nav == null || floors == null) return 0;
            // Points that torches must keep 17.2 units from: the merchant, zone gates, and, on
            // open stages, seal gates, doors and the final gate.
            var avoid = new List<Vector3> { dir.MerchantPoint };
            foreach (var z in dir.zones) if (z.gate != null) avoid.Add(z.gate.transform.position);
            if (dir is OpenStageDirector open)
            {
                foreach (var s in open.seals) if (s.gate != null) avoid.Add(s.gate.transform.position);
                foreach (var d in open.doors) if (d != null) avoid.Add(d.transform.position);
                if (open.finalGate != null) avoid.Add(open.finalGate.transform.position);
            }

            var start = dir.playerStart;
            var sites = new List<Vector3>();
            foreach (var f in floors)
            {
                if ((f - start).sqrMagnitude < StartClear * StartClear) continue;         // clear of where the hero wakes
                if (dir.torchSiteOk != null && !dir.torchSiteOk(f)) continue;             // and of the shortcuts
                if (Liquids.AnyNear(f, Radius + 2f, 4f)) continue;                        // nothing in that little ring gets flooded over
                if (!FarFromAll(f, avoid, 17.2f)) continue;
                if (!Roomy(nav, f)) continue;
                sites.Add(f);
            }

            // Pack them: clusters of one to three around a site, the clusters a clear
            // distance apart that starts wide and narrows down to GroupGap until there
            // are as many torches placed as asked for.
            var spots   = new List<Vector3>();
            // The anchor clearance starts at 90 units and shrinks when no site fits.
            float clear = 90f;
            int   from  = 0;
            // The guard caps the loop at 128 passes, whether or not count is reached.
            for (int guard = 0; spots.Count < count && guard < 128; guard++)
            {
                // The last cluster is cut down to the torches still needed.
                int size = Mathf.Min(count - spots.Count, RollGroupSize(random));
                int pick = -1;
                // Takes the first site, from the scan position on, that is at least clear from
                // every placed torch.
                for (int i = from; i < sites.Count; i++)
                    if (FarFromAll(sites[i], spots, clear)) { pick = i; break; }
                // With no fitting anchor, clear shrinks by a quarter down to GroupGap and the scan
                // restarts from 0: 90, 67.5, about 50.6, then 50. If even GroupGap finds nothing,
                // placement ends.
                if (pick < 0) { if (clear <= GroupGap + 0.01f) break; clear = Mathf.Max(GroupGap, clear * 0.75f); from = 0; continue; }

                // The next anchor search continues past this site, so anchors are taken in
                // floor-list order.
                from = pick + 1;
                var group = new List<Vector3> { sites[pick] };
                for (int g = 1; g < size; g++)
                {
                    // Each partner is the first site 28 to 42 units from the anchor and within 4
                    // units of its height. It must be at least 28 from the cluster's other members
                    // and at least GroupGap from torches already placed.
                    var at = sites[pick]; Vector3? pickSite = null;
                    foreach (var o in sites)
                    {
                        var d = o - at;
                        if (d.sqrMagnitude < ClusterMin * ClusterMin || d.sqrMagnitude > ClusterMax * ClusterMax) continue;
                        if (Mathf.Abs(o.y - at.y) > 4f) continue;
                        if (!FarFromAll(o, group, ClusterMin) || !FarFromAll(o, spots, GroupGap)) continue;
                        pickSite = o; break;
                    }
                    // If no partner fits, the cluster stays smaller than the rolled size.
                    if (pickSite == null) break;
                    group.Add(pickSite.Value);
                }
                spots.AddRange(group);
            }

            // Rarity is rolled off luck: better luck thins out Commons and
            // fattens every rarer roll.
            float luck = Player.Instance != null ? Player.Instance.Stats.Get(StatType.Luck) : 0f;
            foreach (var f in spots)
            {
                Create(dir.transform, f, RollRarity(random, luck), (float)random.NextDouble() * 360f); // random facing: the post and its flame have nothing that says "this way"
                // Marks the spot as used for whatever else is placed afterwards.
                taken.Add(f);
            }
            // Only one HUD is added per director, and only when at least one torch exists.
            if (spots.Count > 0 && dir.GetComponent<TorchHud>() == null) dir.gameObject.AddComponent<TorchHud>();
            Debug.Log($"[Torches] {spots.Count} of {count} torches placed ({sites.Count} sites with room, largest cluster {LargestCluster(spots)})");
            return spots.Count;
        }

        /// <summary>
        /// Compares squared distances; an empty list always passes.
        /// </summary>
        static bool FarFromAll(Vector3 p, List<Vector3> others, float gap)
        {
            foreach (var o in others) if ((o - p).sqrMagnitude < gap * gap) return false;
            return true;
        }

        // The ring and everything around it must be walkable, and there must be enough
        // headroom above it that the pillar and the flame are not sticking out of a ceiling.
        static bool Roomy(CampaignNavigation nav, Vector3 p)
        {
            // Samples a 5 by 5 grid 5.856 units apart, so the outer samples along the axes sit
            // 11.712 from the centre, just inside the 12.2 ring.
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    int col = nav.MapColumn(p + new Vector3(dx, 0f, dz) * 5.856f);
                    // A negative column means the sample is off the navigation map, which rejects
                    // the site.
                    if (col < 0) return false;
                    // the outer samples, under the ring of stones, get a looser height tolerance
                    float need = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) == 2 ? 2f : 1.2f;
                    bool ok = false;
                    // A sample passes if any of its layers is walkable and within the height
                    // tolerance of the site.
                    for (int l = 0; l < nav.MapLayers && !ok; l++)
                        ok = nav.MapWalkable(col, l) && Mathf.Abs(nav.MapHeight(col, l) - p.y) < need;
                    if (!ok) return false;
                }
            // nothing overhead anywhere along the pillar
            return !Physics.CheckCapsule(p + Vector3.up * 0.9f, p + Vector3.up * ChargeTorch.Height, 0.9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Gives one torch 55% of the time, two 30% and three 15%.
        /// </summary>
        static int RollGroupSize(System.Random random)
        {
            double r = random.NextDouble();
            if (r < 0.55) return 1;          // most of them are lone
            if (r < 0.85) return 2;
            return 3;
        }

        /// <summary>
        /// Dividing by 1 + luck squeezes the roll toward the rarer end. With luck 0: 5% Legendary,
        /// 12% Epic, 25% Rare, 58% Common. With luck 1 the roll lies in 0 to 0.5: 10% Legendary,
        /// 24% Epic, 50% Rare, 16% Common. Negative luck counts as 0.
        /// </summary>
        static Rarity RollRarity(System.Random random, float luck)
        {
            double r = random.NextDouble() / (1f + Mathf.Max(0f, luck));
            if (r < 0.05) return Rarity.Legendary;
            if (r < 0.17) return Rarity.Epic;
            if (r < 0.42) return Rarity.Rare;
            return Rarity.Common;
        }

        /// <summary>
        /// Counts the biggest group of torches chained together by gaps under ClusterLink, using a
        /// depth-first flood fill. Each pop scans every torch, so the cost is quadratic; the result
        /// is only logged.
        /// </summary>
        static int LargestCluster(List<Vector3> torches)
        {
            int best = 0;
            var done = new bool[torches.Count];
            var stack = new Stack<int>();
            for (int i = 0; i < torches.Count; i++)
            {
                if (done[i]) continue;
                int size = 0;
                done[i] = true; stack.Push(i);
                while (stack.Count > 0)
                {
                    int j = stack.Pop(); size++;
                    for (int k = 0; k < torches.Count; k++)
                        if (!done[k] && (torches[j] - torches[k]).sqrMagnitude < ClusterLink * ClusterLink)
                        { done[k] = true; stack.Push(k); }
                }
                best = Mathf.Max(best, size);
            }
            return best;
        }
    }

    /// <summary>
    /// The boons a lit torch offers: picked at random from the set below, each
    /// rolled harder the rarer the torch.
    /// </summary>
    public static class TorchBoons
    {
        /// <summary>
        /// Picks how a boon's number is printed and whether rarity scales it.
        /// </summary>
        enum Shown { Percent, Points, Count, Number }

        struct Boon { public StatType stat; public string name, what; public float amount; public bool percent; public Shown shown; }

        static Boon B(StatType stat, string name, float amount, bool percent, Shown shown, string what) =>
            new Boon { stat = stat, name = name, amount = amount, percent = percent, shown = shown, what = what };

        // Kept to the stable, tested set: no summons (minions), no ability redesigns,
        // nothing that ever changes a card's own numbers. What the rarity buys is how
        // hard it rolls, and that a Legendary can hand over a reroll and a banish.
        static readonly Boon[] Boons =
        {
            new Boon { stat = StatType.Damage,          name = "Damage",           what = "damage",                                                         amount = 0.08f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.ProjectileCount, name = "Projectile Count", what = "extra projectile{s} on every weapon that fires them",             amount = 1f,    percent = false, shown = Shown.Count },
            new Boon { stat = StatType.ProjectileSpeed, name = "Projectile Speed", what = "projectile speed",                                               amount = 0.12f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.Greed,           name = "Money Gain",       what = "cash from kills and objectives",                                 amount = 0.10f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.MoveSpeed,       name = "Speed",            what = "movement speed",                                                 amount = 0.06f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.PickupRange,     name = "Attraction",       what = "range that pulls in XP",                                         amount = 0.15f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.ExtraJumps,      name = "Extra Jumps",      what = "extra jump{s} in the air",                                       amount = 1f,    percent = false, shown = Shown.Count },
            new Boon { stat = StatType.CritChance,      name = "Crit Chance",      what = "crit chance",                                                    amount = 0.03f, percent = false, shown = Shown.Points },
            new Boon { stat = StatType.CritDamage,      name = "Crit Damage",      what = "crit damage",                                                    amount = 0.15f, percent = false, shown = Shown.Points },
            new Boon { stat = StatType.Evasion,         name = "Evasion",          what = "chance that an enemy's hit misses you (60% at most)",            amount = 0.03f, percent = false, shown = Shown.Points },
            new Boon { stat = StatType.AttackSpeed,     name = "Attack Speed",     what = "attack speed",                                                   amount = 0.07f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.Area,            name = "Size",             what = "size of your weapons and projectiles",                           amount = 0.08f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.Luck,            name = "Luck",             what = "luck",                                                           amount = 0.06f, percent = false, shown = Shown.Points },
            new Boon { stat = StatType.XpGain,          name = "XP",               what = "XP gained",                                                      amount = 0.08f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.Armor,           name = "Armor",            what = "armor",                                                          amount = 1.5f,  percent = false, shown = Shown.Number },
            new Boon { stat = StatType.Duration,        name = "Duration",         what = "duration of projectiles and lingering effects",                  amount = 0.10f, percent = true,  shown = Shown.Percent },
            new Boon { stat = StatType.Difficulty,      name = "Difficulty",       what = "difficulty: more enemies, more XP from each",                    amount = 0.08f, percent = false, shown = Shown.Points },
        };

        /// <summary>
        /// Draws without replacement from a copy of Boons, so no stat repeats and at most 17
        /// options come back. Count boons give 1, or 2 at Legendary, ignoring the multiplier. All
        /// others are scaled: for example, if the multiplier were 2, Damage 0.08 would become 0.16,
        /// shown as "+16%".
        /// </summary>
        public static List<UpgradeOption> Roll(Rarity rarity, int count, Color color)
        {
            var pool = new List<Boon>(Boons);
            var options = new List<UpgradeOption>();
            // Indexed by the enum's integer value, so it needs an entry for every rarity.
            float scale = UpgradeSystem.RarityMultiplier[(int)rarity];
            while (options.Count < count && pool.Count > 0)
            {
                // Uses UnityEngine.Random, not the seeded System.Random that Scatter uses.
                int i = Random.Range(0, pool.Count);
                var b = pool[i]; pool.RemoveAt(i);
                float amount = b.shown == Shown.Count ? (rarity == Rarity.Legendary ? 2f : 1f) : b.amount * scale;
                // Points and Percent both print as a percentage: Crit Chance 0.03 at multiplier 1
                // shows "+3%". Armor 1.5 shows "+1.5". The {s} placeholder in the text becomes "s"
                // only when the amount is above 1, as with a Legendary's 2 projectiles.
                string shown = b.shown switch
                {
                    Shown.Count   => $"+{amount:0}",
                    Shown.Number  => $"+{amount:0.#}",
                    _             => $"+{amount * 100f:0.#}%",
                };
                // Copied into locals that the Apply lambda captures, so each option applies its
                // own boon when chosen.
                var stat = b.stat; bool pct = b.percent; string name = b.name;
                options.Add(new UpgradeOption
                {
                    Title       = $"{name}  {shown}",
                    Description = $"{shown} {b.what.Replace("{s}", amount > 1f ? "s" : "")}.\nBurns for the rest of the run.",
                    Rarity      = rarity,
                    Label       = $"{ChargeTorch.RarityName(rarity)} TORCH",
                    LabelColor  = color,
                    Boon        = stat,
                    Apply       = () => Apply(stat, amount, pct, name, shown, color),
                });
            }
            return options;
        }

        /// <summary>
        /// Percent boons go through AddPercent, others through AddFlat. A MaxHealth boon would also
        /// heal by the same amount.
        /// </summary>
        static void Apply(StatType stat, float amount, bool percent, string name, string shown, Color color)
        {
            var p = Player.Instance;
            if (p == null) return;
            if (percent) p.Stats.AddPercent(stat, amount); else p.Stats.AddFlat(stat, amount);
            if (stat == StatType.MaxHealth) p.Health.Heal(amount, showPopup: false, equipment: true);
            DamagePopups.Spawn(p.Position + Vector3.up * 2.4f, $"{name.ToUpperInvariant()} {shown}", color, 1.3f);
            Fx.Burst(FxKind.Spark, p.Position + Vector3.up, color, 24, 5f, 0.15f, 0.8f, 0.1f);
        }
    }

    /// <summary>
    /// Draws at most one torch gauge or hint each frame while a run is playing.
    /// </summary>
    public sealed class TorchHud : MonoBehaviour
    {
        void OnGUI()
        {
            var gm = GameManager.Instance;
            var player = Player.Instance;
            // Nothing is drawn without a game manager or player, with no torches, or during a
            // transition.
            if (gm == null || player == null || ChargeTorch.All.Count == 0 || gm.State == GameState.Transition) return;
            // Draws only on the Repaint event, so the layout pass and input events draw nothing;
            // it also draws nothing during cinematics.
            if (!gm.IsPlaying || Event.current.type != EventType.Repaint || BuildMoments.Cinematic) return;
            // Layout works on a fixed 1080-unit height; the width comes from UIKit.Begin.
            float W = UIKit.Begin(), H = 1080f;

            // At most one gauge: the torch being charged (or still draining), otherwise the nearest unlit one close by.
            ChargeTorch focus = null; float best = 9e2f;
            // A torch that is charging or still holding charge wins at once. Otherwise the nearest
            // unlit torch wins, but only if its squared distance is under 900, that is within 30
            // units.
            foreach (var t in ChargeTorch.All)
            {
                if (t == null || t.Lit) continue;
                if (t.Charging || t.Charge01 > 0f) { focus = t; break; }
                float d = (t.transform.position - player.Position).sqrMagnitude;
                if (d < best) { best = d; focus = t; }
            }
            if (focus == null) return;

            if (focus.Charge01 > 0f)
            {
                Color fire = focus.Fire;
                // For example, Charge01 0.6 leaves 3.0 seconds.
                float remaining = (1f - focus.Charge01) * ChargeTorch.ChargeTime;
                var r = new Rect(W * 0.5f - 230f, H - 262f, 460f, 22f);
                HudKit.Gauge(r, focus.Charge01, fire);
                HudKit.Icon(MapIcon.Flame, new Rect(r.x - 40f, r.center.y - 21f, 42f, 42f), fire);
                string state = focus.Charging ? $"CHARGING  {remaining:0.0}s" : "STEP BACK INTO THE RING";
                // While the charge drains, the text flashes the alarm colour for 0.3 seconds of
                // every 0.6, on unscaled time.
                bool flash = !focus.Charging && Mathf.Repeat(Time.unscaledTime, 0.6f) < 0.3f;
                HudKit.Letter(new Rect(0, H - 298f, W, 34f), $"{ChargeTorch.RarityName(focus.Rarity)} TORCH  ·  {state}",
                              HudKit.Display(24, TextAnchor.MiddleCenter),
                              flash ? HudKit.Alarm : Color.Lerp(fire, Color.white, 0.35f), 2f);
            }
            else if (ChargeTorch.LitCount == 0)
            {
                // The hint shows only until the first torch is lit, and only when the focused
                // torch has no charge.
                HudKit.Hint(W, H - 262f, "Stand in the ring of stones to charge the torch", new Color(1f, 0.85f, 0.65f, 0.9f));
            }
        }
    }
}
