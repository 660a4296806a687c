/*
 * Tracks registered enemies in a flat list and in a grid of 4-unit cells on the XZ plane, which
 * lets radius searches check only nearby enemies. Register and Unregister keep All and each
 * enemy's RegistryIndex in step. The grid is rebuilt from current positions on the first query of
 * a frame, so later queries in that frame use those cell placements. Cell lists are recycled
 * through a pool across rebuilds. GetNearest runs Query and then orders the results by distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class EnemyRegistry
    {
        public static readonly List<Enemy> All = new List<Enemy>();
        const float CellSize = 4f;
        static readonly Dictionary<long, List<Enemy>> grid = new Dictionary<long, List<Enemy>>();
        static readonly Stack<List<Enemy>> listPool = new Stack<List<Enemy>>();
        /// <summary>
        /// A value of -1 never matches a frame count, so the next query rebuilds the grid.
        /// </summary>
        static int builtFrame = -1;                 // the grid is rebuilt at most once per frame, lazily
        /// <summary>
        /// This only ever grows, in Register. Unregister does not lower it and Clear does not reset
        /// it.
        /// </summary>
        static float maxRadius = 3f;

        [RuntimeInitializeOnLoadMethod ( RuntimeInitializeLoadType.SubsystemRegistration )]
        public static void Clear() { All.Clear(); grid.Clear(); builtFrame = -1; }

        /// <summary>
        /// Resetting builtFrame makes a newly added enemy visible to queries later in the same
        /// frame.
        /// </summary>
        public static void Register ( Enemy e ) { if ( e.RegistryIndex >= 0 ) return; e.RegistryIndex = All.Count; All.Add ( e ); maxRadius = Mathf.Max ( maxRadius, e.Radius ); builtFrame = -1; }
        public static void Unregister ( Enemy e )
        {
            int i = e.RegistryIndex;
            // A stale or foreign index is only reset, and All is left untouched.
            if ( i < 0 || i >= All.Count || All[i] != e ) { e.RegistryIndex = -1; return; }
            int last = All.Count - 1;
            // Swap-remove: with All [A,B,C,D], removing B moves D into slot 1, giving [A,D,C]. The
            // order of All changes, and the grid keeps its contents until the next rebuild.
            All[i] = All[last];
            All[i].RegistryIndex = i;
            All.RemoveAt ( last );
            e.RegistryIndex = -1;
        }

        /// <summary>
        /// x fills the high 32 bits. Casting z to uint stops sign extension from overwriting them,
        /// so x=1, z=-1 gives 0x00000001FFFFFFFF.
        /// </summary>
        static long Key ( int x, int z ) { return ( (long) x << 32 ) ^ (uint) z; }

        static void EnsureGrid()
        {
            if ( builtFrame == Time.frameCount ) return;
            builtFrame = Time.frameCount;
            // Lists go back to the pool before the dictionary is cleared, so a rebuild reuses them
            // instead of allocating.
            foreach ( var list in grid.Values ) { list.Clear(); listPool.Push ( list ); }
            grid.Clear();
            for ( int i = 0; i < All.Count; i++ )
            {
                var e = All[i];
                var p = e.Position;
                // Flooring puts x=-0.5 in cell -1; truncating would put it in cell 0 together with
                // x=0.5.
                long key = Key ( Mathf.FloorToInt ( p.x / CellSize ), Mathf.FloorToInt ( p.z / CellSize ) );
                if ( !grid.TryGetValue ( key, out var list ) )
                {
                    list = listPool.Count > 0 ? listPool.Pop() : new List<Enemy>();
                    grid[key] = list;
                }
                list.Add ( e );
            }
        }

        // margin by the largest radius so a big enemy just outside the searched cells never gets missed.
        // soft forgives height as flat does; exactCircle keeps only enemies whose centre lies in the circle on the
        // ground plane, at any height, instead of any body overlapping the sphere
        public static void Query ( Vector3 center, float radius, List<Enemy> results, bool flat = false, bool includePuppets = true,
                                   bool exactCircle = false, bool soft = false, bool skipSleeping = false, bool includeBosses = true )
        {
            EnsureGrid();
            results.Clear();
            // With radius 2 and maxRadius 3, reach is 5, so a centre at x=1 scans columns
            // floor(-1)=-1 through floor(1.5)=1.
            float reach = radius + maxRadius;
            int x0 = Mathf.FloorToInt ( ( center.x - reach ) / CellSize ), x1 = Mathf.FloorToInt ( ( center.x + reach ) / CellSize );
            int z0 = Mathf.FloorToInt ( ( center.z - reach ) / CellSize ), z1 = Mathf.FloorToInt ( ( center.z + reach ) / CellSize );
            for ( int x = x0; x <= x1; x++ )
            for ( int z = z0; z <= z1; z++ )
            {
                if ( !grid.TryGetValue ( Key ( x, z ), out var cell ) ) continue;
                for ( int i = 0; i < cell.Count; i++ )
                {
                    var e = cell[i];
                    if ( !e.IsAlive ) continue;
                    if ( ( !includePuppets && e.IsPuppet ) || ( skipSleeping && e.Asleep ) || ( !includeBosses && e.IsBoss ) ) continue;
                    Vector3 d = e.Position - center;
                    if ( flat || soft )
                    {
                        // The flat and soft options behave the same here: an enemy more than
                        // HalfHeight+2 above or below is skipped, and otherwise the height
                        // difference is ignored.
                        if ( Mathf.Abs ( d.y ) > e.HalfHeight + 2f ) continue;
                        d.y = 0;
                    }
                    // Without flat or soft, exactCircle drops the height with no limit, and r
                    // leaves out the enemy's own radius.
                    if ( exactCircle ) d.y = 0;
                    float r = exactCircle ? radius : radius + e.Radius;
                    if ( d.sqrMagnitude <= r * r ) results.Add ( e );
                }
            }
        }

        // nearest N, scratch arrays hand-rolled instead of LINQ/OrderBy so this can run many times a frame without GC
        public static void GetNearest ( Vector3 center, float range, int count, List<Enemy> results )
        {
            // Passing flat as false makes the search a true sphere around center.
            Query ( center, range, results, false );
            results.RemoveAll ( e => e.Dormant );      // dormant enemies are skipped
            int n = results.Count;
            if ( n > 1 )
            {
                // The buffers double past n and stay allocated for later calls.
                if ( sortKeys.Length < n ) { sortKeys = new float[n * 2]; sortOrder = new int[n * 2]; sortBodies = new Enemy[n * 2]; }
                for ( int i = 0; i < n; i++ ) { var e = results[i]; sortBodies[i] = e; sortKeys[i] = ( e.Position - center ).sqrMagnitude; sortOrder[i] = i; }
                // Indices are sorted rather than enemies, and the comparer reads sortKeys. The
                // sort is not stable, so enemies at equal distance come out in no fixed order.
                System.Array.Sort ( sortOrder, 0, n, ByDistance );
                for ( int i = 0; i < n; i++ ) results[i] = sortBodies[sortOrder[i]];
                // This drops the references so the scratch array does not keep removed enemies
                // alive.
                System.Array.Clear ( sortBodies, 0, n );
            }
            if ( results.Count > count ) results.RemoveRange ( count, results.Count - count );
        }

        static float[] sortKeys = new float[64];
        static int[] sortOrder = new int[64];
        static Enemy[] sortBodies = new Enemy[64];
        /// <summary>
        /// This reads the static sortKeys, so it is meaningful only while GetNearest has filled
        /// them.
        /// </summary>
        sealed class DistanceOrder : IComparer<int> { public int Compare ( int a, int b ) { return sortKeys[a].CompareTo ( sortKeys[b] ); } }
        static readonly IComparer<int> ByDistance = new DistanceOrder();
    }
}
