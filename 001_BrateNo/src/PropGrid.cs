/*
 * Stores a sparse set of coloured voxels for building props. Each cell is packed into one long key
 * and holds an index into a shared, deduplicated colour list. Set, Box and their mirrored variants
 * write cells, and Erase and EraseBox remove them. Extend and Voxels decode the keys back into
 * coordinates, for bounds and for iteration. Colours are only ever appended, so erasing cells
 * leaves their colours in Colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateNo
{
    // A sparse voxel grid for building props: cells are keyed by packed coordinates and
    // hold an index into a shared colour list.
    public sealed class PropGrid
    {
        /// <summary>
        /// Colours in order of first use. Each cell value indexes into this list, and lookup maps
        /// each colour back to its position.
        /// </summary>
        public readonly List<Color> Colors = new List<Color>();
        readonly Dictionary<Color, int> lookup = new Dictionary<Color, int>();
        readonly Dictionary<long, int> cells = new Dictionary<long, int>();

        public int Count { get { return cells.Count; } }

        // ------------------------------------------------------ primitives

        static long Key(int x, int y, int z)
        {
            // Packs each axis, offset by 1024, into its own 20-bit field, so (0,0,0) becomes 1024
            // in all three fields. Decoding gives back a coordinate only while coordinate + 1024
            // lies in 0..1048575.
            return (long)(x + 1024) << 40 | (long)(y + 1024) << 20 | (long)(z + 1024);
        }

        /// <summary>
        /// Returns the index of a colour already seen, or appends a new one, so repeated colours
        /// share one entry.
        /// </summary>
        int Index(Color c)
        {
            int index;
            if (lookup.TryGetValue(c, out index))
                return index;
            index = Colors.Count;
            Colors.Add(c);
            lookup[c] = index;
            return index;
        }

        public bool Has(int x, int y, int z)
        {
            return cells.ContainsKey(Key(x, y, z));
        }

        public void Set(int x, int y, int z, Color c)
        {
            cells[Key(x, y, z)] = Index(c);
        }

        /// <summary>
        /// Mirrors the cell across x = 0. For x = 0 both writes land on the same cell.
        /// </summary>
        public void SetM(int x, int y, int z, Color c)
        {
            Set(x, y, z, c);
            Set(-x, y, z, c);
        }

        public void Erase(int x, int y, int z)
        {
            cells.Remove(Key(x, y, z));
        }

        public void Box(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            // Resolved once, so every cell in the box shares one index.
            int index = Index(c);
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        cells[Key(x, y, z)] = index;
        }

        /// <summary>
        /// Box orders each corner pair itself, so the negated x corners need no swapping.
        /// </summary>
        public void BoxM(int x0, int y0, int z0, int x1, int y1, int z1, Color c)
        {
            Box(x0, y0, z0, x1, y1, z1, c);
            Box(-x0, y0, z0, -x1, y1, z1, c);
        }

        public void EraseBox(int x0, int y0, int z0, int x1, int y1, int z1)
        {
            for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
                for (int y = Math.Min(y0, y1); y <= Math.Max(y0, y1); y++)
                    for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                        cells.Remove(Key(x, y, z));
        }

        /// <summary>
        /// Only widens the bounds the caller passes in, so start them at extreme values. An empty
        /// grid leaves them unchanged.
        /// </summary>
        public void Extend(ref int minX, ref int minY, ref int minZ, ref int maxX, ref int maxY, ref int maxZ)
        {
            foreach (long key in cells.Keys)
            {
                int x = (int)(key >> 40 & 1048575L) - 1024;
                int y = (int)(key >> 20 & 1048575L) - 1024;
                int z = (int)(key & 1048575L) - 1024;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
        }

        /// <summary>
        /// Yields x, y, z and the Colors index of each cell, in dictionary order.
        /// </summary>
        public IEnumerable<(int, int, int, int)> Voxels()
        {
            foreach (KeyValuePair<long, int> cell in cells)
            {
                long key = cell.Key;
                yield return ((int)(key >> 40 & 1048575L) - 1024,
                              (int)(key >> 20 & 1048575L) - 1024,
                              (int)(key & 1048575L) - 1024,
                              cell.Value);
            }
        }
    }
}
