using UnityEngine;

namespace BrateNo
{
    // The infestation reading on an enemy: five small motes circling it, growing and turning
    // riper in colour as it fills. One set is repositioned each frame for whichever enemy is
    // doped most. The kit dresses it: Fire and Electric tint the motes, Beetle turns them
    // into little bugs, and Hazmat draws a biohazard mark under a bug in the quarantine.
    public class InfestMarker : MonoBehaviour
    {
        private static Mesh cube;
        private const int Dots = 5;
        private EnemyRef host;
        private Material dressMat;
        private MeshFilter[] filters;
        private readonly Transform[] dots = new Transform[Dots];
        private readonly Renderer[] renders = new Renderer[Dots];
        private int shownStep = -1;
        private int dressKey = -1;
        private Transform decal;
        private Renderer decalRenderer;
        private bool beetled;

        public void Dress(ExterminatorKit kit, float dt)
        {
            if (!host.Valid) return;
            Enemy e = host.Enemy;
            // A negative infestation counts as full.
            float fill = e.Infestation < 0f ? 1f : Mathf.Clamp01(e.Infestation);
            // Fill is held as five steps (0-4) so materials are only rebuilt when a step changes.
            int step = Mathf.RoundToInt(fill * 4f);
            bool hot = kit.FireLevel > 0 && e.IsBurning;
            int spark = PestLooks.Tier(kit.ZapLevel);
            int mode = hot ? 1 : (spark > 0 ? 2 : 0);
            int tier = hot ? PestLooks.Tier(kit.FireLevel) : spark;
            // One number holds mode, tier and step; each tier must stay below 10 and each step
            // below 10 for keys to stay distinct.
            int key = mode * 100 + tier * 10 + step;
            // The material check also catches Track replacing the materials with its own plain
            // toxic colour.
            if (key != dressKey || renders[0].sharedMaterial != dressMat)
            {
                dressKey = key;
                Color tox = Color.Lerp(ExterminatorKit.Toxic, ExterminatorKit.Ripe, step / 4f);
                Color col = tox;
                if (mode == 1)
                {
                    FireRopeLook f = FireRopeLooks.For(kit.FireLevel);
                    col = Color.Lerp(f.Outer, f.Core, step / 4f); col.a = 1f;
                }
                else if (mode == 2) col = Color.Lerp(tox, PestLooks.UV(spark), 0.55f);
                dressMat = Prims.GlowMat(col);
                foreach (var r in renders) r.sharedMaterial = dressMat;
            }
            Beetles(PestLooks.Tier(kit.BeetleLevel), fill);
            Mark(kit, e, fill);
            // The kit limits how often marker extras may spawn; when it refuses, the mote effects
            // are skipped for this call.
            if (!kit.TakeMarkerFx()) return;
            // Occasional extras on one mote: fire sparks on a burning bug, an arc between
            // motes for electric, or a flake of debris from the beetles.
            int i = Random.Range(0, Dots);
            var at = dots[i];
            // Dividing the chance by frame time keeps the spawn rate close to per-second: about 8
            // per second for sparks.
            if (hot && tier >= 2 && Random.value < dt * 8f)
                Fx.Burst(FxKind.Spark, at.position, FireRopeLooks.For(kit.FireLevel).Crack,
                         1, 1.5f, 0.05f, 0.3f, 0.02f);
            else if (spark >= 2 && fill >= 0.5f && Random.value < dt * (3f + spark))
                ZapArc.Play(at.position, dots[(i + 2) % Dots].position, PestLooks.UV(spark), 0.06f, 0.015f);
            else if (beetled && Random.value < dt * 4f)
                Fx.Burst(FxKind.Debris, at.position, MandibleLooks.Ichor, 1, 1.2f, 0.04f, 0.35f, 0.02f);
        }

        // Rebuild the whole dress on the next tick, the key too.
        private void ResetDress()
        {
            dressKey = -1;
            if (beetled) Beetles(0, 0f);
            if (decal != null) decal.gameObject.SetActive(false);
        }

