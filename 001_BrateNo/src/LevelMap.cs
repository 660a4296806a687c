using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// The ground's shape, saved: a grid of altitudes over the level, one value every half metre,
    /// straight from the voxels, for the surface, the crypts and the deep.
    /// </summary>
    public sealed class LevelMap
    {
        /// <summary>
        /// Altitudes are stored as cell indices, so a stored top t means ground whose upper face is
        /// at (t + 1) * Cell metres; CryptBelow -4 gives crypt tops at cell -9 or lower, DeepBelow
        /// -16 gives -33 or lower.
        /// </summary>
        public const float Cell = 0.5f, CryptBelow = -4f, DeepBelow = -16f;

        /// <summary>The ground levels a map holds.</summary>
        public const int Ground = 0, Crypts = 1, Deep = 2;
        /// <summary>
        /// Marks a column with no ground found; any real top compares greater, so the first top
        /// found always replaces it.
        /// </summary>
        public const short None = short.MinValue;

        public readonly Rect Area;            // the saved part of the world, snapped to whole cells
        public readonly int Width, Depth;
        private readonly int x0, z0;          // the cell it starts at
        public readonly byte[] SurfaceBlock;  // the block at the ground's surface
        public readonly byte[] CryptBlock;
        public readonly byte[] DeepBlock;
        public readonly short[] SurfaceTop, CryptTop, DeepTop;

        public bool HasCrypts { get; private set; }
        public bool HasDeep { get; private set; }

        /// <summary>Areas whose ground above a floor height is cut away: the surface there is the highest ground below it.</summary>
        public readonly List<(Rect rect, float below)> Cutaways = new List<(Rect rect, float below)>();

        /// <summary>
        /// The rect is widened outward to whole cells: xMin 0.3 and xMax 2.1 give x0 0, Width 5 and
        /// an Area of 0 to 2.5; a zero-size rect still gets one cell.
        /// </summary>
        public LevelMap(Rect area)
        {
            x0 = Mathf.FloorToInt(area.xMin / Cell);
            z0 = Mathf.FloorToInt(area.yMin / Cell);
            Width = Mathf.Max(1, Mathf.CeilToInt(area.xMax / Cell) - x0);
            Depth = Mathf.Max(1, Mathf.CeilToInt(area.yMax / Cell) - z0);
            Area = new Rect(x0 * Cell, z0 * Cell, Width * Cell, Depth * Cell);
            int n = Width * Depth;
            SurfaceBlock = new byte[n]; CryptBlock = new byte[n]; DeepBlock = new byte[n];
            SurfaceTop = new short[n]; CryptTop = new short[n]; DeepTop = new short[n];
            // Every level starts empty; Clean and Load rely on None to tell columns without
            // ground.
            for (int i = 0; i < n; i++) SurfaceTop[i] = CryptTop[i] = DeepTop[i] = None;
        }

        // Which blocks count as ground, and which are open space above it.
        private static bool[] floorBlock;   // solid or liquid: a block that counts as ground
        private static bool[] openBlock;    // neither solid nor liquid: open space
        /// <summary>
        /// Filled once for all maps; block values 41 and above stay neither ground nor open, so
        /// they never form or uncover a top.
        /// </summary>
        private static void Classify()
        {
            if (floorBlock != null) return;
            floorBlock = new bool[256]; openBlock = new bool[256];
            openBlock[0] = true;
            for (int b = 1; b < 41; b++)
            {
                bool liquid = VoxelMaterials.IsLiquid((byte)b), solid = VoxelMaterials.Solidity((byte)b) != 0;
                floorBlock[b] = solid || liquid;       // liquid is tracked as surface ground too
                openBlock[b] = !solid && !liquid;
            }
        }

        /// <summary>Take in the ground of every chunk of this world that overlaps the map.</summary>
        /// <param name="world"></param>
        public void Add(VoxelWorld world)
        {
            // PrepareCutaways must come before the chunk walk, since tops below a cutaway's floor
            // are only collected while the voxels are read; Cutaways added after the first Add are
            // not seen.
            Classify(); PrepareCutaways();
            const int E = 16;
            // With Cell 0.5: floor(-4 / 0.5) - 1 = -9, the cell whose top face sits at -4; deepTop
            // is -33, topping out at -16.
            int cryptTop = Mathf.FloorToInt(CryptBelow / Cell) - 1;    // the highest cell whose top face is at or below this level
            int deepTop = Mathf.FloorToInt(DeepBelow / Cell) - 1;
            world.ForEachChunk((bx, by, bz, c) =>
            {
                // Chunks are 16 cells on a side; those wholly outside the map's cells are skipped.
                if (bx + E <= x0 || bx >= x0 + Width || bz + E <= z0 || bz >= z0 + Depth) return;
                // The chunk above supplies what lies over this chunk's top layer, so a top on the
                // chunk's highest row is still found; with no chunk above, that space counts as
                // open.
                var above = world.ChunkAt(bx, by + E, bz);
                for (int fx = 0; fx < E; fx++)
                {
                    int gx = bx + fx - x0; if (gx < 0 || gx >= Width) continue;
                    for (int fz = 0; fz < E; fz++)
                    {
                        int gz = bz + fz - z0; if (gz < 0 || gz >= Depth) continue;
                        int i = gz * Width + gx;
                        // Going down the column, a ground block with open space right above it is a top. The surface is
                        // the highest top; the crypts and the deep take the highest top below their own level.
                        byte beside = above != null ? above[fx * E * E + fz] : (byte)0;
                        // Walking downward, beside always holds the block directly above b when b
                        // is tested.
                        for (int fy = E - 1; fy >= 0; fy--)
                        {
                            var b = c[(fx * E + fy) * E + fz];
                            bool openedWay = openBlock[beside];
                            beside = b;
                            // A ground block counts only when what is directly above it is open;
                            // ground under ground or under an unclassified block is not a top.
                            if (!openedWay || !floorBlock[b]) continue;
                            short top = (short)(by + fy);
                            if (top > SurfaceTop[i]) { SurfaceTop[i] = top; SurfaceBlock[i] = b; }
                            // A top can count for at most one underground level: tops from -32 to
                            // -9 go to the crypts, -33 and lower to the deep; the surface takes
                            // every top regardless.
                            if (top <= cryptTop && top > deepTop && top > CryptTop[i]) { CryptTop[i] = top; CryptBlock[i] = b; }
                            else if (top <= deepTop && top > DeepTop[i]) { DeepTop[i] = top; DeepBlock[i] = b; }
                            // Under a cutaway, the highest top below its floor is kept to replace the surface in Finish.
                            if (cutLimit != null && top < cutLimit[i] && top > cutTop[i]) { cutTop[i] = top; cutBlock[i] = b; }
                        }
                    }
                }
            });
        }

        private short[] cutLimit, cutTop;   // per column: the cell a cutaway's floor starts at, and the highest top found below it
        private byte[] cutBlock;
        private void PrepareCutaways()
        {
            // Runs once per map; without any cutaway the arrays stay null and Add and Finish skip
            // that work.
            if (cutLimit != null || Cutaways.Count == 0) return;
            int n = Width * Depth;
            cutLimit = new short[n]; cutTop = new short[n]; cutBlock = new byte[n];
            for (int i = 0; i < n; i++) cutLimit[i] = cutTop[i] = None;
            foreach (var cut in Cutaways)
            {
                var r = cut.rect;
                int ix0 = Mathf.Max(0, Mathf.FloorToInt(r.xMin / Cell) - x0), ix1 = Mathf.Min(Width, Mathf.CeilToInt(r.xMax / Cell) - x0);
                int iz0 = Mathf.Max(0, Mathf.FloorToInt(r.yMin / Cell) - z0), iz1 = Mathf.Min(Depth, Mathf.CeilToInt(r.yMax / Cell) - z0);
                // Same rounding as the crypt level: below 3 gives floor 5, limit 6, so only tops
                // at cell 5 or lower (top face at or under 3) are kept.
                short floor = (short)(Mathf.FloorToInt(cut.below / Cell) - 1);  // the highest cell that stays under the cutaway
                for (int gz = iz0; gz < iz1; gz++)
                    for (int gx = ix0; gx < ix1; gx++)
                        cutLimit[gz * Width + gx] = (short)(floor + 1);
            }
        }

        /// <summary>Hand-placed props that are not in the voxels, trees and headstones, recorded as marks for the map.</summary>
        /// <param name="props"></param>
        public void AddProps(Transform props)
        {
            // With no props root the map simply gets no marks.
            if (props == null) return;
            for (int i = 0; i < props.childCount; i++)
            {
                var t = props.GetChild(i); var name = t.name;
                MarkKind kind;
                // Only children whose names start with these prefixes become marks; anything else
                // under the root is ignored.
                if (name.StartsWith("DeadTree") || name.StartsWith("HangingTree")) kind = MarkKind.Tree;
                else if (name.StartsWith("Headstone")) kind = MarkKind.Grave;
                else continue;
                var p = t.position;
                Marks.Add(new Mark
                {
                    X = p.x, Z = p.z,
                    // A HangingTree is marked half as large again as its scale.
                    Size = t.localScale.x * (name.StartsWith("HangingTree") ? 1.5f : 1f),
                    Kind = kind,
                });
            }
        }
        public readonly List<Mark> Marks = new List<Mark>();

        /// <summary>
        /// Fold the cutaways in and finish: where a cutaway found ground below its floor, that ground becomes the
        /// surface; then the crypt and deep levels are cleaned.
        /// </summary>
        public void Finish()
        {
            // Cutaways must be folded in before Clean, because Clean compares each underground top
            // against the final surface.
            if (cutTop != null)
                for (int i = 0; i < cutTop.Length; i++)
                    if (cutTop[i] != None) { SurfaceTop[i] = cutTop[i]; SurfaceBlock[i] = cutBlock[i]; }
            // Clean also clears the blocks of dropped columns, so a level with nothing left reads
            // as absent.
            HasCrypts = Clean(CryptTop, CryptBlock);    // a platform at crypt level does not make the cellar exist
            HasDeep = Clean(DeepTop, DeepBlock);
        }

        /// <summary>Drops a level's columns that are not below the surface, thin specks, and patches under 40 square
        /// metres; returns whether any of the level is left.</summary>
        private bool Clean(short[] top, byte[] block)
        {
            int n = top.Length;
            for (int i = 0; i < n; i++)
                if (top[i] != None && top[i] >= SurfaceTop[i]) top[i] = None;   // not under the surface
            var found = new bool[n];
            for (int i = 0; i < n; i++) found[i] = top[i] != None;
            // Columns whose whole 3x3 neighbourhood is found are a foundation; keep only columns next to one.
            var foundation = new bool[n];
            // The outer ring of columns is never tested, so it can be neither foundation nor kept;
            // a level touching the map edge loses that ring.
            for (int z = 1; z < Depth - 1; z++)
                for (int x = 1; x < Width - 1; x++)
                {
                    int i = z * Width + x; if (!found[i]) continue;
                    bool wide = true;
                    for (int oz = -1; wide && oz <= 1; oz++)
                        for (int ox = -1; ox <= 1; ox++)
                            if (!found[i + oz * Width + ox]) { wide = false; break; }
                    foundation[i] = wide;
                }
            var keep = new bool[n];
            for (int z = 1; z < Depth - 1; z++)
                for (int x = 1; x < Width - 1; x++)
                {
                    int i = z * Width + x; if (!found[i]) continue;
                    for (int oz = -1; oz <= 1 && !keep[i]; oz++)
                        for (int ox = -1; ox <= 1; ox++)
                            if (foundation[i + oz * Width + ox]) { keep[i] = true; break; }
                }
            var seen = new bool[n]; var stack = new Stack<int>(); var group = new List<int>();
            // Flood fill over four-neighbours, run with an explicit stack so large patches do not
            // recurse deeply.
            for (int start = 0; start < n; start++)
            {
                if (!keep[start] || seen[start]) continue;
                group.Clear(); stack.Push(start); seen[start] = true;
                while (stack.Count > 0)
                {
                    int i = stack.Pop(); group.Add(i);
                    int x = i % Width;
                    if (x > 0 && keep[i - 1] && !seen[i - 1]) { seen[i - 1] = true; stack.Push(i - 1); }
                    if (x < Width - 1 && keep[i + 1] && !seen[i + 1]) { seen[i + 1] = true; stack.Push(i + 1); }
                    if (i >= Width && keep[i - Width] && !seen[i - Width]) { seen[i - Width] = true; stack.Push(i - Width); }
                    if (i + Width < n && keep[i + Width] && !seen[i + Width]) { seen[i + Width] = true; stack.Push(i + Width); }
                }
                // One cell is 0.25 square metres, so a patch needs at least 160 columns to stay.
                if (group.Count * Cell * Cell < 40f) foreach (int i in group) keep[i] = false;
            }
            bool any = false;
            for (int i = 0; i < n; i++)
                if (keep[i]) any = true;
                else { top[i] = None; block[i] = 0; }
            return any;
        }

        // --- picture: the map painted into textures ---------------------------------------------------------------------
        public Texture2D SurfaceTexture { get; private set; }
        public Texture2D CryptTexture { get; private set; }
        public Texture2D DeepTexture { get; private set; }

        /// <summary>
        /// Painting makes this map Current and disposes the previously current one's textures.
        /// </summary>
        public void Paint()
        {
            SurfaceTexture = MakeTexture(MapPainter.Paint(this, Ground), "Map: ground");
            CryptTexture = HasCrypts ? MakeTexture(MapPainter.Paint(this, Crypts), "Map: crypts") : null;
            DeepTexture = HasDeep ? MakeTexture(MapPainter.Paint(this, Deep), "Map: deep") : null;
            if (Current != null && Current != this) Current.Dispose();
            Current = this;
        }
        private Texture2D MakeTexture(Color32[] pixels, string name)
        {
            // Texture pixels line up with columns: one pixel per cell, row gz, column gx.
            var t = new Texture2D(Width, Depth, TextureFormat.RGBA32, mipChain: true)
            { name = name, filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(pixels);
            // After this the pixels are gone from CPU memory; the texture cannot be read back or
            // repainted in place.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }
        public void Dispose()
        {
            Destroy(SurfaceTexture); Destroy(CryptTexture); Destroy(DeepTexture);
            DeepTexture = CryptTexture = SurfaceTexture = null;
            if (Current == this) Current = null;
        }
        private static void Destroy(UnityEngine.Object o)
        {
            if (o == null) return;
            // Outside play mode Object.Destroy is not allowed on assets, so the immediate form is
            // used there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>The map last painted, for anything that needs the ground at a point.</summary>
        public static LevelMap Current { get; private set; }

        public int Column(float x, float z)
        {
            int gx = Mathf.FloorToInt(x / Cell) - x0, gz = Mathf.FloorToInt(z / Cell) - z0;
            // Returns -1 for points outside the map; callers must check before indexing.
            return gx < 0 || gz < 0 || gx >= Width || gz >= Depth ? -1 : gz * Width + gx;
        }
        public float SurfaceHeight(float x, float z)
        {
            int i = Column(x, z);
            // The top cell's upper face: top 3 gives 2 metres; no ground gives negative infinity,
            // which makes IsBelow false there.
            return i < 0 || SurfaceTop[i] == None ? float.NegativeInfinity : (SurfaceTop[i] + 1) * Cell;
        }
        /// <summary>Below ground at all: lower than -3 and more than 2.5 under the surface, on a map that has crypts or
        /// deep ground.</summary>
        public bool IsBelow(Vector3 p) => (HasCrypts || HasDeep) && p.y < -3f && SurfaceHeight(p.x, p.z) > p.y + 2.5f;

        /// <summary>Which ground level <paramref name="p"/> is on: 0 the surface, 1 a crypt, 2 the deep.</summary>
        public int LevelOf(Vector3 p)
        {
            if (!IsBelow(p)) return Ground;
            // Points under -15 on a map without deep ground still count as crypts.
            if (HasDeep && p.y < -15f) return Deep;
            return Crypts;
        }
        /// <summary>Whether the map holds the given ground level.</summary>
        public bool HasLevel(int level) => level == Ground || level == Crypts && HasCrypts || level == Deep && HasDeep;
        /// <summary>
        /// Any level other than crypts or deep falls back to the surface.
        /// </summary>
        public Texture2D TextureOf(int level) => level == Deep ? DeepTexture : level == Crypts ? CryptTexture : SurfaceTexture;
        public short[] TopOf(int level) => level == Deep ? DeepTop : level == Crypts ? CryptTop : SurfaceTop;

        // --- loading a saved map ------------------------------------------------------------------------------------------
        private const int Magic = 0x4D504C42, MagicDeep = 0x4E504C42;   // "BLPM" then "BLPN" as stored
        public static LevelMap Load(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            int magic = r.ReadInt32();
            // Both headers are accepted; MagicDeep files additionally hold the deep level's blocks
            // and tops.
            if (magic != Magic && magic != MagicDeep) throw new IOException("Not a level map capture: " + path);
            bool deep = magic == MagicDeep;
            float xMin = r.ReadSingle(), zMin = r.ReadSingle(), xMax = r.ReadSingle(), zMax = r.ReadSingle();
            // The stored area is already snapped to cells; shrinking it slightly keeps rounding on the same cells.
            var map = new LevelMap(Rect.MinMaxRect(xMin + Cell / 4, zMin + Cell / 4, xMax - Cell / 4, zMax - Cell / 4));
            int n = map.Width * map.Depth;
            // Stream order: surface blocks, crypt blocks, deep blocks, then tops in that order,
            // then marks; a file without deep leaves the deep level empty.
            r.Read(map.SurfaceBlock, 0, n); r.Read(map.CryptBlock, 0, n);
            if (deep) r.Read(map.DeepBlock, 0, n);
            for (int i = 0; i < n; i++) map.SurfaceTop[i] = r.ReadInt16();
            for (int i = 0; i < n; i++) map.CryptTop[i] = r.ReadInt16();
            if (deep) for (int i = 0; i < n; i++) map.DeepTop[i] = r.ReadInt16();
            int marks = r.ReadInt32();
            for (int i = 0; i < marks; i++)
                map.Marks.Add(new Mark { X = r.ReadSingle(), Z = r.ReadSingle(), Size = r.ReadSingle(), Kind = (MarkKind)r.ReadByte() });
            // Loaded maps are not cleaned again; a level exists whenever any of its columns holds
            // a top.
            map.HasCrypts = map.HasDeep = false;
            for (int i = 0; i < n; i++) if (map.CryptTop[i] != None) { map.HasCrypts = true; break; }
            for (int i = 0; i < n; i++) if (map.DeepTop[i] != None) { map.HasDeep = true; break; }
            return map;
        }

        /// <summary>What an object on the ground is drawn as in the map.</summary>
        public enum MarkKind : byte { Tree, Grave }
        public struct Mark { public float X, Z, Size; public MarkKind Kind; }
    }
}
