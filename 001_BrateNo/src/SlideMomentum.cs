using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // What a slide does besides carry you. A slide with real speed turns you into a bowling
    // ball: grounded and fast enough, you knock into enemies in your path, each one costing some
    // of the slide's speed. The slide is also heard: wind that follows your speed, a scrape while
    // you slide on the ground, and a whoosh when you pop off a launch.
    [RequireComponent(typeof(PlayerController))]
    public class SlideMomentum : MonoBehaviour
    {
        [Tooltip("Bowling starts this fast, times run speed (a fresh slide's boost is 1.35).")]
        public float bowlMinSpeed = 1.15f;
        [Tooltip("A bowled enemy takes this, times your damage, times (speed / run speed)^1.5.")]
        public float bowlDamage = 10f;
        public float bowlRadius = 1.3f;
        // Enemies bowled in one slide that earn a STRIKE.
        public const int StrikePins = 6;

        private PlayerController controller;
        private PlayerStats stats;
        private readonly HashSet<EnemyRef> bowled = new HashSet<EnemyRef>();
        private bool wasSliding;
        private bool wasLaunched;
        private bool struck;
        private AudioSource wind;
        private AudioSource scrape;
        private float windLevel;
        private float scrapeLevel;

        private void Awake()
        {
            controller = GetComponent<PlayerController>();
            stats = GetComponent<PlayerStats>();
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            // A zero deltaTime, such as while paused, stops bowling and silences the loops; with
            // no GameManager it counts as live.
            bool live = Time.deltaTime > 0f && (gm == null || gm.IsPlaying);

            if (live) Bowl();
            // Recorded after Bowl so Bowl can tell the first frame of a new slide.
            wasSliding = controller.IsSliding;

            // Popping off a launched slide gets a whoosh, louder the faster you were going.
            if (controller.CrestLaunched && !wasLaunched)
                Sfx.Play(SfxId.Whoosh, 0.35f + 0.4f * controller.SpeedRush, 0.75f, 0.06f);
            wasLaunched = controller.CrestLaunched;

            Sound(live);
        }

        private void Bowl()
        {
            if (!controller.IsSliding) return;
            // Each new slide starts a fresh set of enemies, so an enemy is bowled at most once per
            // slide.
            if (!wasSliding) { bowled.Clear(); struck = false; }
            float runSpeed = Mathf.Max(1f, controller.RunSpeed);
            float speed = controller.Speed;
            // With bowlMinSpeed 1.15 and run speed 8, bowling needs a grounded speed of 9.2 or
            // more. Run speed is floored at 1.
            if (!controller.IsGrounded || speed < runSpeed * bowlMinSpeed) return;
            Vector3 dir = new Vector3(controller.Velocity.x, 0f, controller.Velocity.z) / speed;
            Vector3 side = Vector3.Cross(Vector3.up, dir); // left of the travel direction

            // At 1.35 times run speed, the factor is 1.35^1.5, about 1.57, so about 15.7 times
            // Damage with the default 10.
            float damage = bowlDamage * stats.Get(StatType.Damage) * Mathf.Pow(speed / runSpeed, 1.5f);
            float spend = 1f;
            int pins = 0;
            List<Enemy> found = AreaHits.Rent();
            EnemyRegistry.Query(transform.position + dir * 0.6f, bowlRadius, found, true);
            foreach (Enemy e in found)
            {
                // Bowling doesn't reach flyers.
                if (!e.IsAlive || e.Dormant || e.Definition.flying
                    || Mathf.Abs(e.Position.y - transform.position.y) > 2.5f
                    || !bowled.Add(new EnemyRef(e))) continue;
                float lateral = Vector3.Dot(e.Position - transform.position, side) >= 0f ? 1f : -1f;
                // Pins are thrown forward and off to whichever side of the path they stood on,
                // harder at higher speed.
                Vector3 kick = (dir * 0.6f + side * lateral * 0.8f) * (speed * 0.7f) + Vector3.up * 2f;
                float dealt = stats.RollDamage(damage, out bool crit);
                EquipmentCombat.Deal(e, dealt, crit, kick, EquipmentDamage.Other, this);
                e.Jolt(kick, 0.35f);
                if (e.IsAlive) e.Stun(0.4f);
                // Each pin multiplies the speed kept: 0.96 for an ordinary enemy, 0.7 for an
                // elite, 0.2 for a boss. Three ordinary pins keep about 0.885.
                spend *= e.IsBoss ? 0.2f : (e.IsElite ? 0.7f : 0.96f);
                pins++;
            }
            AreaHits.Return(found);
            if (pins == 0) return;

            controller.ScaleSlideSpeed(spend);
            Sfx.Play(SfxId.Bonk, Mathf.Min(1f, 0.5f + 0.15f * pins), Mathf.Lerp(1.15f, 0.8f, controller.SpeedRush), 0.06f);
            ThirdPersonCamera.Shake(0.06f + 0.03f * Mathf.Min(pins, 4));
            // STRIKE counts every pin this slide, not just this frame, and fires once per slide.
            if (!struck && bowled.Count >= StrikePins)
            {
                struck = true;
                DamagePopups.Spawn(transform.position + Vector3.up * 2.5f, "STRIKE!", new Color(1f, 0.85f, 0.2f), 1.6f);
                Sfx.Play(SfxId.Ding, 0.7f, 1.1f, 0.06f);
            }
        }

        // Two loops: wind and scrape. Level, not on/off: the speed you carry sets how loud, so a
        // shallow slide is barely there and a fast one carries.
        private void Sound(bool live)
        {
            if (wind == null)
            {
                // Both loops are made once, the first time Sound runs.
                wind = Sfx.Loop(SfxId.SlideWind, transform, 60f, 20f);
                scrape = Sfx.Loop(SfxId.SlideScrape, transform, 60f, 20f);
            }
            float rush = controller.SpeedRush;
            // Squaring the rush keeps a slow slide nearly quiet: half rush gives 0.1375, full rush
            // 0.55.
            float windTarget = live ? rush * rush * 0.55f : 0f;
            float scrapeTarget = live && controller.IsSliding && controller.IsGrounded && !controller.CrestLaunched
                ? Mathf.Clamp01(controller.Speed / Mathf.Max(1f, controller.TopSlideSpeed)) * 0.4f : 0f;
            // Unscaled time keeps the fade going while time is stopped, so the loops still fall
            // silent.
            float dt = Time.unscaledDeltaTime;
            windLevel = Mathf.MoveTowards(windLevel, windTarget, dt * 1.5f);
            scrapeLevel = Mathf.MoveTowards(scrapeLevel, scrapeTarget, dt * 3f);
            Drive(wind, windLevel, 0.8f + 0.5f * rush);
            Drive(scrape, scrapeLevel, 0.75f + 0.6f * rush);
        }

        private static void Drive(AudioSource src, float level, float pitch)
        {
            if (src == null) return;
            src.volume = level * GameSettings.EffectsGain;
            src.pitch = pitch;
            // A source stops once its level drops to 0.001 and starts again as soon as it rises
            // above.
            if (level > 0.001f) { if (!src.isPlaying) src.Play(); }
            else if (src.isPlaying) src.Stop();
        }
    }
}
