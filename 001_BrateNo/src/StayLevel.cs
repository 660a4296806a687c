using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Holds a child upright while its parent tilts: only the yaw of the enclosing rig (or the parent) is kept.
    /// `follow` is how much of the parent's own rotation is blended back in, 0 being perfectly level.
    /// </summary>
    public class StayLevel : MonoBehaviour
    {
        [Range(0f, 1f), Tooltip("Extra tilt kept from the parent, 0 = perfectly level.")]
        public float follow;

        Transform root;

        void Awake()
        {
            var rig = GetComponentInParent<CharacterRig>();
            // Without a CharacterRig above, the parent's yaw is used instead.
            root = rig != null ? rig.transform : transform.parent;
        }

        void LateUpdate()
        {
            if (root == null) return;
            // Only the root's yaw survives, so pitch and roll from any tilt are dropped.
            var level = Quaternion.Euler(0f, root.eulerAngles.y, 0f);
            // When follow is above 0, transform.parent is read, so this needs a parent.
            transform.rotation = follow > 0f ? Quaternion.Slerp(level, transform.parent.rotation, follow) : level;
        }
    }
}
