/*
 * Builds the royal mausoleum and the keep's great hall as voxel geometry, props, lights and event
 * data. Static methods of the partial StageBuilder write shapes into W and place props through
 * Prop and VoxelProps. BuildGreatHall first calls FrontDoor; after the hall's floor, furniture,
 * guards and dais are laid, it calls Gallery, DemonDoor and BuildKeepUpper. BuildKeepUpper in turn
 * builds both wings, the library and the apartments. RoyalMausoleum fills the static
 * porticoStatues field, and Mourner copies whatever that field holds into its MournerEvent. Many
 * placements draw from R, RI, Chance and Pick, so exact layouts follow the random state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo {
    public static partial class StageBuilder {
        static void RoyalMausoleum () {
            // cx is the mausoleum's centre line on x and f its front face on z. fy raises the
            // portico floor four units above the ground level in front of it.
            const float cx = -96f, f = RoyalFront, back = 236f, fy = 4f;
            // The solid block spans y from -2, and the carve then starts at 0. This leaves a
            // two-unit floor, side walls five units thick (cx±14 outer, cx±9 inner) and front and
            // back walls two units thick.
            W.Box(cx - 14f, -2f, f, cx + 14f, fy + 13f, back, Block.CastleStone);
            W.Carve(cx - 9f, 0f, f + 2f, cx + 9f, fy + 10f, back - 2f);
            // The portico slab runs from f-7 to f at height fy, in front of the solid block.
            W.Box(cx - GaolCellsW0, fy, f - 7f, cx + GaolCellsW0, fy + 0.5f, f, Block.Marble);
            // The column centres are cx-10.5, -3.5, +3.5 and +10.5, so they are seven apart and
            // symmetric about cx. Each column gets a dark-stone base and capital.
            for (int i = 0; i < 4; i++) {
                float bx = cx - 10.5f + i * 7f;
                W.Box(bx - 0.75f, fy + 0.5f, f - 6f, bx + 0.75f, fy + RecessHalf, f - GaolCellLen, Block.Marble);
                W.Box(bx - NearScale, fy + 0.5f, f - 6.5f, bx + NearScale, fy + 1f, f - 4f, Block.DarkStone);
                W.Box(bx - NearScale, fy + 10.5f, f - 6.5f, bx + NearScale, fy + RecessHalf, f - 4f, Block.DarkStone);
            }
            W.Box(cx - GaolCellsW0, fy + RecessHalf, f - 7f, cx + GaolCellsW0, fy + 12f, f, Block.Marble);
            // The gable overhangs the walls by 1.5 on each side and sits on top of the portico
            // roof at fy+12.
            W.GableZ(cx - 15.5f, f - TowerR, cx + 15.5f, back + 0.5f, fy + 12f, Block.Slate, Block.CastleStone);
            // The cylinder and cone share the point back-6, forming a small capped turret above
            // the roof.
            W.Cylinder(cx, back - 6f, GaolCellLen, fy + 18f, fy + 21f, Block.DarkStone, 0f);
            W.Cone(cx, back - 6f, GaolCellLen, fy + 21f, 7f, Block.Slate);
            // The arch spans f-1 to f+3, reaching past both faces of the two-unit front wall so
            // the doorway cuts fully through it.
            W.ArchZ(cx, 6f, fy, 8f, f - 1f, f + 3f);
            // Roof erosion and front-face moss are limited to their boxes; moss replaces only
            // castle stone.
            W.Erode(cx - 16f, fy + RecessHalf, f - 8f, cx + 16f, fy + DropX0, back + 1f, 0.05f, 152);
            W.Recolor(cx - 14.5f, fy, f - 0.5f, cx + 14.5f, fy + 13f, f + 0.5f, Block.MossStone, 0.25f, Block.CastleStone, 153);
            Message(new Vector3(cx, fy + 12f, f - 7.1f), 0f, "HERE LIES\nTHE KING", 1.4f);

            // Slot index (side+1)/2 maps side -1 to 0 and side +1 to 1. Each portico statue keeps
            // a fixed position in the array that Mourner hands on.
            porticoStatues = new MournerEvent.Statue[2];
            for (int side = -1; side <= 1; side += 2) {
                Prop(VoxelProps.Gargoyle(true), new Vector3(cx + side * 14.5f, fy + 12f, f - 6.5f), side * 20f, false, 1f, default);
                var body = Prop(VoxelProps.StatueBody(1), new Vector3(cx + side * 8f, fy, f - RecessHalf), 0f, true, 1f, default);
                var head = VoxelProps.Place(PropRoot, VoxelProps.StatueHead(1, false), new Vector3(cx + side * 8f, fy + IsleR, f - RecessHalf), 0f, 1f, false, default, "Statue Head");
                porticoStatues[(side + 1) / 2] = new MournerEvent.Statue { body = body, head = head };
                // The head's watcher takes the eyes-open variant of the same head model, built by
                // a second StatueHead call with true.
                var watch = head.gameObject.AddComponent<WatchingHead>();
                watch.eyesMesh = VoxelProps.StatueHead(1, true).Mesh;
                watch.eyesMaterials = VoxelProps.StatueHead(1, true).Materials;
                Brazier(new Vector3(cx + side * 4f, fy + 0.5f, f - 3f), 13f);
            }

            // terDrop = 4/0.5 - 1 = 7. This equals the number of steps the next loop builds: i
            // runs 1 to 7 while 4-0.5i > 0. Each step is one unit deep, so the flight ends exactly
            // at tz2 = tz1 + 7.
            float terDrop = fy / 0.5f - 1f;
            float tx0 = cx - 9f, tx1 = cx + 9f, tz1 = f + 3f, tz2 = tz1 + terDrop;
            W.Box(tx0, 0f, f + 2f, tx1, fy, tz1, Block.Flagstone);
            for (int i = 1; fy - 0.5f * i > 0f; i++)
                W.Box(cx - 5f, 0f, tz1 + i - 1f, cx + 5f, fy - 0.5f * i, tz1 + i, Block.Flagstone);
            // On each side, a raised terrace from x 5 to 9 runs beside the stairs for their full
            // length, capped with dark stone at fy.
            for (int side = -1; side <= 1; side += 2) {
                W.Box(cx + side * 5f, 0f, tz1, cx + side * 9f, fy - 0.5f, tz2, Block.CastleStone);
                W.Box(cx + side * 5f, fy - 0.5f, tz1, cx + side * 9f, fy, tz2, Block.DarkStone);
                // s starts at tz1+1.5 and stops before tz1+6, so each terrace holds two
                // sarcophagi. Only the first one's candle gets true for its last argument.
                for (float s = tz1 + 1.5f; s < tz2 - 1f; s += 3.5f) {
                    Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(cx + side * 7f, fy, s), 0f, true, 1f, default);
                    CandleLight(new Vector3(cx + side * 5.6f, fy, s + 1.5f), -1, s < tz1 + 3f);
                }
                Torch(new Vector3(cx + side * 8.75f, fy + 3f, tz1 + 3f), side < 0 ? -90f : 90f, 10f, 2.4f);
            }
            // A four-unit flagstone landing at ground level follows the foot of the stairs.
            W.Box(tx0, -0.5f, tz2, tx1, 0f, tz2 + 4f, Block.Flagstone);
            for (int side = -1; side <= 1; side += 2) {
                Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(cx + side * 7f, 0f, tz2 + 2.25f), 90f, true, 1f, default);
                CandleLight(new Vector3(cx + side * 4.8f, 0f, tz2 + 0.8f), -1, side > 0);
            }
            Skulls(new Vector3(cx, 0f, KingStairZ0), 9, 1.5f);
            Torch(new Vector3(cx - 8.75f, 3.5f, KingStairZ0), -90f, 10f, 2.4f);
            Torch(new Vector3(cx + 8.75f, 3.5f, KingStairZ0), 90f, 10f, 2.4f);
            // vestZ starts the two-unit vestibule wall after the landing. sealR = r + fy places
            // the inner torches six units beyond the wall's start (plus one).
            float vestZ = tz2 + 4f, r = vestZ + 2f, sealR = r + fy;
            W.Box(tx0, 0f, vestZ, tx1, fy + 10f, r, Block.DarkStone);
            W.ArchZ(cx, 8f, 0f, 6.5f, vestZ - 0.5f, r + 0.5f);
            // The sealed portcullis is placed at RoyalGateZ, independent of the z values computed
            // above. The returned object is kept in deadSeal.
            deadSeal = SealedPortcullis(cx, RoyalGateZ, 0f, 8f, 6.5f);
            Message(new Vector3(cx, fy + 3.6f, vestZ - 0.1f), 0f, "ABANDON\nHOPE", 1.7f);
            Torch(new Vector3(cx - 8.75f, 3.5f, sealR + 1f), -90f, 9f, 2f);
            Torch(new Vector3(cx + 8.75f, 3.5f, sealR + 1f), 90f, 9f, 2f);
        }

        /// <summary>
        /// Gathers the mourner's route stops and describes the graveyard event that uses the
        /// portico statues.
        /// </summary>
        static MournerEvent Mourner () {
            var stops = new List<Vector3>();
            foreach (var rt in GraveRoutes)
                foreach (var (a, b) in Along(rt, TownR)) {
                    var p = GraveUp(a.x, a.y, 1f);
                    if (!NearRoyal(p, 0f)) stops.Add(p);
                }
            // Each grave plot contributes its centre point.
            foreach (var pl in GravePlots)
                stops.Add(GraveUp((pl.x0 + pl.x1) * 0.5f, (pl.z0 + pl.z1) * 0.5f, 1f));
            stops.Add(GraveUp(-136f, 253f, 1f));
            stops.Add(GraveUp(-96f, 248f, 1f));
            stops.Add(GraveUp(-62f, 253f, 1f));
            stops.Add(GraveUp(-140f, 80f, 1f));
            // ringCenter at RoyalFront-3.5 is the middle of the portico slab, which spans
            // RoyalFront-7 to RoyalFront. With ringRadius 3.5, the ring covers the slab's depth.
            return new MournerEvent {
                ringCenter = new Vector3(-96f, GaolCellLen, RoyalFront - 3.5f),
                ringRadius = 3.5f, ringWhere = "on the royal mausoleum's portico",
                wakePoint = new Vector3(-96f, GaolCellLen, RoyalFront - 3.5f),
                arenaZones = new[] { 2 }, arenaRadius = 150f, arenaName = "THE GRAVEYARD",
                ringPressure = 0.7f, statues = porticoStatues,
                stops = stops.ToArray(), standPoint = new Vector3(-96f, 0f, RoyalFront + 11.5f)
            };
        }

        /// <summary>
        /// Builds the keep's great hall, then hands off to the door, gallery, demon door and upper
        /// floors.
        /// </summary>
        static void BuildGreatHall () {
            Floor(WallBase, 184f, -WallBase, BackZ0, 0f, Block.Flagstone);
            W.Walls(WallBase, 184f, -WallBase, BackZ0, -2f, GaolCellsW0 + 6.5f, 4f, Block.CastleStone);
            // A dark-stone ceiling slab, topped by the stepped slate roof.
            W.Box(-30f, 20f, HallFront, 30f, GaolCellsW0 + 6.5f, HallBack, Block.DarkStone);
            // Each slate layer is 0.5 high and one unit narrower per side. d runs 0 to 33, so the
            // roof goes from 70 wide down to 4 wide (x -2 to 2) in 34 layers.
            for (float d = 0f, y = GaolCellsW0 + 6.5f; 35f - d > 1f; d++, y += 0.5f)
                W.Box(-35f + d, y, 183f, 35f - d, y + 0.5f, 263f, Block.Slate);
            W.Recolor(-30f, -0.5f, HallFront, 30f, 0f, HallBack, Block.MossStone, 0.04f, Block.Flagstone, 170);
            // Lays the carpet runner, then turns 6% of that carpet to blood.
            W.Recolor(HallTop, -0.5f, HallFront, IsleR, 0f, DaisZ - 2f, Block.Carpet, 1f, Block.Air, 0);
            W.Recolor(HallTop, -0.5f, HallFront, IsleR, 0f, DaisZ - 2f, Block.Blood, 0.06f, Block.Carpet, 171);
            FrontDoor();

            // Three random collapse holes are cut through the ceiling and roof, from y 19.5 up to
            // 45, with ragged edges from erosion.
            for (int i = 0; i < 3; i++) {
                var x = R(-20f, 20f);
                var z = RoyalFront + i * 18f + R(-4f, 4f);
                var hr = R(3f, 5f);
                W.Carve(x - hr, 19.5f, z - hr, x + hr, 45f, z + hr);
                W.Erode(x - hr - 2f, KitchenStairX0, z - hr - 2f, x + hr + 2f, 45f, z + hr + 2f, 0.35f, 180 + i);
                // No rubble falls when a hole sits over the central aisle (|x| < 6), or when it is
                // out toward the sides (|x| > 14) at z below 220.
                if (Mathf.Abs(x) < 6f || (Mathf.Abs(x) > 14f && z < 220f)) continue;
                for (int j = 0; j < 4; j++) Boulder(new Vector3(x + R(-hr, hr), R(0f, 1.2f), z + R(-hr, hr)), new Vector3(R(0.8f, 2f), R(0.6f, 1.4f), R(0.8f, 2f)), Chance(0.7f) ? Block.CastleStone : Block.Slate);
                W.Box(x - hr, 0f, z, x + hr * 0.5f, 0.5f, z + 0.5f, Block.Charred);
            }

            // Window bays every 12 units pierce both side walls between x ±30 and ±34. Glass fills
            // about 82% of the half-unit cells in a thin pane at x ±31.5.
            for (float z = UndercroftStairZ; z < 242f; z += 12f)
                for (int side = -1; side <= 1; side += 2) {
                    W.ArchX(z, IsleR, 5f, 10f, side * 30f, side * 34f);
                    for (float y = 5f; y < GaolCellsW0; y += 0.5f)
                        for (float z2 = z - NearScale; z2 < z + NearScale; z2 += 0.5f)
                            if (Chance(0.82f)) W.Box(side * 31.5f, y, z2, side * 32f, y + 0.5f, z2 + 0.5f, Block.StainedGlass);
                }
            for (int side = -1; side <= 1; side += 2) {
                // Solid stone between RecessHalf and WingX0 forms each side arcade. Arches every
                // 12 units open it up, and each arch gets a dark-stone plinth and a torch.
                W.Box(side * RecessHalf, 0f, 196f, side * WingX0, 20f, 238f, Block.CastleStone);
                for (float z = 196f; z < 236f; z += 12f) {
                    W.ArchX(z + 6f + NearScale, 9.5f, 0f, 4f + 12f, side * 10.5f, side * 14f);
                    W.Box(side * 10.5f, 0f, z, side * 14f, 1f, z + IsleR, Block.DarkStone);
                    Torch(new Vector3(side * 10.75f, 4f, z + NearScale), side > 0 ? 90f : -90f, RecessHalf, 2.4f);
                }
                W.Recolor(side * 10.5f, 0f, HallFront, side * 14f, 20f, 238f, Block.MossStone, 0.06f, Block.CastleStone, 190 + side);
            }

            // Feast tables stand three units apart along x ±6.5. Benches sit 1.7 to either side,
            // and seated corpses are turned one way or the other depending on which side of the
            // table they sit.
            for (int side = -1; side <= 1; side += 2) {
                float tx = side * 6.5f;
                for (float tz = RoyalFront; tz < GnawZ1; tz += 3f) {
                    Prop(VoxelProps.FeastTable(RI(0, 6)), new Vector3(tx, 0f, tz), 0f, true, 1f, default);
                    for (int e2 = -1; e2 <= 1; e2 += 2) {
                        float x = tx + e2 * 1.7f;
                        if (Chance(0.85f)) Prop(VoxelProps.Bench(), new Vector3(x, 0f, tz), 0f, true, 1f, default);
                        if (Chance(0.55f)) Prop(VoxelProps.SeatedCorpse(RI(0, 7)), new Vector3(x, 0.45f, tz + R(-0.5f, 0.5f)), e2 < 0 ? -90f : 90f, false, 1f, default);
                    }
                }
            }
            for (int i = 0; i < 6; i++)
                Prop(VoxelProps.Chair(true), new Vector3(Pick(new[] { -1f, 1f }) * R(3f, 9f), 0f, R(UndercroftStairZ, GnawZ1)), R(0f, 360f), false, 1f, new Vector3(0f, 0f, 90f));

            // Chandeliers hang at z from 204, every DropX0. The first right-hand one whose z
            // passes BridgeZ0 is moved to x 0 and sways twice as far (4 against 2). It is
            // remembered for the drop scare; the gallery null check means only one is chosen.
            Light gallLight = null;
            Transform gallery = null;
            for (float z = 204f; z < DaisZ; z += DropX0) {
                for (int side = -1; side <= 1; side += 2) {
                    var nx = side * 6.5f;
                    bool gallery2 = gallery == null && side > 0 && z > BridgeZ0;
                    if (gallery2) nx = 0f;
                    var ch = new GameObject("Chandelier").transform;
                    ch.SetParent(PropRoot, false);
                    ch.position = new Vector3(nx, 20f, z);
                    ch.gameObject.AddComponent<Sway>().amplitude = gallery2 ? 4f : 2f;
                    VoxelProps.Place(ch, VoxelProps.Chandelier(), ch.position + Vector3.down * 4.1f, R(0f, 90f), 1f, false, default, null);
                    var l = VoxelProps.AddLight(ch, Vector3.down * 3.8f, new Color(1f, 0.7f, 0.4f), 14f, 2.4f, 0.2f);
                    if (gallery2) {
                        gallery = ch;
                        gallLight = l;
                    }
                }
            }
            // If no chandelier qualified, no drop scare is built. Otherwise the trigger sits on
            // the floor three units before it, with a radius of IsleR*2.
            if (gallery != null) {
                var sc = ScareRoot("Scare: Chandelier", new Vector3(0f, 0f, gallery.position.z - 3f)).gameObject.AddComponent<ChandelierDrop>();
                sc.chandelier = gallery;
                sc.chandelierLight = gallLight;
                sc.floorY = 0f;
                sc.radius = IsleR * 2f;
            }

            // guards and risesFrom stay index-aligned: each guard position pairs with its armour
            // body and helm, or with null.
            var guards = new List<Vector3>();
            var risesFrom = new List<Transform[]>();
            for (float z = UndercroftStairZ; z < GnawZ1; z += 12f)
                for (int side = -1; side <= 1; side += 2) {
                    bool helmOff = Chance(0.4f);
                    var hall = RI(0, 3);
                    var portrait = Prop(VoxelProps.Painting(hall, false), new Vector3(side * 29.9f, GaolCellLen, z + 6f), side > 0 ? 90f : -90f, false, 1f, default);
                    // About 40% of portraits get an eyes variant from the same painting index.
                    if (helmOff) {
                        var peek = portrait.gameObject.AddComponent<PortraitEyes>();
                        peek.eyesMesh = VoxelProps.Painting(hall, true).Mesh;
                        peek.eyesMaterials = VoxelProps.Painting(hall, true).Materials;
                    }
                    Prop(VoxelProps.Banner(RI(0, 3)), new Vector3(side * 29.85f, 7.2f, z + 6f), side > 0 ? 90f : -90f, false, 1f, default);
                    var bx = side * 28.5f;
                    // The right side gets armour in every bay. On the left, only bays at z 194 or
                    // less get one.
                    if (side > 0 || z <= 194f || z >= GnawZ1) {
                        var armor = Prop(VoxelProps.ArmorBody(), new Vector3(bx, 0f, z + 2f), side > 0 ? 90f : -90f, true, 1f, default);
                        var helm = VoxelProps.Place(PropRoot, VoxelProps.ArmorHelm(false), new Vector3(bx, 2.05f, z + 2f), side > 0 ? 90f : -90f, 1f, false, default, "Helm");
                        guards.Add(new Vector3(bx, 0f, z + 2f));
                        risesFrom.Add(new[] { armor, helm });
                        if (Chance(0.5f)) {
                            var w = helm.gameObject.AddComponent<WatchingHead>();
                            w.eyesMesh = VoxelProps.ArmorHelm(true).Mesh;
                            w.eyesMaterials = VoxelProps.ArmorHelm(true).Materials;
                        }
                    }
                }

            // Dark-stone kerbs one unit high frame the left stair opening on three sides. The
            // right-hand set for the kitchens follows below.
            W.Box(-27.5f, 0f, UndercroftStairZ, UndercroftStairX0, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            W.Box(UndercroftStairX1, 0f, UndercroftStairZ, -18.5f, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            W.Box(-27.5f, 0f, BridgeZ0, -18.5f, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            Brazier(new Vector3(-17f, 0f, 196f), 10f);
            Sign(new Vector3(-16.5f, 0f, 199f), R(CryptY, 10f), "THE KINGS\nBELOW");
            W.Box(18.5f, 0f, UndercroftStairZ, KitchenStairX0, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            W.Box(27f, 0f, UndercroftStairZ, 27.5f, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            W.Box(18.5f, 0f, BridgeZ0, 27.5f, 1f, BridgeZ0 + 0.5f, Block.DarkStone);
            Brazier(new Vector3(17f, 0f, 196f), 10f);
            Sign(new Vector3(16.5f, 0f, 199f), R(CryptY, 10f), "KITCHENS");

            // Three dais tiers, each inset one unit per side and 0.5 higher. The top reaches y
            // 1.5, where the throne is placed.
            for (int i = 0; i < 3; i++)
                W.Box(-9f + i, 0f, DaisZ - 2f + i, 9f - i, 0.5f + i * 0.5f, DaisZ + 12f - i, Block.DarkStone);
            W.Recolor(-1.5f, 0f, DaisZ - 2f, 1.5f, 1.5f, 238f, Block.Carpet, 1f, Block.Air, 0);
            Prop(VoxelProps.Throne(), new Vector3(0f, 1.5f, 235f), 0f, true, 1f, default);
            Prop(VoxelProps.SeatedCorpse(7), new Vector3(0f, 2.1f, 234.8f), 0f, false, 1f, default);
            for (int side = -1; side <= 1; side += 2) {
                Brazier(new Vector3(side * TerraceRidge, 1.5f, 232f), 14f);
                Prop(VoxelProps.Banner(2), new Vector3(side * 4f, 7f, 237.2f), 0f, false, 1f, default);
                Prop(VoxelProps.Candelabra(), new Vector3(side * 7f, 1f, 229f), 0f, true, 1f, default);
                VoxelProps.AddLight(LightRoot, new Vector3(side * 7f, 3f, 229f), new Color(1f, 0.7f, 0.4f), 6f, 1.6f, 0.25f);
                // The two dais guards have no armour to rise from, so their risesFrom entry is
                // null.
                guards.Add(new Vector3(side * 8.5f, 0f, 224f));
                risesFrom.Add(null);
            }
            // The trial is created first because the signet fixture references it through wakes.
            var trial = Room(new TrialRoom {
                name = "THE KING'S GUARD", title = "THE KING'S GUARD",
                sub = "Whoever takes his seal answers to his guard",
                guardName = "King's Guardsman", point = new Vector3(0f, 0f, 224f),
                ringRadius = 0f, leaveRange = 70f, guardHealth = Far1,
                guards = guards.ToArray(), risesFrom = risesFrom.ToArray(),
                reward = new Vector3(4f, 1.5f, 231f)
            });
            Room(new RoomFixture {
                name = "THE KING'S SIGNET", kind = RoomFixture.Kind.Signet,
                point = new Vector3(0f, 1.5f, 233.5f), wakes = trial
            });

            Gallery();
            DemonDoor();
            BuildKeepUpper();

            // Corpses and skeletons are scattered across the hall floor between the aisles' random
            // bounds.
            for (int i = 0; i < 6; i++)
                Corpse(new Vector3(R(-26f, 26f), 0f, R(UndercroftStairZ - 4f, DaisZ - 4f)));
            for (int i = 0; i < 5; i++)
                Skeleton(new Vector3(R(-26f, 26f), 0f, R(UndercroftStairZ - 4f, DaisZ - 4f)));
            Chest(new Vector3(R(18f, 23f), 0f, R(221f, 225f)));
        }

        /// <summary>
        /// Opens the front arch, adds a barred gate with its opening message, and dresses the
        /// entrance with pillars, torches, banners and gargoyles.
        /// </summary>
        static void FrontDoor () {
            W.ArchZ(0f, 8f, 0f, 7f, 183.5f, 188.5f);
            BarredGate(new Vector3(0f, 0f, GaolZ1), 0f, 8f, 7f, Vector3.forward,
                "The keep's great door stands open");
            for (int side = -1; side <= 1; side += 2) {
                W.Box(side * 5f - 1f, 0f, 183f, side * 5f + 1f, 9f, 184f, Block.DarkStone);
                Torch(new Vector3(side * 6.5f, 3.5f, 183.9f), 0f, 10f, 2.4f);
                Torch(new Vector3(side * 6.5f, 3.5f, 188.1f), HoleZ1, GaolCellLen + 4.5f, 2f);
                VoxelProps.Place(PropRoot, VoxelProps.Banner(RI(0, 3)), new Vector3(side * 12f, 13f, 183.9f), 0f, 1f, false, default, null);
                Prop(VoxelProps.Gargoyle(true), new Vector3(side * IsleR * 3.2f, 21.5f, 183.4f), side * GaolCellsW0, false, 1f, default);
            }
            // A lintel at y 9–10 joins the two door pillars.
            W.Box(-6f, 9f, 183f, 6f, 10f, 184f, Block.DarkStone);
            Message(new Vector3(0f, LarderX0, 183.9f), 0f, "NONE MAY\nENTER", FarScale);
        }

        /// <summary>
        /// Builds a raised gallery at y 10 over the back of the hall, reached by two side flights.
        /// </summary>
        static void Gallery () {
            float y = 10f;

            W.Box(-30f, 0f, UndercroftStairZ + 48f, 30f, y, HallBack, Block.CastleStone);
            // Only the gallery's top half-layer becomes flagstone; the stone beneath remains.
            W.Recolor(-30f, y - 0.5f, UndercroftStairZ + 48f, 30f, y, HallBack, Block.Flagstone, 1f, Block.Air, 0);
            for (int side = -1; side <= 1; side += 2) {
                float sx = side < 0 ? -30f : TownR;
                // Each flight climbs from 0 to y over z UndercroftStairZ+28 to +48: twenty
                // one-unit steps of 0.5. It lands exactly where the gallery floor begins.
                W.StairsZ(sx, sx + IsleR + 3.5f, UndercroftStairZ + 28f, 0f, y, 1f, Block.DarkStone, 0f);
                // thin edge rail along each flight
                float rx = side < 0 ? sx + IsleR + 3.5f : sx - 0.5f;
                // Rail block i sits on step i's top at 0.5(i+1) and stands one unit above it.
                for (int i = 0; i < 20; i++)
                    W.Box(rx, 0.5f * (i + 1), UndercroftStairZ + 28f + i,
                        rx + 0.5f, 0.5f * (i + 1) + 1f, UndercroftStairZ + 29f + i, Block.CastleStone);
            }
            W.Box(-TownR, y, UndercroftStairZ + 48f, TownR, y + 1f, 246.5f, Block.CastleStone);
            // The loop value is used as the x bounds. It carves one-unit-wide, half-height grooves
            // every three units across the one-unit slab on the gallery floor.
            for (float z = -23f; z < TownR; z += 3f)
                W.Carve(z, y + 0.5f, UndercroftStairZ + 48f, z + 1f, y + 1f, 246.5f);
            foreach (float nz in new float[] { -25f, 25f }) {
                // Arches at x ±25 open through the back wall, each with a torch beside it.
                W.ArchZ(nz, IsleR + 3.5f, y, GaolCellLen, HallBack - 0.5f, HallBack + 4.5f);
                Torch(new Vector3(nz + 4f, y + 3f, HallBack - 0.1f), 0f, 8f, FarScale);
            }
            for (float wz = -20f; wz <= 20f; wz += 10f)
                Torch(new Vector3(wz, y + 3f, HallBack - 0.1f), 0f, 7f, 1.6f);
            Chest(new Vector3(-14f, y, 252f));
            Message(new Vector3(0f, y + 5f, HallBack - 0.1f), 0f, "LONG LIVE\nTHE KING", 2.6f);
            for (int i = 0; i < 4; i++)
                Skeleton(new Vector3(R(-26f, 26f), y, R(UndercroftStairZ + 49f, HallBack - 1f)));
        }

        /// <summary>
        /// Seals the back of the hall with an obsidian slab behind a tall arch, flecked 20% with
        /// hellrock.
        /// </summary>
        static void DemonDoor () {
            W.ArchZ(0f, 10f, 0f, TowerR, 245.5f, 249f);
            W.Box(-5f, -0.5f, 246f, 5f, 0f, 249f, Block.Flagstone);
            W.Box(-5.5f, 0f, 248.5f, TerraceRidge, 8f, 249.5f, Block.Obsidian);
            W.Recolor(-5.5f, 0f, 248.5f, TerraceRidge, 8f, 249.5f, Block.Hellrock, 0.2f, Block.Obsidian, 251);
            // The stone in front of the slab, inside the arch, turns dark so the doorway reads as
            // one surface.
            W.Recolor(-5.5f, 0f, 246f, TerraceRidge, 8f, 248.5f, Block.DarkStone, 1f, Block.CastleStone, 0);
            for (int side = -1; side <= 1; side += 2) {
                Torch(new Vector3(side * (TerraceRidge - 0.75f), 3.5f, 247.5f), side > 0 ? 90f : -90f, 8f, FarScale);
                Prop(VoxelProps.Gargoyle(true), new Vector3(side * 7f, TowerR, 245.4f), side * 20f, false, 1f, default);
            }
            Message(new Vector3(0f, 3.6f, 248.45f), 0f, "IT WENT\nDOWN", 2f);
            Skulls(new Vector3(0f, 0f, 247.2f), 5, 1.5f);
        }

        /// <summary>
        /// Builds both wings, the library and the apartments, then registers a cutaway over the
        /// hall at height 20.5 when a map exists.
        /// </summary>
        static void BuildKeepUpper () {
            for (int side = -1; side <= 1; side += 2)
                Wing(side);
            Library();
            Apartments();
            Map?.Cutaways.Add((Rect.MinMaxRect(-30f, HallFront, 30f, HallBack), 20.5f));
        }

        /// <summary>
        /// Lo and Hi order bounds mirrored by a side sign. For s = -1, s*WingX0 and s*30 swap
        /// order; Lo(-WingX0, -30) gives -30 as the lower x.
        /// </summary>
        static float Lo (float a, float b) => Mathf.Min(a, b);

        static float Hi (float a, float b) => Mathf.Max(a, b);

        /// <summary>
        /// Builds one side wing at height fy above the hall: a plank floor with beams, a walkway
        /// toward the dais, parapets, and a roofed bridge out through the wall with a barred gate.
        /// </summary>
        static void Wing (int s) {
            float fy = GaolCellLen + 5.5f;
            float wx0 = Lo(s * WingX0, s * 30f), wx1 = Hi(s * WingX0, s * 30f);
            W.Box(wx0, fy - 0.5f, 196f, wx1, fy, 226f, Block.Planks);

            // one dark cross-beam under the wing floor every four metres, full-wing width
            for (float ceilZ = UndercroftStairZ; ceilZ < 226f; ceilZ += 4f)
                W.Box(wx0, fy - 1f, ceilZ, wx1, fy - 0.5f, ceilZ + 0.5f, Block.Beam);

            float walkX0 = Lo(s * WingX0, s * WalkwayX1), walkX1 = Hi(s * WingX0, s * WalkwayX1);
            // The walkway runs 20 units from DaisZ-2. A 1.5-high gap is carved at its far end.
            float wz0 = DaisZ - 2f, wz1 = wz0 + 20f;
            W.Box(walkX0, fy - 0.5f, wz0, walkX1, fy, wz1, Block.Planks);
            W.Carve(walkX0, fy, wz1, walkX1, fy + 1.5f, wz1 + 0.5f);

            // low stone parapets along the hall side of the wing and its walkway
            W.Box(Lo(s * RecessHalf, s * WingX0), fy, 196f, Hi(s * RecessHalf, s * WingX0),
                fy + 1.2f, 238f, Block.CastleStone);
            W.Box(Lo(s * 13f, s * WingX0), fy, 238f, Hi(s * 13f, s * WingX0),
                fy + 1.2f, wz1, Block.CastleStone);
            // the walkway's railing and its near end
            W.Box(Lo(s * WalkwayX1, s * TownR), fy, wz0, Hi(s * WalkwayX1, s * TownR),
                fy + 1.2f, wz1 - 2f, Block.CastleStone);
            W.Box(Lo(s * WalkwayX1, s * 30f), fy, wz0 - 0.5f, Hi(s * WalkwayX1, s * 30f),
                fy + 1.2f, wz0, Block.CastleStone);
            // the wing's far-end rail
            W.Box(wx0, fy, 195.5f, wx1, fy + 1.2f, 196f, Block.CastleStone);

            // by0 to by1 is 4.5 wide and centred on z 216, matching the arch cut through the wall
            // there.
            float by0 = 213.75f, by1 = 218.25f;
            W.ArchX(216f, GaolCellLen, fy, 4f, Lo(s * 30f, s * 34f), Hi(s * 30f, s * 34f));
            float bx0 = Lo(s * 34f, s * WallIn), bx1 = Hi(s * 34f, s * WallIn);
            W.Box(bx0, fy - 0.5f, by0, bx1, fy, by1, Block.Flagstone);
            W.Box(bx0, fy - 1.5f, by0 + 0.5f, bx1, fy - 0.5f, by1 - 0.5f, Block.CastleStone);
            W.Box(bx0, fy, by0 - 0.5f, bx1, fy + 1.2f, by0, Block.CastleStone);
            W.Box(bx0, fy, by1, bx1, fy + 1.2f, by1 + 0.5f, Block.CastleStone);
            // Roof posts stand at three x positions along each bridge rail, carrying the gable at
            // fy+4.
            foreach (float fx in new[] { bx0 + 0.5f, (bx0 + bx1) * 0.5f, bx1 - 1f })
                foreach (float frz in new[] { by0 - 0.5f, by1 })
                    W.Box(fx, fy + 1.2f, frz, fx + 0.5f, fy + 4f, frz + 0.5f, Block.Beam);
            W.GableX(bx0 - 0.5f, by0 - 1f, bx1 + 0.5f, by1 + 1f, fy + 4f, Block.Slate);
            Torch(new Vector3((bx0 + bx1) * 0.5f + 0.25f, fy + 2.6f, by0 + 0.1f), HoleZ1, TowerR + 0.5f, FarScale);
            // The gate stands in the wall at x ±32 and faces -s, back toward the hall. Its message
            // names the library on the left and the apartments on the right.
            BarredGate(new Vector3(s * 32f, fy, 216f), 90f,
                5f, 4f, new Vector3(-s, 0, 0),
                s < 0 ? "The bridge from the walls to the library is open" : "The bridge from the walls to the royal apartments is open");
            foreach (float z in new[] { 202f, GnawZ1 }) {
                Prop(VoxelProps.Candelabra(), new Vector3(s * GaolCellsW0, fy, z), 0f, true, 1f, default);
                VoxelProps.AddLight(LightRoot, new Vector3(s * GaolCellsW0, fy + 2f, z), new Color(1f, 0.72f, 0.42f), 9f, 1.6f, 0.25f);
            }
            for (int i = 0; i < 3; i++)
                Skeleton(new Vector3(s * R(GaolCellsW0, WindmillY), fy, R(UndercroftStairZ, 224f)));
        }
    }
}
