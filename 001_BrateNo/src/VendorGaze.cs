using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Turns the head toward the player while they are near and in front of it, tilting a
    /// little more the longer it stares. Otherwise, after a short pause, it drifts into an
    /// idle look-around.
    /// </summary>
    public sealed class VendorGaze : MonoBehaviour
    {
        /// <summary>
        /// Rotated in local space toward the player; its rest pose is the parent's frame, since yaw
        /// and pitch are measured in this object's local axes.
        /// </summary>
        public Transform Head;
        private const float Range = 32f;
        private const float MaxYaw = 125f;
        private const float MaxPitch = 35f;
        private const float Follow = 4f;
        private const float Return = 1.1f;
        private const float Linger = 0.6f;
        private bool watching;
        private float stare;
        private float tiltSide;
        private float seed;

        private void Start()
        {
            // Each trader tilts its head to a random side while staring, so a row of them does not
            // lean in unison.
            tiltSide = Random.value < 0.5f ? -1f : 1f;
            // Per-instance offset into the Perlin field, so idle look-arounds differ between
            // traders.
            seed = Random.value * 100f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (Head == null || dt <= 0f) return;

            Player player = Player.Instance;
            bool sees = false;
            float heading = 0f, rise = 0f;
            if (player != null)
            {
                // Eye-to-eye vector: from a point 0.3 above the head to 1.5 above the player's
                // position, expressed in this object's local frame so heading 0 means straight
                // ahead.
                Vector3 to = transform.InverseTransformDirection(
                    player.Position + Vector3.up * 1.5f - (Head.position + Vector3.up * 0.3f));
                heading = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                // Pitch is the negated elevation, because a positive X rotation tips the head
                // down; it is clamped to plus or minus 35 degrees.
                rise = Mathf.Clamp(-Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg,
                    -MaxPitch, 35f);
                // Hysteresis: once watching, range grows from 32 to 36 and the cone from 110 to
                // 125 degrees, so a player on the edge does not make the head flicker between
                // states.
                float range = watching ? 36f : Range, cone = watching ? MaxYaw : 110f;
                sees = to.sqrMagnitude < range * range && Mathf.Abs(heading) < cone;
            }
            // Only the transition from watching to not watching stamps the time, which starts the
            // Linger pause.
            if (watching && !sees) lostAt = Time.time;
            watching = sees;

            Quaternion target;
            float speed;
            if (watching)
            {
                stare += dt;
                // Side tilt grows at 5 degrees per second of staring and caps at 14, reached after
                // 2.8 seconds.
                target = Quaternion.Euler(rise, heading, tiltSide * Mathf.Min(14f, stare * 5f));
                speed = Follow;
            }
            else
            {
                // For 0.6 seconds after losing the player the head holds its last pose instead of
                // drifting.
                if (Time.time - lostAt < Linger) return;
                stare = 0f;
                // A quarter-speed clock keeps the idle look-around slow; pitch ranges about 6 plus
                // or minus 8 degrees, yaw plus or minus 25.
                float t = Time.time * 0.25f + seed;
                target = Quaternion.Euler(6f + (Mathf.PerlinNoise(t, 0f) - 0.5f) * 16f,
                    (Mathf.PerlinNoise(0f, t) - 0.5f) * 50f, 0f);
                speed = Return;
            }
            // Exponential smoothing that does not depend on frame rate: at Follow 4 and 60 fps
            // each frame covers about 6.4% of the remaining angle.
            Head.localRotation = Quaternion.Slerp(
                Head.localRotation, target, 1f - Mathf.Exp(-speed * dt));
        }

        /// <summary>
        /// Starts far in the past so the first frame without a player is not treated as a recent
        /// loss.
        /// </summary>
        private float lostAt = -100f;
    }

    /// <summary>
    /// The trader leaves: holds still a beat, then shrinks into the ground in a stream of puffs
    /// while its lights dim, and is gone in a final burst.
    /// </summary>
    public sealed class VendorVanish : MonoBehaviour
    {
        public Color Tint;
        private const float Hold = 0.45f;
        private const float Sink = 0.8f;
        private const float PuffEvery = 0.035f;
        private float clock;
        private float puffClock;
        private Vector3 scale;
        private Light[] lights;
        private float[] brightness;

        private void Start()
        {
            scale = transform.localScale;
            lights = GetComponentsInChildren<Light>();
            brightness = new float[lights.Length];
            // Start intensities are cached so the fade scales from each light's own brightness.
            for (int i = 0; i < lights.Length; i++) brightness[i] = lights[i].intensity;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            clock += dt;
            // Nothing changes during the first 0.45 seconds.
            if (clock < Hold) return;
            // True only on the frame that crosses Hold, so the first sound plays once.
            if (clock - dt < Hold) Sfx.Play(SfxId.Poof, 0.8f, 0.55f, 0.06f);

            // k runs from 0 to 1 over the 0.8 second sink.
            float k = Mathf.Clamp01((clock - Hold) / Sink);
            // Width shrinks with 1 minus k squared and height linearly, so the body flattens
            // before it narrows; at k 0.5 width is 0.75 and height 0.5.
            float width = 1f - k * k;
            transform.localScale = new Vector3(scale.x * width, scale.y * (1f - k), scale.z * width);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null) lights[i].intensity = brightness[i] * (1f - k);
            }

            Color dust = Color.Lerp(new Color(0.1f, 0.08f, 0.12f), Tint, 0.45f);
            dust.a = 0.75f;
            puffClock += dt;
            // A loop rather than one puff per frame, so the puff rate stays near one every 0.035
            // seconds even on long frames.
            while (puffClock >= PuffEvery)
            {
                Vector3 offset = new Vector3(Random.Range(-0.8f, 0.8f),
                    Random.Range(0.2f, 2.2f) * (1f - k), Random.Range(-0.6f, 1.6f));
                Fx.Burst(FxKind.Puff, transform.position + transform.rotation * offset, dust,
                    1, 1.4f, 0.55f, 1.1f, 0.3f);
                puffClock -= PuffEvery;
            }
            // The final burst and destroy run only on the frame k reaches 1.
            if (k < 1f) return;

            Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.8f, dust, 20, 3f, 0.7f, 1.2f, 0.8f);
            Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 1.2f, Tint, 26, 5f, 0.14f, 0.8f, 0.5f);
            Sfx.Play(SfxId.Poof, 0.9f, 0.8f, 0.06f);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// A post that spawns a tower archer once a player comes within activateDistance (never on
    /// a co-op client), and stays empty for good once that archer is slain or driven off.
    /// </summary>
    public sealed class ArcherPost : MonoBehaviour
    {
        private Enemy archer;
        private int life;
        private bool slain;
        private float nextCheck;

        public Vector3 outward = Vector3.back;
        public float range = 46f;
        public float activateDistance = 150f;

        /// <summary>
        /// A static registry of enabled posts, so EvictNear can reach every post without a scene
        /// search.
        /// </summary>
        private static readonly System.Collections.Generic.List<ArcherPost> all =
            new System.Collections.Generic.List<ArcherPost>();

        private void OnEnable() { all.Add(this); }
        private void OnDisable() { all.Remove(this); }

        /// <summary>Drives off any archer still standing at a post within radius of the point,
        /// with a burst of debris, and marks those posts slain so they never spawn again.</summary>
        public static void EvictNear(Vector3 point, float radius)
        {
            foreach (ArcherPost post in all)
            {
                if ((post.transform.position - point).sqrMagnitude > radius * radius) continue;
                // The matching Life value ties the enemy to this post's spawn; if the enemy object
                // was reused for another spawn, it is left alone.
                if (post.archer != null && post.archer.IsAlive && post.archer.Life == post.life)
                {
                    Fx.Burst(FxKind.Debris, post.archer.Position, new Color(0.9f, 0.86f, 0.74f),
                        18, 6f, 0.15f, 1f, 0.6f);
                    post.archer.Despawn();
                }
                post.slain = true;
                post.archer = null;
            }
        }

        private void Update()
        {
            // Checks run at most twice a second, and a slain post never checks again.
            if (slain || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            if (archer != null)
            {
                // A dead archer, or one whose Life changed since spawning, counts as gone for
                // good.
                if (!archer.IsAlive || archer.Life != life)
                {
                    slain = true;
                    archer = null;
                }
                return;
            }
            EnemySpawner spawner = EnemySpawner.Instance;
            Player player = Player.Instance;
            if (spawner == null || player == null || GameManager.Instance == null ||
                !GameManager.Instance.WorldActive || Coop.IsClient) return;
            if (PlayerTargets.NearestDistance(transform.position) > activateDistance) return;
            archer = spawner.Spawn(CampaignDefinition.Enemy(EnemyModel.TowerArcher, false),
                transform.position, false, false);
            // The spawn's Life is recorded to tell this archer apart from a later reuse of the
            // same enemy object.
            life = archer.Life;
            ArcherAI ai = archer.GetComponent<ArcherAI>();
            if (ai != null) ai.SetPost(outward, range);
        }
    }

    public class Flicker : MonoBehaviour
    {
        public float amount = 0.35f;
        public float speed = 9f;
        private Light lightSource;
        private float baseIntensity;
        private float seed;

        void Start()
        {
            lightSource = GetComponent<Light>();
            baseIntensity = lightSource.intensity;
            seed = Random.value * 100f;
        }

        void Update()
        {
            float n = Mathf.PerlinNoise(seed, Time.time * speed);
            // Intensity varies between 1 minus amount and 1 plus amount times the base; with 0.35
            // that is 65% to 135%.
            lightSource.intensity = baseIntensity * (1f - amount + n * amount * 2f);
        }
    }

    /// <summary>Gentle idle sway: sine rocking about X and Z around the object's own rest pose,
    /// with a random phase per instance so neighbours never move in step.</summary>
    public class Sway : MonoBehaviour
    {
        /// <summary>Peak tilt in degrees about X; the Z tilt peaks at 60% of it.</summary>
        public float amplitude = 5f;
        public float speed = 0.8f;
        private Quaternion baseRotation;
        private float phase;

        void Start()
        {
            baseRotation = transform.localRotation;
            phase = Random.value * 10f;
        }

        void Update()
        {
            float t = Time.time * speed + phase;
            // The offset is applied on top of the rest pose, so the object rocks about its placed
            // orientation.
            transform.localRotation = baseRotation * Quaternion.Euler(
                Mathf.Sin(t) * amplitude, 0f, Mathf.Sin(t * 0.7f) * amplitude * 0.6f);
        }
    }

    public class Spin : MonoBehaviour
    {
        public float degreesPerSecond = 45f;

        void Update()
        {
            transform.Rotate(0f, degreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }

    /// <summary>
    /// A gate that, once opened, hides its seal and sinks its portcullis into the ground with
    /// a slight shake, then hides the portcullis.
    /// </summary>
    public class ZoneGate : MonoBehaviour
    {
        /// <summary>The grille, sunk by sinkDepth when the gate opens.</summary>
        public Transform portcullis;
        public GameObject seal;
        [Tooltip("Open maps: the floor the gate closes off, blocked for the horde while it is shut (zero size = none).")]
        public Bounds footprint;

        public bool IsOpen { get; private set; }
        public float sinkDepth = 12f;

        public void Open()
        {
            // A second call would start a second sinking coroutine.
            if (IsOpen) return;
            IsOpen = true;
            StartCoroutine(OpenRoutine());
        }

        private System.Collections.IEnumerator OpenRoutine()
        {
            if (seal != null) seal.SetActive(false);
            if (portcullis == null) yield break;
            // The target is fixed from the starting position, so the shake jitter never builds up.
            Vector3 from = portcullis.position, to = from + Vector3.down * sinkDepth;
            // Takes about 2.5 seconds; t squared eases in, so the grille starts slowly and speeds
            // up.
            for (float t = 0f; t < 1f; t += Time.deltaTime / 2.5f)
            {
                portcullis.position = Vector3.Lerp(from, to, t * t)
                                      + Random.insideUnitSphere * 0.05f;
                yield return null;
            }
            portcullis.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The way to the next stage: inactive until Activate lifts its veil and sounds a stinger;
    /// then a player stepping within radius carries the run to the next stage. It pulses gently
    /// in size all the while.
    /// </summary>
    public class StagePortal : MonoBehaviour
    {
        [Tooltip("Shown while the portal is dormant, hidden when it opens.")]
        public GameObject veil;
        public float radius = 3f;

        public bool IsActive { get; private set; }

        public void Activate()
        {
            IsActive = true;
            gameObject.SetActive(true);
            if (veil != null) veil.SetActive(false);
            Stingers.Play(StingerId.Boom, 0.8f, 0.8f, AudioBus.Effects);
        }

        private bool used;

        private void Update()
        {
            // Scale pulses by 5% either way at all times, dormant or active.
            transform.localScale = Vector3.one * (1f + Mathf.Sin(Time.time * 3f) * 0.05f);
            // A zero time step means the game is paused, so entering is ignored then.
            if (!IsActive || used || Player.Instance == null || Time.deltaTime <= 0f) return;
            Vector3 d = Player.Instance.Position - transform.position;
            // Vertical distance counts half, so the trigger is an ellipsoid twice as tall as it is
            // wide.
            d.y *= 0.5f;
            if (d.sqrMagnitude < radius * radius && GameBootstrap.Instance != null)
            {
                // Set before NextStage so the stage cannot advance twice.
                used = true;
                GameBootstrap.Instance.NextStage();
            }
        }
    }
}
