using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The detonation. Every ordinary enemy in range is obliterated at once, while bosses and
    /// puppets only lose a slice. The rest is the mushroom: two lights, three rings, fogged smoke
    /// and a short white flash over the screen.
    /// </summary>
    public sealed class NukeBlast : MonoBehaviour
    {
        /// <summary>The blast radius.</summary>
        public static float Radius = 40f;

        /// <summary>Share of its maximum health a boss or puppet loses. A nuke thins
        /// them; it does not finish them.</summary>
        public static float BossShare = 0.1f;

        static readonly List<Enemy> caught = new List<Enemy>();

        // Warm white to orange core, sooty smoke, toxic green for the readout.
        static readonly Color Hot = new Color(1.00f, 0.95f, 0.75f);
        static readonly Color Fire = new Color(1.00f, 0.50f, 0.12f);
        static readonly Color Toxic = new Color(0.75f, 1.00f, 0.25f);
        static readonly Color Smoke = new Color(0.30f, 0.27f, 0.24f);
        static readonly Color Dust = new Color(0.42f, 0.36f, 0.30f);

        const float CloudHeight = 30f;        // the rise asymptote, and the starting intensity of the fireball light

        /// <summary>True while <see cref="Detonate"/> is applying its damage.</summary>
        public static bool Detonating { get; private set; }

        Light flash;
        Light fireball;
        Vector3 at;
        float t, nextPuff;
        bool ring2, ring3;
        const float Life = 6f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Detonating = false; caught.Clear(); }

        /// <summary>Detonates at the given ground point. Returns the number of enemies wiped.</summary>
        public static int Detonate(Vector3 ground)
        {
            int kills = 0;
            // Bosses and puppets are queried too; the IsBoss branch below takes only a slice from them.
            EnemyRegistry.Query(ground + Vector3.up, Radius, caught);
            // Raised before any damage so that death handlers run during the sweep can tell a nuke
            // kill apart; the finally block lowers it and empties the shared list even if a
            // handler throws.
            Detonating = true;
            try
            {
                foreach (var e in caught)
                {
                    if (e == null || !e.IsAlive) continue;
                    Vector3 away = e.Position - ground; away.y = 0f;
                    // An enemy standing almost exactly on the ground point has no usable
                    // direction, so it is pushed along world forward instead of getting a zero or
                    // unstable normal.
                    away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;

                    // Bosses and puppets lose a tenth of their maximum health by default, so a
                    // boss at 1000 max health drops 100 per nuke whatever its current health.
                    if (e.IsBoss || e.IsPuppet)
                        e.TakeDamage(e.MaxHealth * BossShare, true, away * 6f, EquipmentDamage.Other);
                    else
                    {
                        e.Obliterate(away * 16f);
                        // Only obliterated enemies count towards the returned total and the popup
                        // text; damaged bosses do not.
                        kills++;
                    }
                }
            }
            finally { Detonating = false; caught.Clear(); }

            ThirdPersonCamera.Shake(0.85f);
            Sfx.PlayAt(SfxId.FireballBoom, ground, 1f, 650f, 0.58f, 40f);
            Sfx.PlayAt(SfxId.DragonRumble, ground, 0.5f, 900f, 0.8f, minDistance: 80f);
            var player = Player.Instance;
            // The readout appears over the player when there is one, since the blast point may be
            // off to the side or behind the camera.
            DamagePopups.Spawn((player != null ? player.Position : ground) + Vector3.up * 2.2f,
                kills > 0 ? $"NUKE!  {kills} WIPED" : "NUKE!", Toxic, 1.9f);

            // The mushroom.
            Vector3 mid = ground + Vector3.up * 0.5f;
            Fx.Burst(FxKind.Spark, mid, Hot,  180, 60f, 0.7f, 1.4f, 2f);
            Fx.Burst(FxKind.Spark, mid, Fire, 140, 34f, 0.8f, 2.0f, 3f);
            Fx.Burst(FxKind.Spark, mid, Toxic, 60, 22f, 0.5f, 1.6f, 2f);
            Fx.Burst(FxKind.Debris, mid, Dust, 80, 26f, 0.5f, 2.4f, 4f);
            Fx.Burst(FxKind.Puff, mid, Fire, 60, 14f, 7f, 1.6f, 3f);
            Fx.Ring(ground + Vector3.up * 0.4f, Hot, Radius, 80, 4.5f);

            var go = new GameObject("Nuke blast");
            // Parented to the current stage when there is one, so the effect is torn down along
            // with the stage.
            go.transform.SetParent(StageDirector.Current != null ? StageDirector.Current.transform : World.Root, true);
            go.transform.position = ground;
            // Damage has already been dealt; this component only plays the lingering visuals for
            // Life seconds.
            go.AddComponent<NukeBlast>().Begin(ground);

            ComicMoments.Nuke(kills);
            return kills;
        }

        void Begin(Vector3 point)
        {
            at = point;
            flash    = MakeLight("Nuke flash",    new Color(1.0f, 0.95f, 0.80f), 220f, 200f);
            flash.transform.localPosition = Vector3.up * 8f;
            // Starts at CloudHeight intensity, which Update drains at 9 per second, so the
            // fireball light is dark after about 3.3 seconds.
            fireball = MakeLight("Nuke fireball", new Color(1.0f, 0.45f, 0.12f), 70f,  CloudHeight);
        }

        Light MakeLight(string name, Color color, float range, float intensity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = color; l.range = range; l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>
        /// Rises from 3 towards 30: about 16.2 after one second and 26.2 after three, never
        /// reaching 30.
        /// </summary>
        float Height => 3f + (CloudHeight - 3f) * (1f - Mathf.Exp(-t * 0.9f)); // fast at first, then a slow roll

        void Update()
        {
            float dt = Time.deltaTime;
            // Skips paused frames so the timeline, puffs and rings stay frozen rather than jumping
            // ahead.
            if (dt <= 0f) return;
            t += dt;
            float h = Height;

            flash.intensity    = 200f * Mathf.Exp(-t * 3f);
            fireball.transform.localPosition = Vector3.up * h;
            // Flickers between 85% and 115% of the fading base so the fireball never reads as
            // steady.
            fireball.intensity = Mathf.Max(0f, CloudHeight - t * 9f) * (0.85f + 0.15f * Mathf.Sin(t * 17f));

            if (!ring2 && t > 0.15f) { ring2 = true; Fx.Ring(at + Vector3.up * 0.4f, Fire, Radius * 0.8f, 72, 4f); }
            if (!ring3 && t > 0.40f) { ring3 = true; Fx.Ring(at + Vector3.up * 0.4f, Dust, Radius * 1.1f, 64, 5.0f); }

            // Smoke is emitted only for the first 3.2 seconds, at most once every 0.04 seconds, so
            // the puff count does not grow with frame rate.
            if (t < 3.2f && t >= nextPuff)
            {
                nextPuff = t + 0.04f;
                float age = Mathf.Clamp01(t / 2f);
                // The cap widens as it rises, from 4 at ground height to about 14.5 at 30.
                float spread = 4f + h * 0.35f;

                // Column between ground and cap.
                for (int i = 0; i < 2; i++)
                {
                    // The column narrows from a 3.5 to a 2 radius over the first two seconds.
                    Vector2 o = UnityEngine.Random.insideUnitCircle * Mathf.Lerp(3.5f, 2f, age);
                    Fx.Burst(FxKind.Puff, at + new Vector3(o.x, UnityEngine.Random.Range(0f, h * 0.85f), o.y),
                        Color.Lerp(Fire, Smoke, age + 0.2f), 1, 1f, 4.5f, 2.5f, 0.5f);
                }

                // Cap: darker towards its rim.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 o = UnityEngine.Random.insideUnitCircle * spread;
                    // Colour shifts towards smoke with age and distance from the cap centre; the
                    // clamp keeps the Lerp factor within 0 to 1.
                    var c = Color.Lerp(Fire, Smoke, Mathf.Clamp01(age + o.magnitude / spread * 0.5f));
                    Fx.Burst(FxKind.Puff, at + new Vector3(o.x, h + UnityEngine.Random.Range(-2f, 2f), o.y),
                        c, 1, 2f, 7f, 3f, 1f);
                }
            }

            // Destroying the object also removes the two child lights and ends the screen flash.
            if (t > Life) Destroy(gameObject);
        }

        void OnGUI()
        {
            // Flash alpha starts at 0.6 and falls below 0.01 after about a second, after which
            // nothing is drawn.
            float a = 0.6f * Mathf.Exp(-t * 4f);
            // Drawing only on Repaint avoids filling the screen again for layout and input events.
            if (a < 0.01f || Event.current.type != EventType.Repaint) return;
            // A lower depth draws over GUI drawn by scripts with a higher depth.
            GUI.depth = -10;
            GUI.matrix = Matrix4x4.identity;
            UIKit.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(1f, 0.97f, 0.88f, a));
        }
    }
}
