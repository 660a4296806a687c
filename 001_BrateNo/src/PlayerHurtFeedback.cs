using UnityEngine;

namespace BrateNo
{
    // How the body reads the HP it's losing. Health pops above the head and the bar nudges when
    // a hit lands, but the hit itself is felt here: the screen edges flash, a thud lands and the
    // camera jolts, scaled by how big the hit was next to max health. Near empty the edges beat
    // and a low heartbeat plays, stepping up as it gets worse.
    [RequireComponent(typeof(PlayerHealth))]
    public class PlayerHurtFeedback : MonoBehaviour
    {
        [Tooltip("Health fraction below which the edges pulse and the heartbeat plays.")]
        public float lowHealthFraction = 0.3f;
        [Tooltip("A hit worth this share of max health gets the full flash, thud and kick; smaller hits scale down from a noticeable floor.")]
        public float bigHitShare = 0.2f;
        [Tooltip("Seconds the HP bar's lost chunk holds before draining.")]
        public float trailHold = 0.45f;

        // Read by the hurt flash - what the screen owes an ordinary read (0 - 1).
        public float Flash { get; private set; }
        // 0 - 1 scale of how near death (0 while safe).
        public float Danger { get; private set; }
        // The low-health edge-pulse curve: 0 between beats, snapping to 1 on each beat and dying
        // away on the heartbeat's own clock, so the screen throbs AT you rather than breathing.
        // 0 while healthy.
        public float Pulse => Danger > 0f ? Mathf.Exp(-(Time.time - lastBeat) * 4f) : 0f;
        // The bar's lost chunk - the fraction of HP you had until the last hit, which then drains
        // down to the real value. That's what reads a hit against the bar, and it's why a chip is a
        // sliver and a crit is a chunk.
        public float TrailFraction { get; private set; } = 1f;
        // Seconds since you last took a hit - the screen reads that from this.
        public float SinceHit => Time.time - lastHit;

        private PlayerHealth health;
        private float lastHit = -100f;
        private float nextBeat;
        private float lastBeat = -100f;

        private void Awake()
        {
            health = GetComponent<PlayerHealth>();
        }

        private void OnEnable()
        {
            if (health != null) health.Damaged += OnDamaged;
        }

        private void OnDisable()
        {
            if (health != null) health.Damaged -= OnDamaged;
        }

        private void OnDamaged(float amount)
        {
            // Share is the hit over max health, measured against bigHitShare: with max 100 and
            // bigHitShare 0.2, a 10-point hit gives 0.5 and anything from 20 up gives 1. Max is
            // floored at 1 so a zero max can't divide by zero.
            float share = Mathf.Clamp01(amount / Mathf.Max(1f, health.Max) / Mathf.Max(0.01f, bigHitShare));
            // Max keeps a small hit landing during a big flash from cutting it short; even a chip
            // starts the flash at 0.45.
            Flash = Mathf.Max(Flash, Mathf.Lerp(0.45f, 1f, share));
            lastHit = Time.time;
            Sfx.Play(SfxId.Hurt, Mathf.Lerp(0.5f, 0.95f, share), Mathf.Lerp(1.12f, 0.85f, share), 0.05f);
            ThirdPersonCamera.Shake(Mathf.Lerp(0.1f, 0.35f, share));
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // The flash fades at 2 per second, so a full flash is gone in half a second.
            Flash = Mathf.MoveTowards(Flash, 0f, dt * 2f);

            // Zero or negative max health reads as empty rather than dividing by zero.
            float share = health.Max > 0f ? Mathf.Clamp01(health.Current / health.Max) : 0f;
            // HP regained snaps the chunk up to it. Otherwise the chunk holds a beat after a hit
            // and then drains at a rate set by how big the chunk is, so a chip drains quickly and a
            // crit takes its time.
            if (share >= TrailFraction) TrailFraction = share;
            else if (SinceHit > trailHold)
                TrailFraction = Mathf.MoveTowards(TrailFraction, share,
                    dt * (0.25f + 2f * (TrailFraction - share)));

            // With lowHealthFraction 0.3, 15% health gives Danger 0.5 and 30% or more gives 0.
            // Dead reads as 0 so the heartbeat stops.
            Danger = health.IsDead ? 0f : Mathf.Clamp01(1f - share / Mathf.Max(0.01f, lowHealthFraction));
            GameManager gm = GameManager.Instance;
            // Pushing the next beat 0.2s out means dropping into danger, or resuming play, waits a
            // moment before the first beat.
            if (Danger <= 0f || gm == null || !gm.IsPlaying) { nextBeat = Time.time + 0.2f; return; } // safe: let the edge glow fade rather than cut off

            if (Time.time < nextBeat) return;
            lastBeat = Time.time;
            // The beat quickens as you get closer.
            nextBeat = Time.time + Mathf.Lerp(0.95f, 0.5f, Danger);
            Sfx.Play(SfxId.Heartbeat, Mathf.Lerp(0.35f, 0.75f, Danger), 1f, 0f);
        }
    }
}
