/*
 * Builds the underground level at CryptY: the gaol corridor with its rows of cells, the larder
 * hall, a chain of four vault suites, stair flights down from the surface, and cellars under ruin
 * hatches. Each builder first carves and recolours space, then lays floors, then places props,
 * lights and scares. Last, it registers the rooms, locks, trials and courts that carry the
 * gameplay. BuildGaol collects its surviving cell doors in a list, and only later draws up to five
 * of them to lock. BuildVaults carves every suite and joining arch before passing each suite's
 * bounds to that suite's own dressing method.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

public static partial class StageBuilder
{
    // ========================================================= the Gaol
    // A long nave with rows of barred cells down each side. Some cells
    // hold a prisoner who lunges at whoever walks past, some hold loot
    // behind a lock, and the gaoler's court fills the corridor.
    private static void BuildGaol()
    {
        float y = CryptY;
        // Three carves over the same z span use narrower x ranges and different top heights, which
        // shapes the corridor's ceiling in steps.
        W.Carve(21f, y, GaolZ0, OublietteX0, HallTop, GaolZ1);
        W.Carve(23f, y, GaolZ0, 31f, -2f, GaolZ1);
        W.Carve(25f, y, GaolZ0, 29f, -1.5f, GaolZ1);
        W.Recolor(14f, y, 87f, 39.5f, -0.5f, 187f, Block.DarkStone, 1f, Block.Rock);
        // The moss pass names DarkStone as its last argument, the block the pass above just put in
        // place of Rock, so these two calls must stay in this order.
        W.Recolor(14f, y, 87f, 39.5f, -0.5f, 187f, Block.MossStone, 0.08f, Block.DarkStone, seed: 731);
        CryptFloor(21f, GaolZ0, OublietteX0, GaolZ1, Block.DarkStone, 1f, Block.Flagstone);
        // iron drain strips across the corridor floor
        for (float z = StairZ1; z < OublietteZ1; z += 14f)
        {
            // Drain strips are laid every 14 units from StairZ1 up to OublietteZ1, each one unit
            // deep in z and centred on z.
            CryptFloor(26f, z - 0.5f, WindmillY, z + 0.5f, Block.Iron, 1f, Block.DarkStone);
        }
        W.Splat(27f, 137f, 5f, y, Block.Blood, 0.3f, seed: 732);

        // Each door still standing is recorded with its cell centre, barred-wall x, side and
        // centre z, so the loot loop below can lock a subset.
        var cells = new List<(Transform door, Vector3 mid, float x, int side, float z)>();
        // Row lays count cells 5 apart along z from z0. Side -1 uses x = 21 as the barred wall and
        // GaolCellsW0 as the back wall; side +1 uses OublietteX0 and GaolCellsE1.
        void Row(int side, float z0, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float z = z0 + i * 5f;
                // zc is the cell's centre in z, 2.25 past its start; the third cell of Row(-1, 96,
                // 6) starts at 106 and centres at 108.25.
                float zc = z + 2.25f;
                // the barred wall each cell opens in, and its back wall
                float ix = side < 0 ? 21f : OublietteX0;
                float oz = side < 0 ? GaolCellsW0 : GaolCellsE1;
                // Min and Max order the corners because the back wall lies on opposite sides of
                // the barred wall in the two rows.
                W.Carve(Mathf.Min(ix, oz), y, z, Mathf.Max(ix, oz), y + 5f, z + GaolCellLen);
                // straw over the cell
                CryptFloor(Mathf.Min(ix, oz), z, Mathf.Max(ix, oz), z + GaolCellLen, Block.Thatch, 0.55f,
                    Block.Flagstone, 750 + (int)z + side);
                CryptFloor(Mathf.Min(ix, oz), z, Mathf.Max(ix, oz), z + GaolCellLen, Block.DarkStone, 1f,
                    Block.Flagstone);
                // Seeds made from a base plus z and side give each cell its own straw and rubble
                // pattern, so facing cells don't match.
                W.Rubble(Mathf.Min(ix, oz), z, Mathf.Max(ix, oz), z + GaolCellLen, y, 0.25f, Block.Thatch, 740 + (int)z + side);
                // row is the cell's floor centre: bones go there, and it becomes the prizePoint if
                // the cell is locked.
                var row = new Vector3((ix + oz) * 0.5f, y, zc);
                float face = side < 0 ? -90f : 90f;
                // a chained prisoner against the back wall
                var prisoner = Prop(VoxelProps.Chained(RI(0, 4)), new Vector3(oz - side * 0.4f, y, zc), face, false);
                // bones on the floor sometimes
                if (Chance(0.3f))
                {
                    Skeleton(row);
                }

                // Only cells whose bars stand get a door record, a chance of a lunger and torches;
                // a cell with torn-down bars stays open and can never be picked for a lock.
                if (Chance(0.2f))
                {
                    // bars torn down and lying in the corridor
                    Prop(VoxelProps.Bars(4f), new Vector3(ix - side * 1.5f, y + 0.1f, zc), 90f, false, 1f,
                        new Vector3(0f, 0f, side * 82f));
                }
                else
                {
                    var door = Prop(VoxelProps.Bars(4f), new Vector3(ix, y, zc), 90f);
                    cells.Add((door, row, ix, side, zc));

                    // the occasional prisoner lunges at the bars
                    if (Chance(0.25f))
                    {
                        // The lunger hangs on a scare root at the bars but is given the prisoner
                        // body placed at the back wall, with a radius of 3.5.
                        var lunger = ScareRoot("Scare: Prisoner", new Vector3(ix, y, zc)).gameObject
                            .AddComponent<Lunger>();
                        lunger.body = prisoner;
                        lunger.radius = 3.5f;
                    }

                    // torches between cells, over the corridor
                    if (i % 2 == 1)
                    {
                        // Torches go only on odd i, so a row of six gets three, each 0.25 before
                        // its cell's start and 0.2 off the barred wall on the corridor side.
                        Torch(new Vector3(ix - side * 0.2f, y + 3.4f, z - 0.25f),
                            side < 0 ? -90f : 90f, 9f, 2f);
                    }
                }
            }
        }

        // Cells in the first pair start at z = 96 through 121, and the second pair starts at 142,
        // leaving a gap around the side passage at z = 134; on that stretch the +1 side has six
        // cells to the -1 side's four.
        Row(-1, 96f, 6);
        Row(1, 96f, 6);
        Row(-1, 142f, 4);
        Row(1, 142f, 6);

        // --- loot behind five of the barred cells -------------------------
        for (int pick = 0; pick < 5 && cells.Count > 0; pick++)
        {
            // Removing the chosen entry keeps any cell from being locked twice, and the loop stops
            // early if fewer than five doors survived.
            int i = RI(0, cells.Count);
            var c = cells[i];
            cells.RemoveAt(i);
            // One roll is split into bands: under 0.2 gives a caged wizard, 0.2 to 0.45 a cache,
            // 0.45 to 0.8 a free chest, and the rest an empty cell. For example, a roll of 0.5
            // gives a free chest.
            float roll = R(0f, 1f);
            // Every locked cell takes the IronRing key and uses its door's position as the lock
            // point and the cell centre as the prize point.
            Room(new RoomLock
            {
                name = "A LOCKED CELL", key = CastleKey.IronRing, door = c.door, what = "cell",
                point = c.door.position, prizePoint = c.mid,
                prize = roll < 0.2f ? RoomLock.Prize.Wizard : roll < 0.45f ? RoomLock.Prize.Cache
                    : roll < 0.8f ? RoomLock.Prize.FreeChest : RoomLock.Prize.Empty,
            });
        }

        // --- the side passage off the corridor ---
        W.ArchX(134f, 5f, y, 5f, RecessHalf, 21.5f);
        // The recolour spans x from RecessHalf to the corridor wall at 21, covering the side
        // passage opened by the arch above.
        W.Recolor(RecessHalf, y, 130f, 21f, y + 6f, 138f, Block.DarkStone, 1f, Block.Rock);
        CryptFloor(12f, GapZ0, 21f, 137f, Block.DarkStone, 1f, Block.Flagstone);
        Torch(new Vector3(21.2f, y + 3.4f, 138f), -90f, 9f, 2f);

        // --- the gaoler's guardroom ---
        W.Carve(8f, y, DropZ0, 21f, y + TerraceRidge, 178f);
        W.Recolor(7f, y, 163f, 21f, y + 6.5f, 179f, Block.DarkStone, 1f, Block.Rock);
        W.ArchX(171f, GaolCellLen, y, 5f, 6f, 8.5f);
        CryptFloor(8f, DropZ0, 21f, 178f, Block.Planks, 1f, Block.Flagstone);
        Prop(VoxelProps.FeastTable(0), new Vector3(14f, y, OublietteZ0), 90f);
        Prop(VoxelProps.Chair(toppled: false), new Vector3(14f, y, HoleZ0), HoleZ1, false);
        // Four chains hang 1.2 apart in x, with their top lowered by 0.06 per link so longer
        // chains hang lower; 30 links drop it by 1.8.
        for (int i = 0; i < 4; i++)
        {
            int links = RI(20, 40);
            Prop(VoxelProps.Chain(links), new Vector3(9f + i * 1.2f, y + TerraceRidge - links * 0.06f, 164.5f), 0f, false);
        }
        Torch(new Vector3(8.2f, y + 3.2f, 175f), -90f, 9f, 2f);
        Room(new RoomCache
        {
            name = "THE GAOLER'S GUARDROOM", what = "Break open the Gaoler's strongbox",
            point = new Vector3(10f, y, 167f),
        });
        Sign(new Vector3(9.5f, y, 171.5f), -90f + R(-8f, 8f), "ALL WHO\nENTER");

        // --- the brood's hollow at the far end ---
        W.Carve(TownR, y, 185f, 30f, y + 5f, 197f);
        W.Recolor(23f, y, 185f, 31f, y + 6f, 197f, Block.DarkStone, 1f, Block.Rock);
        CryptFloor(TownR, 185f, 30f, 196f, Block.DarkStone, 1f, Block.Flagstone);
        // The nest's point is at z = 177, short of the hollow carved from z = 185.
        Room(new BroodNest
        {
            name = "THE GAOL BROOD", point = new Vector3(27f, y, 177f),
        });

        // cages and chains hung from the corridor ceiling
        for (float z = 96f; z < OublietteZ0; z += 14f)
        {
            // Cages go every 14 units from z = 96, but any within 5 of z = 134, where the side
            // passage opens, is skipped, so the one at z = 138 is dropped.
            if (Mathf.Abs(z - 134f) < 5f)
            {
                continue;
            }

            Cage(new Vector3(27f + R(-2f, 2f), -2f, z));
        }

        for (int i = 0; i < 8; i++)
        {
            int links = RI(30, 60);
            // These chains hang from the ceiling height of -2 and are lowered by 0.06 per link in
            // the same way as the guardroom chains.
            Prop(VoxelProps.Chain(links), new Vector3(27f + R(-4f, 4f), -2f - links * 0.06f, R(92f, OublietteZ1)),
                R(0f, 90f), false);
        }

        Brazier(new Vector3(27f, y, 91f), 12f);
        Brazier(new Vector3(30.5f, y, 134f), RecessHalf);
        for (int i = 0; i < 6; i++)
        {
            Corpse(new Vector3(27f + R(-4f, 4f), y, R(92f, 172f)));
        }

        Message(new Vector3(32.95f, y + 3.6f, 134f), 90f, "NONE\nLEAVE", FarScale);

        // the gaoler's men patrol the corridor and the guardroom
        var points = new List<Vector3>();
        // Patrol points run every 6 units down the corridor at x = 27 from z = 90 to 180, sixteen
        // in all, and one more is added in the guardroom at (13, 171).
        for (float z = 90f; z < 184f; z += 6f)
        {
            points.Add(new Vector3(27f, y, z));
        }
        points.Add(new Vector3(13f, y, 171f));
        Court(new CastleCourt
        {
            name = "THE GAOLER'S COURT",
            area = Box(8f, -13f, DemonShellZ0, DemonShellX, -2f, HallFront),
            species = new[] { EnemyModel.Chainbound, EnemyModel.Cagebearer },
            points = points.ToArray(),
        });
    }

    // ========================================================= the larder
    // A long plank-floored hall past the gaol: meat racks, hooks, barrels
    // and crates along the walls, and a brood at the far end.
    private static void BuildLarder()
    {
        float y = CryptY;
        // The hall is carved from LarderX0 to x = 30 over z 196 to 256, up to HallTop.
        W.Carve(LarderX0, y, 196f, 30f, HallTop, 256f);
        W.Recolor(10.5f, y, 195f, 31f, -1.5f, 257f, Block.DarkStone, 1f, Block.Rock);
        CryptFloor(LarderX0, 196f, 30f, 256f, Block.Planks, 1f, Block.Flagstone);
        // The beam pass reads Planks, which the line above just laid, so it has to follow it.
        CryptFloor(LarderX0, 196f, 30f, 256f, Block.Beam, 0.15f, Block.Planks, 764);

        // a flagstone portion under the south end
        CryptFloor(21f, 232f, 30f, 256f, Block.Flagstone, 1f, Block.Planks);
        // Two Flagstone passes, one reading Planks and one reading Beam, cover both blocks the
        // earlier floor passes can leave, so the south portion becomes flagstone either way.
        CryptFloor(21f, 232f, 30f, 256f, Block.Flagstone, 1f, Block.Beam);

        // blood on the boards
        W.Splat(20f, 240f, 6f, y, Block.Blood, 0.35f, seed: 761);
        W.Splat(16f, 210f, 4f, y, Block.Blood, 0.25f, seed: 762);
        W.Splat(26f, 245f, 3.5f, y, Block.Blood, 0.4f, seed: 763);

        // an arched gate through the larder's side wall
        W.ArchX(216f, GaolCellLen, y, 5f, 10f, 13f);

        // stone pillars down the hall
        foreach (float z in new[] { 225f, 234f, 243f })
        {
            // The three pillars each span 2 units in z, centred on 225, 234 and 243, and run from
            // KitchenStairX0 to x = 21.
            W.Box(KitchenStairX0, y, z - 1f, 21f, HallTop, z + 1f, Block.CastleStone);
        }

        // barrels and crates kicked to the walls
        for (float z = 199f; z < 253f; z += R(IsleR, 4f))
        {
            // The loop steps z by R(IsleR, 4f), and any position within 4 of z = 216, where the
            // side gate opens, is left clear.
            if (Mathf.Abs(z - 216f) < 4f)
            {
                continue;
            }

            Prop(Chance(0.5f) ? VoxelProps.Barrel(RI(0, 2)) : VoxelProps.Crate(RI(0, 2)),
                new Vector3(12.7f, y, z), R(0f, 90f));
            // The x = 28.8 wall only gets props past GnawZ1, while the x = 12.7 wall gets them all
            // along.
            if (z > GnawZ1)
            {
                Prop(Chance(0.5f) ? VoxelProps.Barrel(RI(0, 2)) : VoxelProps.Crate(RI(0, 2)),
                    new Vector3(28.8f, y, z), R(0f, 90f));
            }
        }

        // hooks over the feast table
        for (float z = 224f; z < 252f; z += 5f)
        {
            // side takes only -1 and 1, which puts hanging bodies 5 either side of x = 20.
            for (int side = -1; side <= 1; side += 2)
            {
                if (Chance(0.6f))
                {
                    Hanged(new Vector3(20f + side * 5f, HallTop, z), 2f);
                }
            }
        }

        Prop(VoxelProps.FeastTable(RI(0, 6)), new Vector3(GaolCellsW0, y, 230f), 0f);
        Prop(VoxelProps.Rack(), new Vector3(25f, y, 238f));
        Bonfire(new Vector3(27f, y, 248f), 0.9f);
        for (int i = 0; i < 4; i++)
        {
            Corpse(new Vector3(R(13f, 27f), y, R(GnawZ1, 254f)));
        }

        // torches down both walls
        for (float z = 204f; z < 254f; z += 12f)
        {
            // Torches on the x = 29.8 wall fall at z = 204, 216, 228, 240 and 252, while the x =
            // 11.7 wall gets only two.
            Torch(new Vector3(29.8f, y + 3.2f, z), 90f, 9f, 2f);
        }
        foreach (float z in new[] { 230f, 244f })
        {
            Torch(new Vector3(11.7f, y + 3.2f, z), -90f, 9f, 2f);
        }

        Message(new Vector3(29.95f, y + 3.6f, GnawZ1), 90f, "THE FEAST\nMUST GO ON", 1.6f);

        Room(new BroodNest
        {
            name = "THE LARDER BROOD", point = new Vector3(20f, y, 250f),
        });
    }

    // ========================================================= the vaults
    // Four vault suites in a row, joined by arches: the sunken vault, the
    // old lords' ossuary, the lord's guard and the sealed tomb.
    private static void BuildVaults()
    {
        float lower = CryptY;
        // Every suite shares the same floor and a roof 6.5 above it.
        float roof = lower + 6.5f;
        for (int c = 0; c < VaultSuites.Length; c++)
        {
            var v = VaultSuites[c];
            W.Carve(v.x0, lower, v.z0, v.x1, roof, v.z1);
            // The shell is recoloured one unit beyond the carved suite on every side, and the moss
            // pass that follows reads the DarkStone laid here, with seed 770 + c per suite.
            W.Recolor(v.x0 - 1f, lower, v.z0 - 1f, v.x1 + 1f, roof + 1f, v.z1 + 1f,
                Block.DarkStone, 1f, Block.Rock);
            W.Recolor(v.x0 - 1f, lower, v.z0 - 1f, v.x1 + 1f, roof + 1f, v.z1 + 1f,
                Block.MossStone, 0.15f, Block.DarkStone, 770 + c);
            CryptFloor(v.x0, v.z0, v.x1, v.z1, Block.Marble, 1f, Block.Flagstone);
            // The moss pass reads the Marble laid just above, with its own seed per suite.
            CryptFloor(v.x0, v.z0, v.x1, v.z1, Block.MossStone, 0.25f, Block.Marble, 775 + c);
            // wide vaults get four pillars
            if (v.x1 - v.x0 >= 30f)
            {
                // Suites at least 30 wide get a 2 × 2 set of pillars, 10 in from each x end and 8
                // in from each z end, running from one below the floor up to the roof.
                foreach (var p in new[] { (v.x0 + 10f, v.z0 + 8f), (v.x1 - 10f, v.z0 + 8f),
                             (v.x0 + 10f, v.z1 - 8f), (v.x1 - 10f, v.z1 - 8f) })
                {
                    W.Box(p.Item1 - 1f, lower - 1f, p.Item2 - 1f,
                          p.Item1 + 1f, roof, p.Item2 + 1f, Block.CastleStone);
                }
            }
        }

        // arches between the suites
        W.ArchZ(-78f, GaolCellLen, lower, 5f, VaultSuites[0].z1 - 0.5f, 129.5f);
        // The arches chain the suites end to start, reaching half a unit into each; the arch x
        // values -78, -81 and -84 are the ones the torch and coffin loops keep clear of.
        W.ArchZ(-78f, GaolCellLen, lower, 5f, 138.5f, VaultSuites[1].z0 + 0.5f);
        W.ArchZ(-78f, GaolCellLen, lower, 5f, VaultSuites[1].z1 - 0.5f, VaultSuites[2].z0 + 0.5f);
        W.ArchZ(-81f, GaolCellLen, lower, 5f, VaultSuites[2].z1 - 0.5f, VaultSuites[3].z0 + 0.5f);
        W.ArchZ(-84f, GaolCellLen, lower, 5f, VaultSuites[3].z1 - 0.5f, 241f);
        // The passage past the last suite runs from its z1 out to z = 241 between x = -87 and -81,
        // with a floor up to z = 235.
        W.Recolor(-87f, lower, VaultSuites[3].z1, -81f, lower + 6f, 241f, Block.DarkStone, 1f,
            Block.Rock);
        CryptFloor(-87f, VaultSuites[3].z1, -81f, 235f, Block.MossStone, 1f, Block.Flagstone);
        // Each dressing method takes its suite's bounds as a tuple, and the array index decides
        // which suite gets which contents.
        SunkenVault(VaultSuites[0]);
        OldLordsOssuary(VaultSuites[1]);
        LordsGuard(VaultSuites[2]);
        SealedTomb(VaultSuites[3]);
        foreach (var v in VaultSuites)
        {
            // torches lining both long walls, clear of the arches
            for (float x = v.x0 + 6f; x < v.x1 - 4f; x += 12f)
            {
                // The z0 wall skips torches within 4 of x = -78 or -81, and the z1 wall also skips
                // -84; a torch at x = -82 is exactly 4 from -78, not more, so it is dropped on
                // both walls.
                if (Mathf.Abs(x + 78f) > 4f && Mathf.Abs(x + 81f) > 4f)
                {
                    Torch(new Vector3(x, lower + 3.2f, v.z0 + 0.2f), HoleZ1, 9f, 2f);
                }

                if (Mathf.Abs(x + 78f) > 4f && Mathf.Abs(x + 81f) > 4f && Mathf.Abs(x + 84f) > 4f)
                {
                    Torch(new Vector3(x, lower + 3.2f, v.z1 - 0.2f), 0f, 9f, 2f);
                }
            }
        }
    }

    // --- the sunken vault: shallow water, coffins on ledges, eerie light ---
    private static void SunkenVault((float x0, float z0, float x1, float z1) v)
    {
        // The pool's x range runs from top (x0 + 6) to zw (x1 - 26 + 20, that is x1 - 6), and its
        // z range is inset 4 from each end of the suite.
        float low = CryptY, top = v.x0 + 6f, zw = v.x1 - 26f + 20f, zn = v.z0 + 4f, zs = v.z1 - 4f;
        // zw is capped 4 short of TombStairSouth.x so the pool stops before that stair's x.
        zw = Mathf.Min(zw, TombStairSouth.x - 4f);
        W.Carve(top, low - 0.5f, zn, zw, low, zs);
        // The pool is carved half a unit below the floor and filled with water, and the DarkStone
        // slab beneath reaches half a unit further out and down.
        W.Box(top, low - 0.5f, zn, zw, low, zs, Block.Water);
        W.Box(top - 0.5f, low - 1f, zn - 0.5f, zw + 0.5f, low - 0.5f, zs + 0.5f,
            Block.DarkStone);
        Vector3[] nook = { new Vector3(-88f, low, 111f), new Vector3(-80f, low, 103f), new Vector3(-80f, low, 119f) };
        for (int i = 0; i < nook.Length; i++)
        {
            var p = nook[i];
            W.Box(p.x - 2f, low - 0.5f, p.z - 2f, p.x + 2f, low + 0.5f, p.z + 2f, Block.DarkStone);
            // The first two ledges hold coffins, and the third stays bare because it is the point
            // of the cache room below.
            if (i < 2)
            {
                Prop(VoxelProps.Sarcophagus(RI(0, 3)), p + Vector3.up * 0.5f);
            }
        }

        VoxelProps.AddLight(LightRoot, new Vector3(-82f, low + 2f, 111f), new Color(0.35f, 0.7f, 0.55f), 16f, 1.6f, 0.1f);
        Room(new RoomCache
        {
            name = "THE SUNKEN VAULT", what = "Fish the drowned lord's grave goods out of the water",
            point = nook[2] + Vector3.up * 0.5f, share = 0.7f,
        });
        ScareRoot("Whispers", new Vector3(-82f, low + 1f, 111f)).gameObject.AddComponent<WhisperZone>().maxDistance = 14f;
        for (int i = 0; i < 3; i++)
        {
            // Corpses are kept 2 inside the pool's edges and set at low - 0.1, just below floor
            // level in the water.
            Prop(VoxelProps.Corpse(RI(0, 8)), new Vector3(R(top + 2f, zw - 2f), low - 0.1f, R(zn + 2f, zs - 2f)), R(0f, 360f), false);
        }
    }

    // --- the old lords' ossuary: a bone-walled hall with skull niches ---
    private static void OldLordsOssuary((float x0, float z0, float x1, float z1) v)
    {
        float low = CryptY, wall = 6.5f;
        // Bones are recoloured over the DarkStone shell at 0.85, on the same box one unit beyond
        // the suite as BuildVaults used.
        W.Recolor(v.x0 - 1f, low, v.z0 - 1f, v.x1 + 1f, low + wall + 1f, v.z1 + 1f,
            Block.Bones, 0.85f, Block.DarkStone, 781);
        CryptFloor(v.x0, v.z0, v.x1, v.z1, Block.Bones, 0.2f, Block.Marble, 782);
        // rows of skull niches along the far wall
        for (float wz = v.x0 + 2f; wz < v.x1 - 2f; wz += 2f)
        {
            // Niche columns 1 wide go every 2 units along x, skipping any within 4 of x = -78,
            // where an arch opens in that wall.
            if (Mathf.Abs(wz + 78f) < 4f)
            {
                continue;
            }

            // Rows start at low + 1 and step 1.5 while below low + 5, giving three rows of niches
            // per column.
            for (float y = low + 1f; y < low + wall - 1.5f; y += 1.5f)
            {
                // Each niche is cut 0.8 into the wall beyond z1, and its skull sits 0.25 inside.
                W.Carve(wz, y, v.z1, wz + 1f, y + 1f, v.z1 + 0.8f);
                Prop(VoxelProps.Skull(), new Vector3(wz + 0.5f, y, v.z1 + 0.25f), HoleZ1, false);
            }
        }

        // bone piles, an altar with candles, skulls on the floor
        Prop(VoxelProps.BonePile(2), new Vector3(-88f, low, 150f), R(0f, 360f));
        Prop(VoxelProps.BonePile(0), new Vector3(-80f, low, DemonShellZ1), R(0f, 360f));
        Prop(VoxelProps.BonePile(1), new Vector3(-94f, low, 166f), R(0f, 360f));
        Prop(VoxelProps.Altar(), new Vector3(-96f, low, 157f), -90f);
        CandleLight(new Vector3(-94f, low, 153f), -1);
        CandleLight(new Vector3(-94f, low, 161f), -1);
        Skulls(new Vector3(-84f, low, 156f), HangmansCrown, 4f);
        Room(new RoomCache
        {
            name = "THE OSSUARY OF THE OLD LORDS",
            what = "Loot the burial niches",
            point = new Vector3(-90f, low, v.z1 - 3f),
        });
        // The message sits 0.05 inside the x0 wall at x0, facing -90.
        Message(new Vector3(v.x0 + 0.05f, low + 3.8f, 157f), -90f, "WE WERE\nLORDS", FarScale);
    }

    // --- the Lord's Guard: coffins, statues, a barred trial ---
    private static void LordsGuard((float x0, float z0, float x1, float z1) v)
    {
        float low = CryptY;
        // coffins along the far wall
        Vector3[] line = { new Vector3(-92f, low, v.z1 - 3f), new Vector3(-80f, low, v.z1 - IsleR), new Vector3(-68f, low, v.z1 - 3f) };
        foreach (var p in line)
        {
            Prop(VoxelProps.Sarcophagus(RI(0, 3)), p, 0f);
        }

        // a row of candles and an altar
        for (int i = 0; i < 4; i++)
        {
            // Four candles run 4 apart from x = -86 to -74, and the third argument alternates
            // between true and false.
            CandleLight(new Vector3(-86f + i * 4f, low, v.z1 - 6f), -1, i % 2 == 0);
        }

        Prop(VoxelProps.Altar(), new Vector3(-80f, low, v.z1 - 10f), HoleZ1);
        Statue(new Vector3(v.x0 + 1.5f, low, v.z1 - 2f), 135f, false);
        Statue(new Vector3(v.x1 - 1.5f, low, v.z1 - 2f), -135f, false);
        // the retainers rise from the coffins; bars seal both arches until
        // the chamber is cleared
        Room(new TrialRoom
        {
            name = "THE LORD'S GUARD", title = "THE LORD'S GUARD",
            sub = "His household never left his side",
            guardName = "Lord's Retainer",
            point = new Vector3(-80f, low, 191f),
            ringCenter = new Vector3(-80f, low, 190f), ringRadius = IsleR,
            bars = new TrialRoom.Bar[]
            {
                // each bar centered in the arch it seals off
                new() { at = new Vector3(-78f, low, (VaultSuites[1].z1 + v.z0) * 0.5f), yaw = 0f, width = 5f, height = 5f },
                new() { at = new Vector3(-81f, low, (v.z1 + VaultSuites[3].z0) * 0.5f), yaw = 0f, width = 5f, height = 5f },
            },
            guards = new[] { line[0] + new Vector3(0f, 0f, -3.5f), line[1] + new Vector3(0f, 0f, -4f),
                line[2] + new Vector3(0f, 0f, -3.5f) },
            reward = new Vector3(-80f, low, v.z0 + 6f),
            guardHealth = 1000f,
        });
    }

    // --- the sealed tomb: a barred chamber, a chest inside ---
    private static void SealedTomb((float x0, float z0, float x1, float z1) v)
    {
        float low = CryptY;
        // a marble chamber beyond the vault, barred at its entrance
        W.Carve(-70f, low, v.z0 + 3f, -62f, low + TerraceRidge, v.z1 - 3f);
        W.Recolor(-71f, low, v.z0 + 2f, -61f, low + 6.5f, v.z1 - 2f,
            Block.Marble, 0.6f, Block.DarkStone, 791);
        // This passage links the suite's x1 side to the chamber between z = 216 and 220.
        W.Carve(v.x1, low, 216f, -70f, low + GaolCellLen, 220f);
        CryptFloor(v.x1, v.z0 + 3f, -62f, v.z1 - 3f, Block.Marble, 1f,
            Block.Flagstone);
        // The bar stands 0.5 past x1 and serves as the door of the Signet lock below, which also
        // supplies its lock point.
        var bar = Prop(VoxelProps.Bars(4f), new Vector3(v.x1 + 0.5f, low, BridgeZ0), 90f);
        Prop(VoxelProps.Sarcophagus(2), new Vector3(-64.5f, low, BridgeZ0), 90f);
        CandleLight(new Vector3(-67f, low, v.z0 + GaolCellLen), -1);
        CandleLight(new Vector3(-67f, low, v.z1 - GaolCellLen), -1);
        Room(new RoomLock
        {
            name = "A SEALED TOMB", key = CastleKey.Signet, door = bar, what = "tomb", point = bar.position,
            prize = RoomLock.Prize.FreeChest, prizePoint = new Vector3(-66f, low, RoyalGateZ),
        });
        // coffins in two rows down the vault, clear of the arches
        for (float z = v.x0 + 3f; z < v.x1 - 3f; z += GaolCellLen)
        {
            foreach (int spot in new[] { -1, 1 })
            {
                // Coffins go every GaolCellLen along x in two rows 5 either side of the suite's
                // mid z; the -1 row skips within 4 of x = -81 and the +1 row within 4 of -84, the
                // arches at the suite's z0 and z1 ends.
                if (Mathf.Abs(z - (spot < 0 ? -81f : -84f)) < 4f)
                {
                    continue;
                }

                Prop(VoxelProps.Sarcophagus(RI(0, 3)),
                    new Vector3(z, low, (v.z0 + v.z1) * 0.5f + spot * 5f), 90f);
            }
        }

        Brazier(new Vector3(-76f, low, (v.z0 + v.z1) * 0.5f), RecessHalf);
        // The message sits 0.05 inside the x1 wall at BridgeZ0, the same z as the bar and the
        // sarcophagus.
        Message(new Vector3(v.x1 - 0.05f, low + 5f, BridgeZ0), 90f, "THE FIRST\nKING", 1.4f);
    }

    // A straight flight of 21 steps going down from the surface along z,
    // with full headroom inside the room it lands in.
    private static void TombStairs(float cx, float z0, float dir, float roomZ0, float roomZ1)
    {
        float low = CryptY;
        // Each step covers dir units of z and lies 0.5 lower than the one before; za and zb order
        // the step's ends so a negative dir works too.
        for (int step = 0; step < 21; step++)
        {
            float from = z0 + dir * step;
            float to = from + dir;
            float za = Mathf.Min(from, to);
            float zb = Mathf.Max(from, to);
            // Step 0's floor is at y = 0 and step 20's at y = -10.
            float floorY = 0.5f - 0.5f * (step + 1);
            // Inside the room's z range the ceiling is the fixed height TerraceRidge; outside it
            // follows floorY + TerraceRidge but never rises above y = -1.
            float headY = za >= roomZ0 && zb <= roomZ1 ? TerraceRidge : Mathf.Min(floorY + TerraceRidge, -1f);
            // The carve is skipped when the cap leaves no headroom; for step 0, floorY is 0 and
            // the ceiling can be at most -1.
            if (headY > floorY)
            {
                W.Carve(cx - 2f, floorY, za, cx + 2f, headY, zb);
            }

            // Each step is filled with Flagstone from low - 2 up to its own floor, so whatever was
            // carved below, the flight stands on solid stone.
            W.Box(cx - 2f, low - 2f, za, cx + 2f, floorY, zb, Block.Flagstone);
        }

        // Min and Max span the whole 21-unit flight whatever the sign of dir, with a 3-unit margin
        // on each side in x.
        W.Recolor(cx - 3f, low, Mathf.Min(z0, z0 + dir * 21f), cx + 3f, 0f, Mathf.Max(z0, z0 + dir * 21f),
            Block.DarkStone, 1f, Block.Rock);
    }

    // Each ruin hatch over the crypt opens a shaft down; on the west side
    // it lands in a small store cellar with a passage to the vault arches.
    private static void RuinCellars()
    {
        float low = CryptY;
        foreach (var hatch in ruinHatches)
        {
            // Only hatches with z from GaolZ0 to HoleZ1 and with |x| no more than DemonShellX get
            // a shaft.
            if (hatch.z < GaolZ0 || hatch.z > HoleZ1 || Mathf.Abs(hatch.x) > DemonShellX)
            {
                continue;
            }

            float bottom;
            // Hatches with positive x just get a shaft down to -1.5; the others get a cellar, and
            // their shaft stops at its ceiling, low + 6.
            if (hatch.x > 0f)
            {
                bottom = -1.5f;
            }
            else
            {
                float z = hatch.z;
                // A hatch before z = 134 runs its passage at x = -24 from the hatch's z up to
                // 129.5; a hatch at z = 120 gets a run from 120 to 129.5. Later hatches use
                // UndercroftStairX0 and run from 138.5 up to the hatch.
                float stairX = hatch.z < 134f ? -24f : UndercroftStairX0;
                // east is the cellar's east edge, GaolCellLen past the hatch but capped at x =
                // -24.5.
                float east = Mathf.Min(hatch.x + GaolCellLen, -24.5f);
                W.Carve(hatch.x - GaolCellLen, low, z - GaolCellLen, east, low + 6f, z + GaolCellLen);
                float runZ0 = hatch.z < 134f ? z : 138.5f;
                float runZ1 = hatch.z < 134f ? 129.5f : z;
                W.Carve(stairX - 2.25f, low, runZ0, stairX + 2.25f, low + 5f, runZ1);
                // One recolour box covers both the cellar and its passage, taking whichever bound
                // reaches furthest on each side.
                W.Recolor(Mathf.Min(hatch.x - TerraceRidge, stairX - 3.25f), low, Mathf.Min(runZ0, z - TerraceRidge),
                    Mathf.Max(east + 0.5f, stairX + 3.25f), low + 7f, Mathf.Max(runZ1, z + TerraceRidge),
                    Block.DarkStone, 1f, Block.Rock);
                W.Rubble(hatch.x - 3f, z - 3f, east - 1f, z + 3f, low, 0.15f, Block.CastleStone, (int)z);
                for (int i = 0; i < 3; i++)
                {
                    Prop(VoxelProps.Barrel(RI(0, 2)),
                        new Vector3(hatch.x + R(-3.5f, 0.5f), low, z + Pick(new[] { -1f, 1f }) * R(3f, 3.8f)), R(0f, 360f));
                }

                CandleLight(new Vector3(hatch.x - 3.5f, low, z), -1);
                bottom = low + 6f;
            }

            // The 3 × 3 shaft runs from half a unit below bottom up to y = 0.5.
            W.Carve(hatch.x - 1.5f, bottom - 0.5f, hatch.z - 1.5f, hatch.x + 1.5f, 0.5f, hatch.z + 1.5f);
        }
    }
}
