using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Food dropped by the Lunch Lady kit. It bobs where it lands, then flies to
    // the player once they come close. With Food Fight it hops onto enemies.
    public class FoodPickup : MonoBehaviour
    {
        /// <summary>
        /// Membership follows OnEnable and OnDisable, so only enabled food is listed.
        /// </summary>
        public static readonly List<FoodPickup> Active = new List<FoodPickup>();
        public const float Lifetime = 22f;

        static readonly Color Meatball = new Color(0.45f, 0.26f, 0.16f);
        static readonly Color Drumstick = new Color(0.78f, 0.48f, 0.2f);
        static readonly Color Pudding = new Color(0.95f, 0.85f, 0.45f);
        static readonly Color Mystery = new Color(0.85f, 0.5f, 0.6f);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active.Clear();

        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        // Every food is built with all its looks and shows one at random.
        readonly List<GameObject> variants = new List<GameObject>();

        public static FoodPickup Create()
        {
            GameObject go = new GameObject("Food");
            go.transform.SetParent(World.Root, false);
            FoodPickup pickup = go.AddComponent<FoodPickup>();
            Transform T = go.transform;

            GameObject meatball = ModelKit.Part(T, PrimitiveType.Sphere, Meatball,
                Vector3.zero, Vector3.one * 0.36f, default, name: "Meatball").gameObject;

            // A drumstick lies along its own axis.
            GameObject drum = new GameObject("Drumstick");
            drum.transform.SetParent(T, false);
            ModelKit.Part(drum.transform, PrimitiveType.Sphere, Drumstick,
                new Vector3(0f, 0f, 0.05f), new Vector3(0.28f, 0.26f, 0.36f));
            ModelKit.Part(drum.transform, PrimitiveType.Cylinder, Color.white,
                new Vector3(0f, 0f, -0.2f), new Vector3(0.07f, 0.1f, 0.07f), new Vector3(90f, 0f, 0f));

            GameObject cup = new GameObject("Pudding Cup");
            cup.transform.SetParent(T, false);
            ModelKit.Part(cup.transform, PrimitiveType.Cylinder, Color.white,
                new Vector3(0f, -0.03f, 0f), new Vector3(0.3f, 0.1f, 0.3f));
            ModelKit.Part(cup.transform, PrimitiveType.Sphere, Pudding,
                new Vector3(0f, 0.08f, 0f), new Vector3(0.28f, 0.16f, 0.28f));

            GameObject mystery = ModelKit.Part(T, PrimitiveType.Cube, Mystery,
                Vector3.zero, new Vector3(0.36f, 0.1f, 0.3f), new Vector3(0f, 20f, 0f), name: "Mystery Slice").gameObject;

            // Only one of these is ever on at a time.
            pickup.variants.AddRange(new[] { meatball, drum, cup, mystery });

            // Two eyes with pupils near the front, under one pivot.
            pickup.eyes = ModelKit.Pivot(T, "Eyes", new Vector3(0f, 0.12f, 0.12f));
            for (int side = -1; side <= 1; side += 2)
            {
                ModelKit.Part(pickup.eyes, PrimitiveType.Sphere, Color.white,
                    new Vector3(side * 0.07f, 0f, 0f), Vector3.one * 0.1f, name: "Eye");
                ModelKit.Part(pickup.eyes, PrimitiveType.Sphere, Color.black,
                    new Vector3(side * 0.07f, 0f, 0.04f), Vector3.one * 0.05f, name: "Pupil");
            }

            ModelKit.Part(T, PrimitiveType.Sphere, LunchLadyKit.Pink,
                Vector3.down * 0.18f, new Vector3(0.5f, 0.04f, 0.5f), flat: true, name: "Glow");
            go.SetActive(false);
            return pickup;
        }

        LunchLadyKit kit;
        System.Action<FoodPickup> release;
        float life, age, speed, bobPhase;
        float restY;
        float hopTimer;
        bool magnetized, flying;

        // Raw food that burns is lost in a puff of smoke.
        public void Burn()
        {
            // A puff, not an explosion: the food is what burned, and a flash
            // there would promise something breaking that is not breaking.
            Fx.Burst(FxKind.Puff, transform.position, new Color(0.25f, 0.22f, 0.2f, 0.7f), 4, 1f, 0.4f, 0.6f, 0.1f);
            // Before Init there is no release callback, and the food stays where it is.
            release?.Invoke(this);
        }
        public bool Cooked { get; private set; }

        // Seconds between checks for a heat zone underfoot.
        const float HeatCheck = 0.3f;
        public bool Blessed, Carved;
        float heatTimer;
        Transform eyes;

        // Resting food: neither pulled toward the player nor mid-hop.
        public bool OnGround => !magnetized && !flying;

        // Cooking swells the food and gives off sparks and a puff of steam.
        public void Cook()
        {
            if (Cooked) return;
            Cooked = true;
            transform.localScale = Vector3.one * 1.2f;
            Fx.Burst(FxKind.Spark, transform.position, LunchLadyKit.SlopHot, 8, 2.5f, 0.15f, 0.4f, 0.2f);
            Fx.Burst(FxKind.Puff, transform.position + Vector3.up * HeatCheck,
                new Color(0.95f, 0.95f, 0.95f, 0.5f), 3, 1f, HeatCheck, 0.6f, 0.1f);
        }

        // Fire cooks the food only when the kit allows it and burns it otherwise;
        // any other heat cooks it.
        public void Heat(bool fire)
        {
            if (Cooked) return;
            // && binds first: any non-fire heat cooks, and fire cooks only with a kit that allows
            // it. With no kit, fire burns the food.
            if (!fire || kit != null && kit.FireCooksFood) Cook(); else Burn();
        }

        // Sends resting food at a living target on the same arc the food fight uses.
        public void HopAt(Enemy target)
        {
            // Only resting food hops, so a food already flying or being pulled to the player is
            // not redirected.
            if (!OnGround || target == null || !target.IsAlive) return;
            hopFrom = transform.position;
            hopTo = target.FeetPosition + Vector3.up * 0.4f;
            hopT = 0f;
            flying = true;
            // Resetting the timer keeps the automatic food-fight hop from firing straight after
            // this one lands.
            hopTimer = 2.4f;
            Sfx.Play(SfxId.Whoosh, 0.2f, 1.6f, 0.06f);
        }

        // Food sitting in a brine or fire zone is heated by it.
        void CheckHeat()
        {
            Vector3 spot = transform.position;
            List<StatusZone> zones = StatusZone.Active;
            for (int i = 0; i < zones.Count; i++)
            {
                StatusZone zone = zones[i];
                if (zone.ZoneKind != StatusZone.Kind.Steam && zone.ZoneKind != StatusZone.Kind.Fire) continue;
                // Only the first zone that holds the food heats it on each check.
                if (zone.Contains(spot)) { Heat(zone.ZoneKind == StatusZone.Kind.Fire); return; }
            }
        }

        public void Init(LunchLadyKit kit, Vector3 ground, System.Action<FoodPickup> release)
        {
            this.kit = kit;
            this.release = release;
            life = Lifetime;
            age = 0f;
            Cooked = Blessed = Carved = false;
            // The first heat check comes 0.3 s after landing.
            heatTimer = HeatCheck;
            transform.localScale = Vector3.one;
            speed = 0f;
            magnetized = false;
            flying = false;
            // The first automatic hop waits 4 s. The timer runs only while the food rests and Food
            // Fight is on.
            hopTimer = 4f;
            bobPhase = Random.value * 10f;
            // Food rests 0.4 above the ground and bobs 0.08 around that height.
            restY = ground.y + 0.4f;
            transform.position = new Vector3(ground.x, restY, ground.z);
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            // One variant, chosen at random every throw: the pool hands back the
            // same object, so this is what makes two consecutive foods look different.
            int pick = Random.Range(0, variants.Count);
            for (int i = 0; i < variants.Count; i++) variants[i].SetActive(i == pick);
            // The eyes stay hidden until the food is 3.5 s old with Food Fight on.
            eyes.gameObject.SetActive(false);
            Fx.Burst(FxKind.Spark, transform.position, LunchLadyKit.Pink, 6, 2.5f, 0.15f, 0.4f, 0.1f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // A food with no Lunch Lady behind it is a relic from a mode the
            // player has since left.
            if (kit == null) { release?.Invoke(this); return; }
            life -= dt;
            age += dt;
            if (life <= 0f) { release?.Invoke(this); return; }
            if (flying) { UpdateHop(dt); return; }

            Vector3 to = kit.transform.position - transform.position;
            float magnet = kit.FoodMagnet;
            // The negative start speed pushes the food away for a moment before the pull. At +50
            // per second it turns around after 0.08 s.
            if (!magnetized && to.sqrMagnitude < magnet * magnet) { magnetized = true; speed = -4f; }

            if (magnetized)
            {
                // The pull accelerates at 50 units per second squared and tops out at 38.
                speed = Mathf.Min(speed + 50f * dt, 38f);
                transform.position += to.normalized * speed * dt;

                // The distance is measured before this frame's move. Under 0.8 squared means
                // closer than about 0.89 units.
                if (to.sqrMagnitude < 0.8f)
                {
                    kit.Eat(this);
                    release?.Invoke(this);
                }
                return;
            }

            bobPhase += dt * 3f;
            transform.position = new Vector3(transform.position.x, restY + Mathf.Sin(bobPhase) * 0.08f, transform.position.z);
            transform.Rotate(0f, 90f * dt, 0f, Space.World);

            // Raw food left past the kit's raw-food life burns. Cooked food lasts until Lifetime
            // runs out.
            if (!Cooked && age > kit.RawFoodLife) { Burn(); return; }

            heatTimer -= dt;
            if (heatTimer <= 0f)
            {
                heatTimer = HeatCheck;
                CheckHeat();
                // CheckHeat can burn the food and release it. If that happened, nothing further
                // runs on it this frame.
                if (!isActiveAndEnabled) return;
            }

            if (!kit.FoodFight) return;

            // Eyes light with the Food-Fight tier, which is what makes the food
            // fight read as food fighting and not as more of the same launcher.
            if (age > 3.5f && !eyes.gameObject.activeSelf) eyes.gameObject.SetActive(true);

            hopTimer -= dt;
            if (hopTimer > 0f) return;
            hopTimer = 2.4f;

            // Only ground enemies within 10 units are chased. If none are found, the timer still
            // restarts at 2.4 s.
            Enemy target = AreaHits.Nearest(transform.position, 10f, e => !e.Definition.flying);
            if (target == null) return;

            hopFrom = transform.position;
            hopTo = target.FeetPosition + Vector3.up * 0.4f;
            hopT = 0f;
            flying = true;
            Sfx.Play(SfxId.Whoosh, 0.2f, 1.6f, 0.06f);
        }

        // A deliberate arc that lands on what it chased.
        Vector3 hopFrom, hopTo;
        float hopT;

        void UpdateHop(float dt)
        {
            // A hop takes 0.45 s from start to landing.
            hopT += dt / 0.45f;
            float t = Mathf.Clamp01(hopT);
            // The arc height is 5.6·t·(1−t), which peaks at 1.4 units halfway through.
            transform.position = Vector3.Lerp(hopFrom, hopTo, t) + Vector3.up * 4f * 1.4f * t * (1f - t);
            transform.Rotate(720f * dt, 0f, 0f, Space.Self);
            if (t < 1f) return;

            flying = false;
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            // The new rest height is the landing point, 0.4 above the target's feet, which matches
            // the offset set in Init.
            restY = hopTo.y;

            Vector3 here = transform.position;
            using (ElementContext.Saved scope = Attunement.Begin(CarrierType.Summon))
                AreaHits.Damage(kit.PlayerStats, here, 1.6f, kit.FoodFightDamage, 6f, null, true, EquipmentDamage.Other, this);
            Fx.Burst(FxKind.Debris, here, LunchLadyKit.Slop, 8, 4f, 0.1f, 0.4f, 0.1f);
            Sfx.Play(SfxId.Splat, 0.35f, 1.3f, 0.06f);
            DamagePopups.Spawn(here + Vector3.up * 1.2f, "FOOD FIGHT!", LunchLadyKit.Pink, 0.9f);
        }
    }
}
