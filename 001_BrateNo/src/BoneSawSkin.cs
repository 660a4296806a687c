using UnityEngine;

namespace BrateNo
{
    /// <summary>The Bone Saw's body: one saw that swaps to its tier's mesh, swells with the flash, and from tier 3 throws the odd soul spark off its edge.</summary>
    public static class BoneSawSkin
    {
        public static void Build(Transform t)
        {
            GraveMeshes.Attach(t, "Saw", GraveMeshes.Saw(1, out var mat), mat, out _);
        }

        public static void Animate(Transform skin, float t, int i, float flash, int tier)
        {
            // Does nothing until Build has added the saw as the first child.
            if (skin.childCount == 0) return;
            tier = Mathf.Clamp(tier, 1, 5);
            var saw = skin.GetChild(0);
            // Swap mesh and material only when the tier changes, not every frame.
            var filter = saw.GetComponent<MeshFilter>();
            var mesh = GraveMeshes.Saw(tier, out var mat);
            if (filter != null && filter.sharedMesh != mesh)
            {
                filter.sharedMesh = mesh;
                saw.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            saw.localScale = Vector3.one * (1f + 0.18f * flash);
            // About 2 + tier sparks per second on average, from tier 3 up.
            if (tier >= 3 && Random.value < Time.deltaTime * (2f + tier))
                using (AttackFx.Scope _ = AttackFx.Begin()) Fx.Burst(FxKind.Spark, skin.TransformPoint(Random.insideUnitCircle.normalized * 0.7f),
                    GraveVoxels.Soul, 1, 0.8f, 0.07f, 0.3f, 0.02f);
        }
    }
}
