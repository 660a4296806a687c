using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The road sign re-read as a STOP / GO flipper: a two-sided paddle on a rig point that spins round when
    /// the light changes, lettering the true way round on the front and reversed on the far face.
    /// </summary>
    public class TrafficSign : MonoBehaviour
    {
        public enum Face { Stop, Go }

        public GameObject StopFace;
        public GameObject GoFace;
        private Face showing = Face.Stop;
        private float spin = 1f;

        public void Show(Face face)
        {
            // Asking again for the face already showing does nothing, so the sign is not respun
            // every frame.
            if (face == showing) return;
            showing = face;
            spin = 0f;
        }

        private void Update()
        {
            if (spin >= 1f) return;
            // A full turn takes 0.25s.
            spin = Mathf.Min(1f, spin + Time.deltaTime / 0.25f);
            // Swap the lettering halfway through the spin.
            if (spin >= 0.5f)
            {
                StopFace.SetActive(showing == Face.Stop);
                GoFace.SetActive(showing == Face.Go);
            }
            // The paddle turns 360°, so it ends at the same orientation with the new face in
            // front.
            transform.localRotation = Quaternion.Euler(0f, 360f * ProcAnim.Smooth01(spin), 0f);
        }

        /// <summary>Build the flipper paddle, at the transform it's handed — a "Sign" point on the rig.</summary>
        public static TrafficSign Build(Transform parent, float size)
        {
            var root = ModelKit.Pivot(parent, "Sign Face");
            var flipper = root.gameObject.AddComponent<TrafficSign>();
            flipper.StopFace = BuildFace(root, "STOP", CrossingGuardKit.StopRed, size).gameObject;
            flipper.GoFace = BuildFace(root, "GO", CrossingGuardKit.GoGreen, size).gameObject;
            // Starts on STOP, matching the component's default showing field, so the first
            // Show(Stop) does nothing.
            flipper.GoFace.SetActive(false);
            return flipper;
        }

        private static Transform BuildFace(Transform parent, string word, Color color, float size)
        {
            var face = ModelKit.Pivot(parent, word);
            // A coloured plate inside a white rim, so the octagon reads at a glance.
            ModelKit.MeshPart(face, ModelKit.Octagon, Color.white, Vector3.zero, new Vector3(size, size, 0.03f), Vector3.zero, flat: false, "Border");
            ModelKit.MeshPart(face, ModelKit.Octagon, color, Vector3.zero, new Vector3(size * 0.88f, size * 0.88f, 0.045f), Vector3.zero, flat: true, "Plate");
            // Longer words get smaller glyphs: STOP is drawn at 0.032 of size, GO at 0.05.
            float glyph = size * (word.Length > 2 ? 0.032f : 0.05f);
            // The front lettering is turned 180° so it reads the right way round from the front.
            ModelKit.MeshPart(face, Shapes.PaintedText(word), Color.white, new Vector3(0f, 0f, 0.025f), Vector3.one * glyph, new Vector3(0f, 180f, 0f), flat: false, word + " Front").localScale = Vector3.one * glyph;
            ModelKit.MeshPart(face, Shapes.PaintedText(word), Color.white, new Vector3(0f, 0f, -0.025f), Vector3.one * glyph, Vector3.zero, flat: false, word + " Back").localScale = Vector3.one * glyph;
            return face;
        }
    }
}
