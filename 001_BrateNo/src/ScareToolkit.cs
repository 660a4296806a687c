using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // A spawn that is not a spawner's.
    //
    //   What Ambush does: A scare's enemy: a grounded type from the spawner's list, picked by spawn
    // weight, within the population limit. A client asks the host for it instead.
    public static class Ambush
    {
        public static Enemy SpawnAt(Vector3 point)
        {
            if (Coop.IsClient) { CoopWorld.RequestAmbush(point); return null; }
            var spawner = Object.FindAnyObjectByType<EnemySpawner>();
            // No enemy comes if there is no spawner, it has no types, or the enemy count is
            // already at the cap.
            if (spawner == null || spawner.enemyTypes.Count == 0 || EnemyRegistry.All.Count >= spawner.CurrentPopulationLimit)
                return null;
            float run = GameManager.Instance != null ? GameManager.Instance.RunTime : 0f;
            EnemyDefinition definition = null;
            float total = 0f;
            // Flying types are left out, so an ambush always comes from a grounded type that is
            // available at this point in the run.
            foreach (var t in spawner.enemyTypes) if (!t.flying && t.IsAvailableAt(run)) total += t.spawnWeight;
            float pick = Random.value * total;
            foreach (var t in spawner.enemyTypes)
                if (!t.flying && t.IsAvailableAt(run))
                {
                    pick -= t.spawnWeight;
                    // A weighted pick. With weights 1 and 3, a roll below 1 picks the first type,
                    // and anything from 1 to 4 picks the second.
                    if (pick <= 0f) { definition = t; break; }
                }

            // Falls back to the first listed type, even a flying one, when nothing qualifies or
            // the total weight is zero.
            if (definition == null) definition = spawner.enemyTypes[0];
            // Ground is searched from half a unit above the point, so a point placed slightly
            // below the floor still lands on top of it.
            if (World.TryGround(point, point.y + 0.5f, out float y)) point.y = y;
            return spawner.Spawn(definition, point);
        }

        // A ring of them around a point; returns how many came.
        public static int SpawnAround(Vector3 center, int count, float minRadius, float maxRadius)
        {
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Evenly spaced, with a jitter of up to half a slot. For 8 enemies each slot is
                // 45°, shifted by up to 22.5°.
                float angle = (i + Random.value * 0.5f) * Mathf.PI * 2f / count;
                var point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                    * Random.Range(minRadius, maxRadius);
                // A point with no ground beneath it is skipped, so the count returned can be lower
                // than asked for.
                if (!World.TryGround(point, center.y, out float gy)) continue;
                point.y = gy;
                if (SpawnAt(point) != null) spawned++;
            }

            return spawned;
        }
    }

    // The jump scare beats.
    //
    //   What ScareTrigger does: The shared heart of them: the player comes within `radius` on the same
    // floor during a run, and the beat fires once.
    public abstract class ScareTrigger : MonoBehaviour
    {
        public float radius = 6f;

        public bool Fired { get; private set; }

        protected abstract void Fire();

        protected virtual void Update()
        {
            // A zero delta time means the game is paused, so nothing fires then.
            if (Fired || Time.deltaTime <= 0f) return;
            var player = Player.Instance;
            if (player == null) return;
            var gm = GameManager.Instance;       // Only in a run: not from the pause
            if (gm != null && !gm.IsPlaying) return;   // menu.
            var delta = player.Position - transform.position;
            // The floor check compares height only; the radius below is measured flat.
            if (Mathf.Abs(delta.y) > 6f) return;  // Another floor: not "close".
            delta.y = 0f;
            if (delta.sqrMagnitude > radius * radius) return;
            Fired = true;
            Fire();
        }

        // Whether the point is in front of the camera.
        protected static bool PlayerLooksAt(Vector3 p, float minDot = 0.55f)
        {
            var cam = Camera.main;
            return cam != null && Vector3.Dot(cam.transform.forward, (p - cam.transform.position).normalized) > minDot;
        }
    }

    // A hidden figure drops down on the player and lands, hard.
    public class DropScare : ScareTrigger
    {
        public Transform body;            // The posed thing itself.
        public float dropHeight = 4f;

        Vector3 rest;
        Renderer[] renderers;

        protected void Start()
        {
            // A scare with no body is switched off, so it never fires.
            if (body == null) { enabled = false; return; }
            rest = body.position;
            // The body waits hidden at the drop height until the scare fires.
            body.position = rest + Vector3.up * dropHeight;
            renderers = body.GetComponentsInChildren<Renderer>();
            foreach (var r in renderers) r.enabled = false;
        }

        protected override void Fire() => StartCoroutine(Drop());

        IEnumerator Drop()
        {
            foreach (var r in renderers) r.enabled = true;
            Stingers.Play(StingerId.Creak, 0.8f, 1.3f, AudioBus.Effects);
            const float fall = 0.24f;                 // Accelerating: gravity all the way down.
            float t = 0f;
            while (t < fall)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / fall);
                // Uses 1 − k², so the body falls slowly at first and fast at the end. Halfway
                // through the time it has fallen a quarter of the height.
                body.position = rest + Vector3.up * dropHeight * (1f - k * k);
                yield return null;
            }

            Stingers.Play(StingerId.Screech, 1f, 1f, AudioBus.Effects);
            Stingers.Play(StingerId.Slam, 0.6f, 0.7f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.7f);
            var sway = body.GetComponent<Sway>();
            float baseAmp = sway != null ? sway.amplitude : 0f;
            t = 0f;
            while (t < 2.5f)
            {
                // A damped bounce. It first dips 0.35 units below the rest pose, then dies out
                // within about a second.
                body.position = rest + Vector3.up * (-0.35f * Mathf.Exp(-t * 5f) * Mathf.Cos(t * 16f));
                // The sway's amplitude is raised after landing and decays back toward its original
                // value, which is never restored exactly.
                if (sway != null) sway.amplitude = baseAmp + 20f * Mathf.Exp(-t * 1.2f);
                yield return null;
                t += Time.deltaTime;
            }

            body.position = rest;   // Back to the pose, where it started.
        }
    }

    // The ground bursts at each point and an enemy comes out of it, one after another.
    public class AmbushScare : ScareTrigger
    {
        public List<Vector3> points = new List<Vector3>();
        public bool dirtBurst;
        public bool splash;               // Water welling up before the horrors.

        protected override void Fire() => StartCoroutine(Burst());

        IEnumerator Burst()
        {
            Stingers.Play(StingerId.Rumble, 0.9f, 1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.35f);
            yield return new WaitForSeconds(0.5f);
            Stingers.Play(StingerId.Screech, 0.7f, 0.8f, AudioBus.Effects);
            var dirt = splash    // Water, dirt, or stone (default).
                ? new Color(0.22f, 0.3f, 0.32f)
                : dirtBurst ? new Color(0.17f, 0.12f, 0.08f) : new Color(0.3f, 0.28f, 0.27f);
            foreach (var p in points)
            {
                Fx.Burst(FxKind.Debris, p + Vector3.up * 0.3f, dirt, 22, 7f, 0.22f, 1.1f, 0.4f);
                Fx.Burst(FxKind.Puff, p + Vector3.up * 0.5f, dirt * 0.8f, 8, 2f, 1.2f, 1.4f, 0.4f);
                Stingers.PlayAt(StingerId.Burst, p, 1f, 30f, Random.Range(0.8f, 1.1f), AudioBus.Effects);
                // On a client this only sends a request, so enemies arrive whenever the host
                // spawns them.
                Ambush.SpawnAt(p);
                ThirdPersonCamera.Shake(0.25f);
                yield return new WaitForSeconds(Random.Range(0.06f, 0.18f));   // One at a time: a wave, not the frame.
            }
        }
    }

    // The same beat, no enemies: a stinger and a shake.
    public class StingerScare : ScareTrigger
    {
        public StingerId stinger = StingerId.Scream;
        public float volume = 1f;
        public bool positional;            // From the trigger's spot; else in the ear.

        protected override void Fire()
        {
            if (positional) Stingers.PlayAt(stinger, transform.position, volume, 25f, 1f, AudioBus.Effects);
            else Stingers.Play(stinger, volume, 1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.3f);
        }
    }

    // Lights out: every torch in the gallery snuffs one by one, farthest first, the storm's darkness
    // falls, two heartbeats, a shriek and a ring of enemies around the player; then the darkness lifts
    // and the torches come back the other way. The torches go out and back in through the level's own
    // LevelLights where there is one.
    public class LightsOutScare : ScareTrigger
    {
        public List<Light> lights = new List<Light>();    // The gallery's torches.
        public int ambush = 8;

        protected override void Fire() => StartCoroutine(Run());

        IEnumerator Run()
        {
            var player = Player.Instance;
            var levelLights = GetComponentInParent<LevelLights>();   // null on a level without it.
            // The list is sorted in place and keeps that order, which the return loop relies on.
            lights.RemoveAll(l => l == null);
            var near = player != null ? player.Position : transform.position;
            lights.Sort((a, b) => (b.transform.position - near).sqrMagnitude
                .CompareTo((a.transform.position - near).sqrMagnitude));   // Ends with the nearest.
            foreach (var torch in lights)
            {
                // LevelLights gets to snuff the torch when there is one, so its own handling of
                // the lights stays in step.
                if (levelLights != null) levelLights.Snuff(torch, true); else torch.enabled = false;
                Stingers.PlayAt(StingerId.Snuff, torch.transform.position, 0.8f, 25f, Random.Range(0.8f, 1.2f), AudioBus.Effects);
                yield return new WaitForSeconds(0.14f);
            }
            var storm = Storm.Instance;
            for (float t = 0f; t < 0.6f; t += Time.deltaTime)   // The darkness falls.
            {
                // The darkness ramps up to 0.92 and never reaches full black.
                if (storm != null) storm.Darkness = Mathf.Clamp01(t / 0.6f) * 0.92f;
                yield return null;
            }
            Stingers.Play(StingerId.Heartbeat, 0.9f, 1f, AudioBus.Effects);
            yield return new WaitForSeconds(1.1f);
            Stingers.Play(StingerId.Heartbeat, 1f, 1.1f, AudioBus.Effects);
            yield return new WaitForSeconds(0.9f);
            // The player is read again here, since it may have changed over the two seconds since
            // the start.
            player = Player.Instance;
            if (player != null) Ambush.SpawnAround(player.Position, ambush, 4.5f, 8f);
            Stingers.Play(StingerId.Shriek, 1f, 1f, AudioBus.Effects);
            Stingers.Play(StingerId.Boom, 0.7f, 1f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.8f);
            yield return new WaitForSeconds(0.15f);
            if (storm != null) storm.Darkness = 0f;
            // Runs through the sorted list in reverse, nearest torch first. Three torches relight
            // per frame.
            for (int i = lights.Count - 1; i >= 0; i--)      // Back the other way: the glow walks home.
            {
                if (lights[i] == null) continue;
                if (levelLights != null) levelLights.Snuff(lights[i], false); else lights[i].enabled = true;
                if (i % 3 == 0) yield return null;
            }
        }
    }

    // A head that turns to track the walker while the camera is not on it, and creaks when it is
    // caught having turned. Up close and facing the player, it swaps to its eyes variant.
    public class WatchingHead : MonoBehaviour
    {
        public float maxTurn = 150f;       // Degrees either side.
        public float turnSpeed = 140f;     // Degrees per second, camera not watching.
        public float range = 40f;
        public Mesh eyesMesh;              // The eyes variant (set by the builder).
        public Material[] eyesMaterials;

        MeshFilter filter;
        MeshRenderer meshRenderer;
        Mesh baseMesh;
        Material[] baseMaterials;
        float baseYaw, yaw, yawWhenSeen, lastGrind;
        /// <summary>
        /// Starts as seen, so the first frame does not count as being caught.
        /// </summary>
        bool wasSeen = true, eyesOn;

        void Start()
        {
            filter = GetComponent<MeshFilter>();
            meshRenderer = GetComponent<MeshRenderer>();
            if (filter != null) baseMesh = filter.sharedMesh;
            if (meshRenderer != null) baseMaterials = meshRenderer.sharedMaterials;
            baseYaw = yaw = yawWhenSeen = transform.eulerAngles.y;
        }

        void Update()
        {
            var player = Player.Instance;
            var cam = Camera.main;
            if (player == null || cam == null || Time.deltaTime <= 0f) return;
            var to = player.Position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > range * range) return;
            var dir = transform.position + Vector3.up * 0.3f - cam.transform.position;
            bool seen = Vector3.Dot(cam.transform.forward, dir.normalized) > 0.5f;
            // Measured at 180°, the head would face straight along +z.
            float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg + 180f;   // Forward is -z: +180.
            // The turn is limited around the pose it started in. With maxTurn 150, it never goes
            // beyond ±150° of the base yaw.
            float wanted = Mathf.Clamp(Mathf.DeltaAngle(baseYaw, want), -maxTurn, maxTurn);
            // The head only moves while the camera looks away.
            if (!seen)
                yaw = Mathf.MoveTowardsAngle(yaw, baseYaw + wanted, turnSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Euler(transform.eulerAngles.x, yaw, transform.eulerAngles.z);
            if (seen && !wasSeen)   // Caught: one creak if it has turned a good way since last seen.
            {
                // The grind plays only after a turn of more than 35°, and at most once every 6
                // seconds.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, yawWhenSeen)) > 35f && Time.time - lastGrind > 6f)
                {
                    lastGrind = Time.time;
                    Stingers.PlayAt(StingerId.Grind, transform.position, 0.6f, 18f, Random.Range(0.9f, 1.1f), AudioBus.Effects);
                }
                yawWhenSeen = yaw;
            }
            wasSeen = seen;
            // Once the head faces the player up close, its eyes show.
            bool eyed = Mathf.Abs(Mathf.DeltaAngle(yaw, want)) < 18f && to.magnitude < range * 0.6f;
            if (eyed != eyesOn && eyesMesh != null && filter != null)
            {
                eyesOn = eyed;
                filter.sharedMesh = eyed ? eyesMesh : baseMesh;
                meshRenderer.sharedMaterials = eyed ? eyesMaterials : baseMaterials;
            }
        }
    }

    // A portrait whose eyes come on while the walker is near and looking away, and go off once it
    // has been looked at for half a second, or when the walker is far off.
    public class PortraitEyes : MonoBehaviour
    {
        public Mesh eyesMesh;
        public Material[] eyesMaterials;

        MeshFilter filter;
        MeshRenderer meshRenderer;
        Mesh baseMesh;
        Material[] baseMaterials;
        float seenFor;
        bool on;

        void Start()
        {
            filter = GetComponent<MeshFilter>();
            meshRenderer = GetComponent<MeshRenderer>();
            baseMesh = filter.sharedMesh;
            baseMaterials = meshRenderer.sharedMaterials;
        }

        void Update()
        {
            var player = Player.Instance;
            var cam = Camera.main;
            if (player == null || cam == null) return;
            float distance = Vector3.Distance(player.Position, transform.position);
            var dir = transform.position + Vector3.up * 1f - cam.transform.position;
            bool faced = Vector3.Dot(cam.transform.forward, dir.normalized) > 0.8f;
            seenFor = faced ? seenFor + Time.deltaTime : 0f;
            // Hysteresis. The eyes come on only while the portrait is not being faced and the
            // player is within 16 units; once on, they stay on until the portrait has been faced
            // for more than half a second.
            bool want = on ? (!faced || seenFor <= 0.5f) : (!faced && distance < 16f);
            // Beyond 30 units the eyes are always off, whatever the state.
            if (distance > 30f) want = false;
            if (want == on) return;
            on = want;
            filter.sharedMesh = on ? eyesMesh : baseMesh;
            meshRenderer.sharedMaterials = on ? eyesMaterials : baseMaterials;
        }
    }

    // A chandelier sways, creaks, falls straight down and crashes: enemies under it take a heavy hit,
    // and its light flickers and dims.
    public class ChandelierDrop : ScareTrigger
    {
        public Transform chandelier;       // The chandelier itself.
        public Light chandelierLight;      // Centre light: flickers and dims on impact.
        public float floorY;               // The ground under it.
        protected override void Fire() => StartCoroutine(Fall());

        IEnumerator Fall()
        {
            var sway = chandelier.GetComponent<Sway>();
            if (sway != null) sway.amplitude = 12f;
            Stingers.PlayAt(StingerId.Creak, chandelier.position, 1f, 40f, 0.7f, AudioBus.Effects);
            yield return new WaitForSeconds(0.55f);
            // The sway is removed so it cannot move the chandelier while it falls.
            if (sway != null) Object.Destroy(sway);
            Stingers.PlayAt(StingerId.Creak, chandelier.position, 1f, 40f, 1.4f, AudioBus.Effects);
            float v = 0f;
            // The bottom of the chandelier is taken to sit 4.1 units below its pivot.
            float bottom = chandelier.position.y - 4.1f;
            while (bottom > floorY)
            {
                // Acceleration of 30 units/s², so a 4-unit drop takes about half a second.
                v += 30f * Time.deltaTime;
                float drop = v * Time.deltaTime;
                chandelier.position += Vector3.down * drop;
                bottom -= drop;
                yield return null;
            }
            // Takes back the overshoot from the last frame's step.
            chandelier.position += Vector3.up * (floorY - bottom);   // Bottom exactly on the floor.
            chandelier.rotation = Quaternion.Euler(Random.Range(-14f, 14f), chandelier.eulerAngles.y, Random.Range(-14f, 14f));
            var spot = new Vector3(chandelier.position.x, floorY, chandelier.position.z);
            Stingers.Play(StingerId.Boom, 1f, 1f, AudioBus.Effects);
            Stingers.PlayAt(StingerId.Slam, spot, 1f, 50f, 0.6f, AudioBus.Effects);
            ThirdPersonCamera.Shake(0.9f);
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.5f, new Color(0.2f, 0.2f, 0.22f), 30, 9f, 0.18f, 1f, 1f);
            Fx.Burst(FxKind.Spark, spot + Vector3.up * 0.5f, new Color(1f, 0.7f, 0.3f), 30, 8f, 0.1f, 0.5f, 1f);
            // Whoever was standing under it.
            var hit = new List<Enemy>();
            EnemyRegistry.Query(spot, 5f, hit);
            // The hits go through a copy, since a killed enemy may change the list.
            foreach (var enemy in hit.ToArray())
                if (enemy.IsAlive) enemy.TakeDamage(400f, true, (enemy.Position - spot).normalized * 10f);
            // The light: a flicker, then dimmed.
            if (chandelierLight != null)
            {
                // Six toggles, an even number, so the light ends up in the state it started in.
                for (int i = 0; i < 6; i++)
                {
                    chandelierLight.enabled = !chandelierLight.enabled;
                    yield return new WaitForSeconds(Random.Range(0.05f, 0.15f));
                }
            }

            if (chandelierLight != null) chandelierLight.intensity *= 0.35f;
        }
    }
}
