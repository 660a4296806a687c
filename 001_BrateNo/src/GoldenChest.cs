/*
 * Animates a golden chest: while closed it sparks now and then when the player is within range,
 * and pulses red while an EquipmentStation on it or a parent is neither free nor exhausted and
 * cash is below the chest price. Open moves Update onto a clock that swings the lid, runs the
 * stored callback once and, if Vanish gave a start, shrinks and destroys the chest. Create sets
 * the lid that Update relies on.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Golden chest that glints now and then while closed and the player is near,
    /// swings its lid open with a creak and sparks, calls back once open and can shrink away
    /// afterwards. While the run can't afford it, it pulses red.</summary>
    public sealed class GoldenChest : MonoBehaviour
    {
        static readonly Color Gold = new Color(1f, 0.80f, 0.20f);
        static readonly Color Broke = new Color(0.85f, 0.10f, 0.08f);
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        const float OpenTime = 0.25f;
        const float CallbackTime = 0.3f;
        const float ShrinkTime = 0.3f;
        const float GlintRange = 60f;

        Transform lid;
        float glintTimer;
        float openClock, vanishAt = -1f;
        bool opening, called;
        System.Action onOpened;
        GameObject owner;
        Vector3 fullScale;
        EquipmentStation station;
        Renderer[] renderers;
        MaterialPropertyBlock block;
        float tint;

        public bool IsOpen => opening;

        public static GoldenChest Create(Transform parent)
        {
            var go = GoldenChestVisual.Create(parent, out var lid);
            go.transform.localScale = Vector3.one * 1.3f;
            var chest = go.AddComponent<GoldenChest>();
            chest.lid = lid;
            // A random start keeps several chests from glinting in step.
            chest.glintTimer = Random.value * 2f;
            return chest;
        }

        void Update()
        {
            var dt = Time.deltaTime;
            // A zero step, as when paused, freezes glints and the opening timeline.
            if (dt <= 0f) return;
            if (!opening)
            {
                UpdateBrokeTint(dt);
                glintTimer -= dt;
                if (glintTimer <= 0f)
                {
                    glintTimer = 1.8f + Random.value;
                    var player = Player.Instance;
                    // Comparing squared distance with 60² avoids a square root.
                    if (player != null && (player.Position - transform.position).sqrMagnitude < GlintRange * GlintRange)
                        Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 0.7f, Gold,
                            1, 0.8f, 0.10f, 0.7f, 0.4f);
                }
                return;
            }
            openClock += dt;
            var t = Mathf.Clamp01(openClock / OpenTime);
            // Ease-out cubic plus a sine bump that is 0 at both ends: at t = 0.7 the factor is
            // about 0.973 + 0.097, near 120°, before it settles at 112°. The negative x angle
            // lifts the front edge about the hinge.
            var ease = 1f - Mathf.Pow(1f - t, 3f);
            lid.localRotation = Quaternion.Euler(-(ease + Mathf.Sin(t * Mathf.PI) * 0.12f) * 112f, 0f, 0f);
            // By 0.3 s the 0.25 s swing has finished; called limits this to one invoke.
            if (!called && openClock >= CallbackTime)
            {
                called = true;
                onOpened?.Invoke();
            }
            // vanishAt counts from Open, not from Vanish, and this branch only runs once opening.
            if (vanishAt >= 0f && openClock >= vanishAt)
            {
                var shrink = 1f - Mathf.Clamp01((openClock - vanishAt) / ShrinkTime);
                transform.localScale = fullScale * shrink;
                if (shrink <= 0f)
                {
                    Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.4f,
                        new Color(1f, 0.85f, 0.45f, 0.6f), 6, 1.5f, 0.35f, 0.5f, 0.1f);
                    Destroy(owner != null ? owner : gameObject);
                }
            }
        }

        public void Open(System.Action opened)
        {
            // A repeat call runs its own callback at once only if the first has already fired;
            // otherwise it returns without keeping it.
            if (opening) { if (called) opened?.Invoke(); return; }
            opening = true;
            onOpened = opened;
            // Tint updates stop once opening, so any red is cleared here.
            if (tint > 0f) ApplyTint(0f);
            var at = transform.position + Vector3.up * 0.9f;
            Sfx.Play(SfxId.ChestCreak, 0.8f, 1.1f, 0f);
            Fx.Burst(FxKind.Spark, at, Gold, 30, 6f, 0.16f, 0.8f, 0.3f);
            Fx.Burst(FxKind.Debris, at, new Color(1f, 0.75f, 0.10f), 16, 5f, 0.11f, 0.8f, 0.2f);
        }

        //  red pulse while the run can't afford the chest price

        const float BrokeTint = 0.3f;
        const float PulsePeriod = 1.4f; //  seconds

        void UpdateBrokeTint(float dt)
        {
            if (station == null) station = GetComponentInParent<EquipmentStation>();
            var economy = RunEconomy.Instance;
            // The pulse runs 0 to 0.3 and back every 1.4 s; otherwise, including with no station
            // or economy, the tint falls toward 0 at 2 per second, clearing 0.3 in 0.15 s.
            var target = station != null && !station.Free && !station.Exhausted
                && economy != null && economy.Wallet.Cash < economy.ChestPrice
                ? BrokeTint * (0.5f - 0.5f * Mathf.Cos(Time.time * Mathf.PI * 2f / PulsePeriod))
                : Mathf.MoveTowards(tint, 0f, dt * 2f);
            // Skipping unchanged values stops property blocks being rewritten every frame once the
            // tint settles.
            if (!Mathf.Approximately(target, tint)) ApplyTint(target);
        }

        void ApplyTint(float k)
        {
            tint = k;
            if (renderers == null) renderers = GetComponentsInChildren<Renderer>();
            if (block == null) block = new MaterialPropertyBlock();
            foreach (var r in renderers)
            {
                var shared = r.sharedMaterials;
                for (var i = 0; i < shared.Length; i++)
                {
                    var source = shared[i];
                    if (source == null) continue;
                    // The block is reused, so clearing it keeps one slot's colours out of the
                    // next.
                    block.Clear();
                    if (source.HasProperty(BaseColorId))
                        block.SetColor(BaseColorId, Color.Lerp(source.GetColor(BaseColorId), Broke, k));
                    if (source.HasProperty(ColorId))
                        block.SetColor(ColorId, Color.Lerp(source.GetColor(ColorId), Broke, k));
                    if (source.IsKeywordEnabled("_EMISSION") && source.HasProperty(EmissionId))
                        block.SetColor(EmissionId, Color.Lerp(source.GetColor(EmissionId), Broke, k));
                    r.SetPropertyBlock(block, i);
                }
            }
        }

        public void Vanish(float after, GameObject root)
        {
            // after is measured in seconds on openClock; root, if not null, is destroyed instead
            // of this object.
            vanishAt = after;
            owner = root;
            fullScale = transform.localScale;
        }
    }
}