        // With the beetle line the motes become bugs facing along their circle, their mesh
        // switching between busy and idle; without it they go back to cubes.
        private void Beetles(int tier, float fill)
        {
            if (filters == null)
            {
                filters = new MeshFilter[Dots];
                for (int i = 0; i < Dots; i++) filters[i] = dots[i].GetComponent<MeshFilter>();
                // The first mote's mesh is kept as the shared cube, so beetles can be swapped back
                // to cubes later.
                if (cube == null && filters[0] != null) cube = filters[0].sharedMesh;
            }
            if (tier <= 0)
            {
                if (!beetled) return;
                beetled = false;
                for (int i = 0; i < Dots; i++)
                {
                    if (filters[i] != null) filters[i].sharedMesh = cube;
                    dots[i].localRotation = Quaternion.identity;
                }
                return;
            }
            beetled = true;
            float swim = Time.time * (3f + fill * 6f);
            for (int i = 0; i < Dots; i++)
            {
                float a = swim + i * Mathf.PI * 2f / Dots;
                // This points each bug along the tangent of its circle, matching the angle Track
                // uses for positions.
                dots[i].localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
                bool busy = Mathf.Repeat(Time.time * 3.5f + i * 0.37f, 1f) < 0.7f;
                if (filters[i] != null) filters[i].sharedMesh = MandibleLooks.MarkerMesh(busy);
            }
        }

        // The biohazard mark on the ground beneath a marked bug while it stands in Hazmat's
        // quarantine; it spins slowly, and pulses once the fill is ready to detonate.
        private void Mark(ExterminatorKit kit, Enemy e, float fill)
        {
            bool quarantined = PestLooks.Tier(kit.HazmatLevel) >= 2 && kit.Quarantine != null
                        && kit.Quarantine.Covers(e.Position);
            if (!quarantined)
            {
                if (decal != null && decal.gameObject.activeSelf) decal.gameObject.SetActive(false);
                return;
            }
            if (decal == null)
            {
                var go = new GameObject("Biohazard");
                go.transform.SetParent(transform, false);
                go.layer = gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = AuraShapes.Biohazard();
                decalRenderer = go.AddComponent<MeshRenderer>();
                decalRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                decalRenderer.receiveShadows = false;
                decal = go.transform;
            }
            if (!decal.gameObject.activeSelf) decal.gameObject.SetActive(true);
            // The 0.7 here is the fill threshold for the pulsing detonation look.
            bool ignite = kit.HazmatDetonates && fill >= 0.7f;
            decalRenderer.sharedMaterial = QuarantineCordon.MarkMat(ignite);
            float breath = ignite ? 1.1f + 0.15f * Mathf.Sin(Time.time * 14f) : 1f;
            decal.localPosition = Vector3.down * (e.HalfHeight - 0.06f);
            decal.localRotation = Quaternion.Euler(0f, Time.time * 40f, 0f);
            // For radius 0.5 at full fill without pulsing, the scale is 0.85.
            decal.localScale = Vector3.one * ((e.Radius + 0.35f) * (0.75f + 0.25f * fill) * breath);
        }

        public static InfestMarker Create()
        {
            var go = new GameObject("Infestation");
            go.transform.SetParent(World.Root, false);
            var marker = go.AddComponent<InfestMarker>();
            for (int i = 0; i < Dots; i++)
            {
                marker.dots[i] = ModelKit.Part(go.transform, PrimitiveType.Cube, ExterminatorKit.Toxic,
                    Vector3.zero, Vector3.one * 0.08f, Vector3.zero, true, "Bug");
                marker.renders[i] = marker.dots[i].GetComponent<Renderer>();
            }
            // The marker starts inactive; it is shown only once it is given a host.
            go.SetActive(false);
            return marker;
        }

        public void Attach(Enemy e)
        {
            host = new EnemyRef(e);
            // Resetting the step forces Track to reapply the material on the next frame.
            shownStep = -1;
            ResetDress();
        }
    // Moves the motes around the tracked enemy; false once it is gone or clean.
    public bool Track()
    {
        // Exactly zero counts as clean. Any negative value stays tracked and shows as full.
        if (!host.Valid || host.Enemy.Infestation == 0f) return false;
        Enemy e = host.Enemy;
        float fill = e.Infestation < 0f ? 1f : Mathf.Clamp01(e.Infestation);
        transform.position = e.Position;
        float dist = e.Radius + 0.15f;
        float spin = Time.time * (3f + fill * 6f);
        for (int i = 0; i < Dots; i++)
        {
            float a = spin + i * Mathf.PI * 2f / Dots;
            float y = Mathf.Sin(spin * 1.7f + i) * 0.5f * e.HalfHeight;
            dots[i].localPosition = new Vector3(Mathf.Cos(a) * dist, y, Mathf.Sin(a) * dist);
            dots[i].localScale = Vector3.one * (0.05f + 0.08f * fill);
        }
        int step = Mathf.RoundToInt(fill * 4f);
        if (step != shownStep)
        {
            shownStep = step;
            Material m = Prims.GlowMat(Color.Lerp(ExterminatorKit.Toxic, ExterminatorKit.Ripe, step / 4f));
            foreach (var r in renders) r.sharedMaterial = m;
        }
        return true;
    }
    }
}
