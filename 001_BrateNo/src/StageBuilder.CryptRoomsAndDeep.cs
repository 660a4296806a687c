/*
 * Carves and dresses three parts of the underground stage in the voxel world `W`: the crypt's side
 * rooms, a round pit chamber and the Deep beneath them. `CryptRoomAt` cuts one room off either
 * side of a descent, with the sign `s` choosing the side, and then a switch on the room kind
 * places props, lights, scares and loot. Static flags (`tortureCache`, `ossuaryCache`,
 * `cryptTrial`) give the special room only to the first room of a kind; later rooms of that kind
 * get a plain chest or nothing. `BuildDeep` fills the Deep with rock, carves its spaces, then
 * weathers them, and only then calls the builders that dress each space. The shape varies between
 * builds through `R`, `RI` and `Chance`, while some passes use fixed seeds.
 */
using System.Collections.Generic;
using UnityEngine;
namespace BrateNo
{
    public static partial class StageBuilder
    {
        // ---- THE CRYPT: side chambers walled off either side of the descent ----
        // Each is one of several kinds of room, dressed with its own props, lights, traps and loot.
        private static void CryptRoomAt(CryptRoom kind, float gx, int s, float zc, float depth)
        {
            // Every crypt room shares the crypt floor height; all heights below are offsets from
            // it.
            float y0 = CryptY;
            // `s` is +1 or -1 and mirrors the room across the descent: the near wall is 7 units
            // out from `gx` and the far wall a further `depth` beyond it. For example, gx=0, s=-1
            // and depth=20 give nearX=-7 and farX=-27. `hw` is a random half-width drawn between 6
            // and `TowerR`.
            float nearX = gx + s * 7f, hw = R(6f, TowerR), farX = gx + s * (7f + depth);
            // Sorted bounds let the box calls work on either side; the example above gives l=-27
            // and r=-7.
            float l = Mathf.Min(nearX, farX), r = Mathf.Max(nearX, farX);
            // Ossuaries and chapels get 6.5 units of headroom and every other kind 5, which
            // changes how many rows of niches fit further down.
            float h = kind == CryptRoom.Ossuary || kind == CryptRoom.Chapel ? 6.5f : 5f;
            W.Carve(l, y0, zc - hw, r, y0 + h, zc + hw);
            // The recolor box is one unit wider than the carved space on every side, so it reaches
            // into the surrounding walls, floor and ceiling.
            W.Recolor(l - 1f, y0, zc - hw - 1f, r + 1f, y0 + h + 1f, zc + hw + 1f, Block.DarkStone, 1f, Block.Rock, 0);
            // A one-unit slab of wall between nearX and nearX+s closes the room off from the
            // descent. Min/max keep the box valid for either sign.
            W.Box(Mathf.Min(nearX, nearX + s), y0, zc - hw, Mathf.Max(nearX, nearX + s), y0 + h, zc + hw, Block.DarkStone);
            // The arch runs from one unit outside the slab to 1.5 units inside it, so it cuts the
            // whole thickness of the wall for either sign of `s`.
            W.ArchX(zc, 4f, y0, GaolCellLen, Mathf.Min(nearX - s, nearX + s * 1.5f), Mathf.Max(nearX - s, nearX + s * 1.5f));
            // `slot` marks the far wall, where torches, altars, prizes and chests are anchored;
            // `midX` is the middle of the room's length.
            float slot = farX, midX = (nearX + farX) * 0.5f;
            // The yaw for props on the far wall flips with the side, so both mirrored layouts turn
            // them the same way relative to the room.
            float facing = s > 0 ? 90f : -90f;
            switch (kind)
            {
                case CryptRoom.Prison:
                {   // A RANK OF CELLS, the bars running the long way so the road BETWEEN runs right past them
                    // The bars stand 2 units either side of the centreline, which leaves a 4-unit
                    // corridor between the two rows of cells.
                    const float wallZ = 2f;
                    // Each entry pairs a cell's bars with the point in the middle of that cell, so
                    // one cell can later be turned into the locked prize cell.
                    var doors = new List<(Transform body, Vector3 prize)>();
                    // The side loop takes only -1 and +1, one row of cells per side wall.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // `wz` is the line of the bars and `oz` is the room's side wall; the cell
                        // fills the space between them.
                        float wz = zc + side * wallZ, oz = zc + side * hw;
                        // Cells start 3 units in from the entry and step by `GaolCellLen`,
                        // stopping 3.5 short of the far wall. The comparison flips with `s`. For
                        // s>0 the first cell only fits when depth exceeds 6.5, because nearX+3
                        // must be less than nearX+depth-3.5.
                        for (float x = nearX + s * 3f; s > 0 ? x < farX - 3.5f : x > farX + 3.5f; x += s * GaolCellLen)
                        {
                            // A half-unit divider starts each cell and runs from the bars to the
                            // side wall.
                            W.Box(x, y0, Mathf.Min(wz, oz), x + s * 0.5f, y0 + h, Mathf.Max(wz, oz), Block.DarkStone);
                            // Props sit at the cell's centre, 2.25 units past its divider.
                            float cx = x + s * 2.25f;
                            // The bars' Transform is kept because it is the door that the lock
                            // room later controls.
                            var window = Prop(VoxelProps.Bars(4f), new Vector3(cx, y0, wz), 0f, true);
                            doors.Add((window, new Vector3(cx, y0, (wz + oz) * 0.5f)));
                            // A chained prisoner at the back of each cell; some of them lunge.
                            var d = Prop(VoxelProps.Chained(RI(0, 4)), new Vector3(cx, y0, oz - side * 0.4f), side > 0 ? 0 : HoleZ1, false);
                            // The floor seed comes from the cell's position, and the casts
                            // truncate. For example, cx=12.25 and zc=40 give 820+12+120=952, so
                            // each cell gets its own pattern.
                            CryptFloor(cx - 2f, Mathf.Min(wz, oz), cx + 2f, Mathf.Max(wz, oz), Block.Thatch, .55f, Block.Flagstone, 820 + (int)cx + (int)zc * 3);
                            CryptFloor(cx - 2f, Mathf.Min(wz, oz), cx + 2f, Mathf.Max(wz, oz), Block.DarkStone, 1, Block.Flagstone, 0);
                            W.Rubble(cx - 2f, Mathf.Min(wz, oz), cx + 2f, Mathf.Max(wz, oz), y0, .25f, Block.Thatch, RI(0, 999));
                            // About 30% of cells also get a loose skeleton on the cell floor.
                            if (Chance(.3f)) Skeleton(new Vector3(cx, y0, (wz + oz) * .5f));
                            // In about 25% of cells a Lunger sits at the bars with its body set to
                            // this cell's chained prisoner `d`, so the prisoner prop is what
                            // moves, within 3.5 units.
                            if (Chance(.25f)) { var pl = ScareRoot("Scare: Prisoner", new Vector3(cx, y0, wz)).gameObject.AddComponent<Lunger>(); pl.body = d; pl.radius = 3.5f; }
                        }
                    }
                    // A single torch lights the corridor, a quarter unit in from the far wall.
                    Torch(new Vector3(slot - s * 0.25f, y0 + 3f, zc), facing, 9f, 2f);
                    Corpse(new Vector3(midX, y0, zc));
                    HoardSpot(new Vector3(slot - s * 1.5f, y0, zc));
                    // One cell, picked at random, is locked with an iron key and holds a prize.
                    if (doors.Count > 0)
                    {
                        // The random pick needs at least one door. The `Count > 0` check skips the
                        // lock when a short room fits no cells.
                        var dd = doors[RI(0, doors.Count)];
                        // A single roll splits prizes: below .4 a gold cache (40%), .4 to .75 a free chest (35%),
                        // the rest a wizard (25%).
                        float roll = R(0f, 1f);
                        // The lock uses the cell's bars as its door and opens at their position,
                        // with the prize placed mid-cell. For example, a roll of 0.6 falls between
                        // .4 and .75 and gives a free chest.
                        Room(new RoomLock
                        {
                            name = "A LOCKED CELL", key = CastleKey.IronRing, door = dd.body, what = "cell",
                            point = dd.body.position,
                            prize = roll < .4f ? RoomLock.Prize.Cache : roll < .75f ? RoomLock.Prize.FreeChest : RoomLock.Prize.Wizard,
                            prizePoint = dd.prize,
                        });
                    }
                    break;
                }
                case CryptRoom.Torture:
                {   // THE ENGINES: a rack, two iron maidens, a brazier, hanging chains and a cage
                    // The rack stands in the middle of the room, turned 90 degrees.
                    Prop(VoxelProps.Rack(), new Vector3(midX, y0, zc), 90f);
                    // The two maidens differ only by their bool argument and stand 3 units in from
                    // opposite side walls, 1.2 from the far wall.
                    Prop(VoxelProps.IronMaiden(true), new Vector3(slot - s * 1.2f, y0, zc - hw + 3f), facing);
                    Prop(VoxelProps.IronMaiden(false), new Vector3(slot - s * 1.2f, y0, zc + hw - 3f), facing);
                    Brazier(new Vector3(midX - s * 4f, y0, zc + hw - IsleR), 10f);
                    // The chains hang from the ceiling `h`. Each call draws its own `RI(25, 50)`
                    // for the length and for the height offset.
                    for (int i = 0; i < 4; i++)
                        Prop(VoxelProps.Chain(RI(25, 50)), new Vector3(midX + R(-4f, 4f), y0 + h - RI(25, 50) * .06f, zc + R(-hw + 1f, hw - 1f)), R(0, 90), false);
                    // The cage is placed at ceiling height, `y0 + h`.
                    Cage(new Vector3(midX + s * 3f, y0 + h, zc - hw + IsleR));
                    // A blood splat of radius 4 covers the middle of the floor, where the rack
                    // stands.
                    W.Splat(midX, zc, 4f, y0, Block.Blood, .5f, RI(0, 999));
                    HoardSpot(new Vector3(nearX + s * IsleR, y0, zc - hw + FarScale));
                    for (int i = 0; i < 3; i++) Corpse(new Vector3(midX + R(-5f, 5f), y0, zc + R(-hw + 1f, hw - 1f)));
                    // Only the first torture room sets this flag and registers the purse cache.
                    // Nothing here clears the flag, so every later torture room gets an ordinary
                    // chest at the same spot.
                    if (!tortureCache)
                    {
                        tortureCache = true;
                        Room(new RoomCache { name = "THE TORTURE CHAMBER", what = "Take the torturer's purse",
                             point = new Vector3(slot - s * 2f, y0, zc) });
                    }
                    else Chest(new Vector3(slot - s * 2f, y0, zc));
                    break;
                }
                case CryptRoom.Ossuary:
                {   // THE BONEHOUSE: walls of bone, and skulls set in niches along the far wall
                    // This repeats the shell bounds from the first recolor with Bones and
                    // DarkStone as the block pair. It depends on that earlier pass having already
                    // run.
                    W.Recolor(l - 1f, y0, zc - hw - 1f, r + 1f, y0 + h + 1f, zc + hw + 1f, Block.Bones, 1f, Block.DarkStone, 0);
                    // A narrower pass over the entry wall band, from half a unit outside to 1.5
                    // inside its face, applies DarkStone after the bone pass, so these two calls
                    // must stay in this order.
                    W.Recolor(Mathf.Min(nearX - s * 0.5f, nearX + s * 1.5f), y0, zc - hw, Mathf.Max(nearX - s * 0.5f, nearX + s * 1.5f), y0 + h, zc + hw, Block.DarkStone, 1f, Block.Air, 0);
                    // Bones cover the whole floor first; the next call then lays a 3-unit
                    // flagstone path down the centre over them.
                    CryptFloor(l, zc - hw, r, zc + hw, Block.Bones, 1f, Block.Flagstone, 0);
                    CryptFloor(l, zc - 1.5f, r, zc + 1.5f, Block.Flagstone, 1f, Block.Bones, 0);
                    // Niches step 2 units across the far wall and 1.5 units up it. With h=6.5, y
                    // takes y0+1, y0+2.5 and y0+4, three rows, since y0+5.5 is excluded.
                    for (float z = zc - hw + 1.5f; z < zc + hw - 1f; z += 2f)
                    for (float y = y0 + 1f; y < y0 + h - 1f; y += 1.5f)
                    {
                        // Each niche is a 1x1 hole reaching half a unit either side of the far
                        // wall's face, and a skull sits just inside it.
                        W.Carve(slot - s * .5f, y, z, slot + s * .5f, y + 1f, z + 1f);
                        Prop(VoxelProps.Skull(), new Vector3(slot + s * .15f, y, z + .5f), facing, false);
                    }
                    Prop(VoxelProps.BonePile(2), new Vector3(midX, y0, zc - 2f), R(0, 360));
                    Prop(VoxelProps.BonePile(0), new Vector3(midX + s * 4f, y0, zc + 3f), R(0, 360));
                    // The altar sits 2 units in from the far wall, facing the same way as the
                    // skulls.
                    Prop(VoxelProps.Altar(), new Vector3(slot - s * 2f, y0, zc), facing);
                    CandleLight(new Vector3(midX - s * 3f, y0, zc + hw - 1.5f), -1, true);
                    CandleLight(new Vector3(midX - s * 3f, y0, zc - hw + 1.5f), -1, true);
                    HoardSpot(new Vector3(nearX + s * IsleR, y0, zc + hw - FarScale));
                    // The same first-room-only pattern as the torture chamber: the first ossuary's
                    // altar offerings are a cache and later ossuaries get a chest.
                    if (!ossuaryCache)
                    {
                        ossuaryCache = true;
                        Room(new RoomCache { name = "THE OSSUARY", what = "Take the offerings left at the altar",
                             point = new Vector3(slot - s * 4f, y0, zc + IsleR) });
                    }
                    else Chest(new Vector3(slot - s * 4f, y0, zc + IsleR));
                    break;
                }
                case CryptRoom.Niches:
                {   // PRIEST HOLES: skeletons stood upright in the walls the whole way down
                    // The loops run through x along the room, then both side walls, then rows up
                    // the wall. With h=5, y takes y0+.5 and y0+2; y0+3.5 fails the test, so there
                    // are two rows.
                    for (float x = nearX + s * IsleR; s > 0 ? x < farX - 1.5f : x > farX + 1.5f; x += s * IsleR)
                    for (int side = -1; side <= 1; side += 2)
                    for (float y = y0 + .5f; y < y0 + h - 1.5f; y += 1.5f)
                    {
                        float wz = zc + side * hw;
                        // The niche is 2 units long in x and 1 unit deep into the side wall:
                        // outward past `wz` on the +z side and from `wz-1` on the -z side.
                        W.Carve(x, y, wz - (side > 0 ? 0f : 1f), x + s * 2f, y + 1f, wz + (side > 0 ? 1f : 0f));
                        // About 80% of niches hold an upright skeleton, turned by side and passed
                        // a scale argument of .85.
                        if (Chance(.8f)) Prop(VoxelProps.Skeleton(RI(0, 5)), new Vector3(x + s * 1f, y, wz + side * .5f), side > 0 ? 90f : -90f, false, .85f);
                    }
                    // Bone strips 1.5 units wide run along both walls beneath the niches.
                    CryptFloor(l, zc - hw, r, zc - hw + 1.5f, Block.Bones, 1f, Block.Flagstone, 0);
                    CryptFloor(l, zc + hw - 1.5f, r, zc + hw, Block.Bones, 1f, Block.Flagstone, 0);
                    // Three coffins land within 4 units of the middle, each turned up to 15
                    // degrees off square, with a coin-flip bool argument.
                    for (int i = 0; i < 3; i++)
                        Prop(VoxelProps.Coffin(Chance(.5f)), new Vector3(midX + R(-4f, 4f), y0, zc + R(-2f, 2f)), 90f + R(-15f, 15f));
                    Torch(new Vector3(slot - s * .25f, y0 + 3f, zc), facing, 8f, FarScale);
                    HoardSpot(new Vector3(midX + s * 2f, y0, zc + hw - 2f));
                    break;
                }
                case CryptRoom.Flooded:
                {   // A CISTERN: one step down into black water, sarcophagi on stone plinths
                    // The water is cut half a unit below the floor but stops 1.5 short of the near
                    // wall. For s>0, l is nearX, so the pool starts at l+1.5; for s<0, r is nearX,
                    // so it ends at r-1.5. This leaves a dry step at the entry.
                    W.Carve(l + (s > 0 ? 1.5f : 0), y0 - .5f, zc - hw, r - (s < 0 ? 1.5f : 0), y0, zc + hw);
                    W.Box(l + (s > 0 ? 1.5f : 0), y0 - .5f, zc - hw, r - (s < 0 ? 1.5f : 0), y0, zc + hw, Block.Water);
                    // A DarkStone bed is laid under the pool, from one unit down to half a unit
                    // down.
                    W.Box(l, y0 - 1f, zc - hw, r, y0 - .5f, zc + hw, Block.DarkStone);
                    for (int i = 0; i < 3; i++)
                    {
                        // `i - 1` takes -1, 0 and 1, spacing the three plinths 5 units apart
                        // around the middle.
                        float x = midX + s * (i - 1) * 5f;
                        // Each plinth rises half a unit above the floor, which matches the
                        // sarcophagus placed at y0+.5.
                        W.Box(x - 1.5f, y0 - .5f, zc - 2f, x + 1.5f, y0 + .5f, zc + 2f, Block.DarkStone);
                        Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(x, y0 + .5f, zc), 0f, true);
                    }
                    // The corpse sits 0.1 below floor level, inside the water layer.
                    Prop(VoxelProps.Corpse(RI(0, 8)), new Vector3(midX, y0 - .1f, zc + hw - 2f), R(0, 360), false);
                    VoxelProps.AddLight(LightRoot, new Vector3(midX, y0 + 2f, zc), new Color(.35f, .7f, .55f), 12f, 1.6f, .1f);
                    // The whisper zone reaches 10 units from the centre of the pool.
                    ScareRoot("Whispers", new Vector3(midX, y0 + 1f, zc)).gameObject.AddComponent<WhisperZone>().maxDistance = 10f;
                    break;
                }
                case CryptRoom.CaveIn:
                {   // FALLEN STONE, a shaft open to the surface and a body under it
                    // Seven boulders of random size are scattered within 5 units of the middle, up
                    // to 2 units off the floor.
                    for (int i = 0; i < 7; i++)
                        Boulder(new Vector3(midX + R(-5f, 5f), y0 + R(0f, 2f), zc + R(-hw + 1f, hw - 1f)), new Vector3(R(1.5f, 3f), R(1.5f, 2.5f), R(1.5f, 3f)), Block.Rock);
                    float sx = midX + s * 3f;
                    // The shaft is a 3x3 column carved from the ceiling up to y=-1.5, three units
                    // toward the far wall from the middle.
                    W.Carve(sx - 1.5f, y0 + h, zc - 1.5f, sx + 1.5f, -1.5f, zc + 1.5f);
                    // Erosion spreads one unit beyond the shaft on each side and starts a unit
                    // below the ceiling, so the edges of the opening come out ragged.
                    W.Erode(sx - 2.5f, y0 + h - 1f, zc - 2.5f, sx + 2.5f, -1.5f, zc + 2.5f, .3f, RI(0, 999));
                    // A flattened boulder sits under the shaft, with the body 2 units beside it.
                    Boulder(new Vector3(sx, y0 + .5f, zc), new Vector3(2.5f, 1.5f, 2.5f), Block.Rock);
                    Corpse(new Vector3(sx + 2f, y0, zc - 2f));
                    VoxelProps.AddLight(LightRoot, new Vector3(sx, y0 + 4f, zc), new Color(.55f, .62f, .85f), 10f, 1.4f, 0f);
                    // Unlike the torture room and ossuary, every cave-in gets a chest; no flag
                    // limits it.
                    Chest(new Vector3(slot - s * IsleR, y0, zc + hw - 2f));
                    HoardSpot(new Vector3(slot - s * 2f, y0, zc - hw + 2f));
                    break;
                }
                // The default case covers Chapel and also any room kind that no case above names.
                default:   // CHAPEL
                {   // Benches, an altar, and two Watchers flanking it.
                    // A 3-unit marble aisle runs down the centre over flagstone.
                    CryptFloor(l, zc - 1.5f, r, zc + 1.5f, Block.Marble, 1f, Block.Flagstone, 0);
                    // Bench pairs stand 3 units either side of the aisle, stepping by `IsleR` from
                    // 4 units inside the entry to 5 short of the far wall.
                    for (float x = nearX + s * 4f; s > 0 ? x < farX - 5f : x > farX + 5f; x += s * IsleR)
                    for (int side = -1; side <= 1; side += 2)
                        Prop(VoxelProps.Bench(), new Vector3(x, y0, zc + side * 3f), 0f, true);
                    Prop(VoxelProps.Altar(), new Vector3(slot - s * 2f, y0, zc), facing);
                    // `Statue` returns a Transform array, and the trial below takes these as the
                    // parts the Watchers rise from.
                    var wa = Statue(new Vector3(slot - s * 1.2f, y0, zc - hw + 1.5f), facing, true);
                    var wb = Statue(new Vector3(slot - s * 1.2f, y0, zc + hw - 1.5f), facing, true);
                    // Only the first chapel registers the trial; later chapels keep their statues
                    // and altar but get no trial.
                    if (!cryptTrial)
                    {
                        // Only the first chapel holds the trial: the Watchers rise from their statues.
                        cryptTrial = true;
                        // The trial's single bar closes the entry at nearX, 5 wide and 5 high. The
                        // two guards spawn near the far wall, `IsleR` in from each side wall. The
                        // ring is centred 2 units back from the middle toward the entry.
                        Room(new TrialRoom
                        {
                            name = "THE CRYPT CHAPEL", title = "THE WATCHERS WAKE", sub = "They were never stone", guardName = "Watcher",
                            point = new Vector3(midX, y0, zc), ringCenter = new Vector3(midX - s * 2f, y0, zc), ringRadius = 2f,
                            bars = new TrialRoom.Bar[] { new TrialRoom.Bar { at = new Vector3(nearX, y0, zc), yaw = 90f, width = 5f, height = 5f } },
                            guards = new Vector3[] { new Vector3(slot - s * 3f, y0, zc - hw + IsleR), new Vector3(slot - s * 3f, y0, zc + hw - IsleR) },
                            risesFrom = new Transform[][] { wa, wb },
                            reward = new Vector3(slot - s * GaolCellLen, y0, zc),
                        });
                    }
                    CandleLight(new Vector3(slot - s * 3.5f, y0, zc - 2f), -1, true);
                    CandleLight(new Vector3(slot - s * 3.5f, y0, zc + 2f), -1, true);
                    // The message sits 0.05 off the far wall, 4.2 up, turned by `facing + HoleZ1`.
                    Message(new Vector3(slot - s * .05f, y0 + 4.2f, zc), facing + HoleZ1, "HE SEES", 1.6f);
                    for (int i = 0; i < 3; i++) Skeleton(new Vector3(midX + R(-4f, 4f), y0, zc + R(-hw + 1f, hw - 1f)));
                    break;
                }
            }
        }
        // ---- THE PIT: a round shaft ringed with torches over a sunken bone pit ----
        private static void PitChamber()
        {
            // The pit uses a fixed centre and the crypt floor height; it does not depend on any
            // descent position.
            float y0 = CryptY;
            float ox = -96f, oz = 246f;
            // The three overlapping cylinders have shrinking radii (16, 12, 7) and each carves to
            // its own top height, so together they cut a stepped opening.
            W.Cylinder(ox, oz, 16f, y0, HallTop, Block.Air, 0f);   // the pit shaft
            W.Cylinder(ox, oz, 12f, y0, -2f, Block.Air, 0f);       // the recesses' rings
            W.Cylinder(ox, oz, 7f, y0, -1.5f, Block.Air, 0f);      // the bone pit mouth
            // The recolor square is 36 units wide, two units more than the 16-unit shaft's
            // diameter.
            W.Recolor(ox - 18f, y0, oz - 18f, ox + 18f, -.5f, oz + 18f, Block.DarkStone, 1f, Block.Rock, 0);
            // eight stone posts around the shaft, each with a torch facing inward
            for (int i = 0; i < 8; i++)
            {
                // The posts sit every 45 degrees, offset by 22.5, so i=0 is at 22.5 degrees and
                // i=7 at 337.5.
                float a = i * Mathf.PI * 2f / 8f + Mathf.PI / 8f;
                float nx = ox + Mathf.Cos(a) * 11f, nz = oz + Mathf.Sin(a) * 11f;
                // The 1.5-unit-square posts stand at radius 11, inside the 12-unit ring, and rise
                // from the floor to y=-1.5.
                W.Box(nx - .75f, y0, nz - .75f, nx + .75f, -1.5f, nz + .75f, Block.CastleStone);
                // The torch sits one unit toward the centre from its post. Atan2(cos a, sin a) is
                // the Unity yaw of the radial direction (cos a, sin a): a=22.5 degrees gives 67.5.
                Torch(new Vector3(nx - Mathf.Cos(a) * 1f, y0 + 3.2f, nz - Mathf.Sin(a) * 1f), Mathf.Atan2(Mathf.Cos(a), Mathf.Sin(a)) * Mathf.Rad2Deg, 9f, 2f);
            }
            // the bone pit: a sunken floor pooled with blood
            W.Cylinder(ox, oz, GaolCellLen, y0 - 3f, y0, Block.Air, 0f);
            W.Cylinder(ox, oz, TerraceRidge, y0 - .5f, y0, Block.Blood, GaolCellLen);
            // Angles step by 36 degrees. Even i get a candle at radius 6.3, with the flag true
            // when i is a multiple of 4; odd i get a corpse 7 to 9 units out.
            for (int i = 0; i < HangmansCrown; i++)
            {
                float a = i * Mathf.PI / 5f;
                if (i % 2 == 0) CandleLight(new Vector3(ox + Mathf.Cos(a) * 6.3f, y0, oz + Mathf.Sin(a) * 6.3f), -1, i % 4 == 0);
                else Corpse(new Vector3(ox + Mathf.Cos(a) * R(7f, 9f), y0, oz + Mathf.Sin(a) * R(7f, 9f)));
            }
            for (int i = 0; i < 6; i++)
            {
                // Each chain hangs within 3.5 units of the centre, over the bone pit.
                float a = R(0f, Mathf.PI * 2f), r = R(1f, 3.5f);
                int n = RI(60, 120);
                // The same `n` sets the chain's length and how far below -1.5 it is placed; n=100
                // puts it at y=-7.5.
                Prop(VoxelProps.Chain(n), new Vector3(ox + Mathf.Cos(a) * r, -1.5f - n * .06f, oz + Mathf.Sin(a) * r), R(0, 90), false);
            }
            // The whisper zone starts 2 units below the floor in the sunken pit and reaches 16
            // units, the radius of the shaft.
            ScareRoot("Whispers from the Pit", new Vector3(ox, y0 - 2f, oz)).gameObject.AddComponent<WhisperZone>().maxDistance = 16f;
            // the sigil, floating above it
            boneSeal = FloatingSeal(new Vector3(ox, y0 + 3.5f, oz), 0f, 1.3f);
            boneSeal.GetComponentInChildren<Bob>().spin = 20f;
        }
        /// <summary>
        /// Any caller can read this, but only StageBuilder code can assign it.
        /// </summary>
        public static ShortcutDoor KingsStairGate { get; private set; }
        /// <summary>
        /// Fills the `Deep` slot of the shared zone array; it only describes the zone and carves
        /// nothing.
        /// </summary>
        private static void DeepArea(StageDirector.Zone[] areas)
        {
            // The bounds box spans the same x and z range (-41 to 41, 161 to 240) as the erosion
            // and recolor passes in BuildDeep.
            areas[Deep] = Area("THE DEEP", 2, new Vector3(WindmillY, -20.9f, 169f), new Vector3(14f, DeepY, 209f),
                new Palette { fog = C(.035f, .035f, .015f), fogDensity = .03f, ambient = C(.19f, .18f, .11f), moon = C(.3f, .3f, .4f), moonIntensity = 0, rain = 0, lightning = 0.3f },
                new Bounds[] { Box(-41f, -30f, 161f, 41f, -14f, 240f) });
            areas[Deep].subtitle = "Where the King's brood is born";
            // The zone is flagged as one-way to enter.
            areas[Deep].oneWayIn = true;
        }
        private static void BuildDeep()
        {
            float y0 = DeepY;
            // Solid rock around the Deep; the chambers below are carved out of it.
            W.Box(13f, -25f, 161f, 41f, LeapTipZ, 199f, Block.Rock);
            W.Box(-41f, -25f, 185f, 39f, LeapTipZ, 240f, Block.Rock);
            W.Carve(DropX0, y0, DropZ0, 38f, DeepRoof, 184f);        // the drop
            W.Carve(TownR, y0, 183f, 30f, y0 + 5f, 197f);            // the High Town's cellars
            W.Carve(-2f, y0, 196f, 30f, DeepRoof, GnawZ1);           // the hall, under the windmill
            W.Carve(-16f, y0, 195f, -1f, y0 + 5f, 201f);             // the Royal Wine Cellar
            W.Carve(-3f, y0, 221f, 3f, y0 + 5f, 231f);               // the jailors' alcoves
            W.Carve(-21f, y0, 225f, 3f, y0 + 5f, 231f);
            W.Carve(-21f, y0, 206f, -15f, y0 + 5f, 231f);            // the royal tombs
            // `BroodAt` is a two-component point whose y is used as the world z coordinate for
            // this cylinder.
            W.Cylinder(BroodAt.x, BroodAt.y, 12f, y0, DeepRoof, Block.Air, 0f);
            W.Carve(-30f, y0, 207f, -25f, y0 + 5f, KingStairZ0);     // the King's stair
            Burrow(16f, 168f, 23f, OublietteZ0);                     // the rat burrow
            Burrow(GaolCellsW0, 221f, 21f, 230f);
            // Undercroft stair burrow
            Burrow(29f, UndercroftStairZ, WestNear, 204f);
            // The fixed seeds (901 to 904) make the erosion and surface colouring come out the
            // same on every build.
            W.Erode(-41f, y0 + .5f, 161f, 41f, -14f, 240f, .22f, 901);
            // Soil, then mud, then moss stone are applied in turn. Soil and mud only touch the
            // half-unit floor layer, while moss stone reaches up to -13.5.
            W.Recolor(-41f, y0 - .5f, 161f, 41f, y0, 240f, Block.Soil, .55f, Block.Rock, 902);
            W.Recolor(-41f, y0 - .5f, 161f, 41f, y0, 240f, Block.Mud, .2f, Block.Rock, 903);
            W.Recolor(-41f, y0, 161f, 41f, -13.5f, 240f, Block.MossStone, .05f, Block.Rock, 904);
            // The dressing builders run after the carving and weathering, so their props are
            // placed into space that is already open.
            BuildOubliette();
            BuildDrop();
            BuildGnawedHall();
            BuildBroodChamber();
            BuildKingsStair();
        }
        // A rat burrow down to the Deep, strewn with bones and the odd bit of gold.
        private static void Burrow(float x0, float z0, float x1, float z1)
        {
            float y0 = DeepY;
            W.Carve(x0, y0, z0, x1, y0 + 3.5f, z1);
            float cx = (x0 + x1) * .5f, cz = (z0 + z1) * .5f;
            // Whichever extent is larger decides the orientation. For x0=0, x1=10, z0=0 and z1=4
            // the burrow is horizontal, so `at` is (1.5, y0, 2).
            bool horizontal = x1 - x0 > z1 - z0;
            Vector3 at = horizontal ? new(x0 + 1.5f, y0, cz) : new(cx, y0, z1 - 1.5f);
            // Horizontal burrows starting past `WindmillY` put the hoard at the x1 end instead.
            if (horizontal && x0 > WindmillY) at = new(x1 - 1.5f, y0, cz);
            // Bones cover about 18% of the floor and gold about 4%, each with its own random seed.
            W.Rubble(x0, z0, x1, z1, y0, .18f, Block.Bones, RI(0, 9999));
            W.Rubble(x0, z0, x1, z1, y0, .04f, Block.Gold, RI(0, 9999));
            Prop(VoxelProps.BonePile(RI(0, 3)), at, R(0, 360), false);
            Skulls(at, 3, 1.2f);
            // Every burrow registers a rat's hoard cache at `at` with `share` .5.
            Room(new RoomCache { name = "A RAT'S HOARD", what = "Dig through what the rats dragged down", point = at, share = .5f });
        }
        private static void BuildOubliette()
        {
            // The oubliette is built at crypt height, not Deep height; its hole is what connects
            // the two levels.
            float y0 = CryptY;
            // A walled cell with a spiked floor around a hole that drops into the Deep.
            W.Carve(OublietteX0, y0, OublietteZ0, 38f, y0 + 5f, OublietteZ1);
            W.Recolor(OublietteX0, y0 - 2f, 173f, 39f, y0 + 6f, 183f, Block.DarkStone, 1f, Block.Rock, 0);
            // The hole is carved from y=-15 up to the crypt floor.
            W.Carve(HoleX0, -15f, HoleZ0, HoleX1, y0, HoleZ1);
            W.Recolor(33.5f, DeepRoof, 175f, GaolCellsE1, y0, 181f, Block.DarkStone, 1f, Block.Rock, 0);
            W.Recolor(34f, y0 - .5f, 175.5f, 38f, y0, 180.5f, Block.Rust, 1f, Block.Flagstone, 0); // the spiked floor
            // x takes 35, 36 and 37 (37 is less than 37.1), laying three half-unit rust strips on
            // each side of the gap between z 176.5 and 179.5.
            for (float x = 35f; x < 37.1f; x++) { W.Box(x, y0 - .5f, HoleZ0, x + .5f, y0, 176.5f, Block.Rust); W.Box(x, y0 - .5f, 179.5f, x + .5f, y0, HoleZ1, Block.Rust); }
            for (int i = 0; i < 3; i++)
            {
                int len = RI(40, 90);
                // Each chain hangs from the 5-unit ceiling, lowered by its own length times .06.
                Prop(VoxelProps.Chain(len), new Vector3(R(35f, 37f), y0 + 5f - len * .06f, R(176.5f, 179.5f)), R(0, 90), false);
            }
            Torch(new Vector3(37.8f, y0 + 3.4f, 175.5f), 90, 8f, FarScale);
            Message(new Vector3(37.95f, y0 + 3.4f, 179.5f), 90, "NO WAY\nBACK UP", 1.5f);
            Skulls(new Vector3(33.8f, y0, 181f), 3, .7f);
        }
        // Where the drop lands: a bone pile, skeletons, chained bodies and an ambush
        private static void BuildDrop()
        {
            float y0 = DeepY;
            // The landing pile sits at x=`WestNear`, z=178, on the Deep floor.
            var pile = new Vector3(WestNear, y0, 178f);
            Prop(VoxelProps.BonePile(0), pile, R(0, 360), false, 1.6f);
            Prop(VoxelProps.BonePile(2), pile + new Vector3(-1.6f, 0, 1.2f), R(0, 360), false, 1.2f);
            W.Rubble(pile.x - 4f, pile.z - 4f, pile.x + 2f, pile.z + 4f, y0, .3f, Block.Bones, 911);
            // five skin-and-bone men under the windmill floor
            for (int i = 0; i < 5; i++) Skeleton(new Vector3(R(TownR, 32f), y0, R(166f, OublietteZ1)));
            // chained bodies along the west wall
            foreach (float z in new[] { 165.5f, 176.5f, 179.5f, 182.5f })
                Prop(VoxelProps.Chained(RI(0, 4)), new Vector3(22.4f, y0, z), -90f, false);
            // blood splashed across the landing
            for (int i = 0; i < 6; i++) W.Splat(R(TownR, WestNear), R(166f, OublietteZ1), R(.8f, FarScale), y0, Block.Blood, .5f, 912 + i);
            // a cold blue light above the pile
            VoxelProps.AddLight(LightRoot, new Vector3(pile.x, -16.8f, pile.z), new Color(.6f, .68f, .85f), 11f, 1.5f, .05f);
            Torch(new Vector3(22.2f, y0 + 3.2f, HoleZ1), -90, 10f, 2.2f);
            Torch(new Vector3(37.8f, y0 + 3.2f, 169f), 90, 10f, 2.2f);
            Message(new Vector3(30f, y0 + 3.6f, 164.05f), HoleZ1, "IT HEARS\nYOU LAND", 1.6f);
            // The ambush triggers within 5 units of the pile, with a dirt burst. Each Vector2
            // below stores the floor's x and z and becomes a point at the Deep floor height.
            var drop = ScareRoot("Scare: The Drop", pile).gameObject.AddComponent<AmbushScare>();
            drop.radius = 5f; drop.dirtBurst = true;
            foreach (var p in new[] { new Vector2(30f, 172f), new Vector2(29f, 179f), new Vector2(31f, 183f),
                new Vector2(OublietteX0, 168f), new Vector2(26f, HoleZ0), new Vector2(35.5f, 170f), new Vector2(35.5f, 183f), new Vector2(27f, 168f) })
                drop.points.Add(new Vector3(p.x, y0, p.y));
        }
        // The hall under the windmill: two rock pillars, four sarcophagus isles, bones,
        // corpses and blood, lit by torches and a sickly green glow.
        private static void BuildGnawedHall()
        {
            float y0 = DeepY;
            // Two rock pillars from floor to roof.
            foreach (var p in new[] { new Vector2(7f, 206f), new Vector2(17f, 212f) })
            {
                // The ellipsoid is centred halfway between the Deep floor and `DeepRoof`. The box
                // after it guarantees a solid 2x2 core from floor to roof.
                W.Ellipsoid(new Vector3(p.x, (y0 + DeepRoof) / 2f, p.y), new Vector3(1.6f, GaolCellLen, 1.6f), Block.Rock, .3f, RI(0, 9999));
                W.Box(p.x - 1f, y0, p.y - 1f, p.x + 1f, DeepRoof, p.y + 1f, Block.Rock);   // flat stone shaft, no ceiling roots
            }
            // Sarcophagus isles on rough rock plinths.
            foreach (var s2 in new[] { new Vector2(14f, 200.5f), new Vector2(25f, 209f), new Vector2(8f, 218.5f), new Vector2(27f, 218.5f) })
            {
                // Each plinth boulder is sunk 0.3 below the floor, and its sarcophagus sits 0.4
                // above it.
                Boulder(new Vector3(s2.x, y0 - .3f, s2.y), new Vector3(R(2.2f, 3f), R(.9f, 1.3f), R(2.2f, 3f)), Block.Rock);
                // The last argument tilts each sarcophagus up to 18 degrees on x and z, besides a
                // random yaw.
                Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(s2.x, y0 + .4f, s2.y), R(0, 360), true, 1f, new Vector3(R(-18, 18), 0, R(-18, 18)));
                // Two to four skulls are spread within 3 units of each isle.
                Skulls(new Vector3(s2.x, y0, s2.y), RI(2, 4), 3f);
            }
            W.Rubble(-2f, 196f, 30f, GnawZ1, y0, .05f, Block.Bones, 921);
            W.Rubble(-2f, 196f, 30f, GnawZ1, y0, .02f, Block.Rock, 922);
            // Corpses, skeletons and blood strewn across the hall floor.
            for (int i = 0; i < 8; i++) Corpse(new Vector3(R(0f, WindmillY), y0, R(UndercroftStairZ, 220f)));
            for (int i = 0; i < 5; i++) Skeleton(new Vector3(R(0f, WindmillY), y0, R(UndercroftStairZ, 220f)));
            for (int i = 0; i < 10; i++) W.Splat(R(0f, WindmillY), R(UndercroftStairZ, 220f), R(.8f, 2f), y0, Block.Blood, .5f, 925 + i);
            // The four torches sit just inside the hall's east, west and two z walls, their yaws
            // 90, -90, 0 and 180 matching those walls.
            Torch(new Vector3(29.8f, y0 + 3.2f, 210f), 90f, 11f, 2.4f);
            Torch(new Vector3(-1.8f, y0 + 3.2f, 206f), -90f, 11f, 2.4f);
            Torch(new Vector3(11f, y0 + 3.2f, 221.8f), 0, 11f, 2.4f);
            Torch(new Vector3(12f, y0 + 3.2f, 196.2f), 180, 11f, 2.4f);
            // Three dim green lights sit 0.6 above the floor in the hall.
            foreach (var p in new[] { new Vector3(1f, y0 + .6f, 199f), new Vector3(WindmillY, y0 + .6f, 220f), new Vector3(14f, y0 + .6f, 208f) })
                VoxelProps.AddLight(LightRoot, p, new Color(.55f, .75f, .3f), 9f, 1.3f, .15f);
            Message(new Vector3(-1.95f, y0 + 3.6f, 214f), -90f, "THE KING\nIS ABOVE US", 1.6f);
            // Torches in the side chambers
            Torch(new Vector3(-8f, y0 + 3f, 195.2f), 180, 9f, 2f);
            Torch(new Vector3(2.8f, y0 + 3f, DaisZ), 90, 9f, 2f);
            Torch(new Vector3(-18f, y0 + 3f, 230.8f), 0, 9f, 2f);
        }
    }
}
