using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Distinct colours in first-use order, addressed by index.</summary>
    public sealed class VoxelPalette
    {
        public readonly List<Color> Colors = new List<Color>();
        readonly Dictionary<Color, int> lookup = new Dictionary<Color, int>();
        readonly HashSet<int> glow = new HashSet<int>();

        /// <summary>Marks a colour as glowing; every use of the colour glows.</summary>
        public void MarkGlow(Color c) => glow.Add(Index(c));
        public bool IsGlow(int index) => glow.Contains(index);

        public int Index(Color c)
        {
            // Colours are matched exactly, so two colours that differ by any amount get separate
            // indices.
            if (lookup.TryGetValue(c, out int index)) return index;
            index = Colors.Count;
            Colors.Add(c);
            lookup[c] = index;
            return index;
        }
    }
}
