using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The Firebugs fusion's beetles: one rides every fire bolt the gun launches, built once per
    // bolt body and kept on it, so a pooled bolt that flies again takes its beetle with it. The
    // beetle goes dark with the bolt and shows again when the bolt is launched and ridden.
    public static class FirebugRider
    {
        const string Name = "Firebug";
        static readonly List<Transform> riders = new List<Transform>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { riders.Clear(); }

        /// <summary>Puts a beetle on the bolt body, heading along the bolt, in the carapace of the bolt's level.</summary>
        public static void Ride(Transform body, int level)
        {
            if (body == null) return;
            Transform rider = body.Find(Name);
            if (rider == null)
            {
                // The beetle model heads +x; turned a quarter so it heads along the bolt's +z.
                rider = ModelKit.Pivot(body, Name, Vector3.zero, new Vector3(0f, -90f, 0f));
                rider.localScale = Vector3.one * 0.8f;
                MandibleSkin.Build(rider);
                riders.Add(rider);
            }
            rider.gameObject.SetActive(true);
            // One pose per launch: jaws open, carapace painted for the level.
            MandibleSkin.Animate(rider, Time.time, riders.IndexOf(rider), 0f, PestLooks.Tier(level));
        }

        /// <summary>Hides every beetle riding a bolt, for when the fusion comes off.</summary>
        public static void HideAll()
        {
            riders.RemoveAll(r => r == null);
            foreach (Transform r in riders) r.gameObject.SetActive(false);
        }
    }
}
