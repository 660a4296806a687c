/*
 * Builds parts of the castle stage by placing blocks and props: the library and royal apartments
 * inside the keep, the ramparts with their bastions and watchtower, the drowned-bell lair at the
 * jetty, and the Hangman's Sump with its terrain shaping. Room objectives pass through roomList
 * and courtList: BeginRooms must run before Room or Court are called, and FinishRooms then hands
 * both lists to a CastleRooms component. The sump code works from the Runoff polyline: RunoffDist2
 * and OnRunoff both measure along it, RunoffValley lowers ground near it, and SumpKeepOuts keeps
 * props off it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	public static partial class StageBuilder
	{
		static void Library()
		{
			float floor = 10f;
			// Three shelves stand along the wall at x = DemonShellY, all turned 90 degrees.
			foreach (float z in new[] { 202f, 205f, 224f })
			{ Prop(VoxelProps.Bookshelf(RI(0, 2)), new Vector3(DemonShellY, floor, z), 90f, true); }

			// A 3 by 3 grid of shelves. Rows with z below 216 get the yaw HoleZ1, and the others
			// get 0.
			foreach (float z in new[] { RoyalFront, 206f, GnawZ1 })
				foreach (float x in new[] { -26f, -22.5f, UndercroftStairX1 })
				{ Prop(VoxelProps.Bookshelf(RI(0, 2)), new Vector3(x, floor, z), z < 216f ? HoleZ1 : 0f, true); }

			// Four fallen shelves. Each is tipped 85 degrees about x, set 0.1 above the floor, and
			// passed false where the standing ones pass true.
			for (int i = 0; i < 4; i++)
			{
				Prop(VoxelProps.Bookshelf(1), new Vector3(R(-28f, -16f), floor + 0.1f, R(UndercroftStairZ, 224f)), R(0f, 360f), false, 1f, new Vector3(85f, 0f, 0f));
			}

			// The map table.
			Vector3 desk = new Vector3(-21f, floor, 211.5f);
			Prop(VoxelProps.FeastTable(0), desk, 90f, true);
			// The two candles sit 1.2 to either side of the desk centre and 1 unit up. Only the
			// first passes true as its last argument.
			CandleLight(desk + new Vector3(-1.2f, 1f, 0f), -1, true);
			CandleLight(desk + new Vector3(1.2f, 1f, 0f), -1, false);
			Prop(VoxelProps.Chair(false), desk + new Vector3(0f, 0f, -1.6f), 0f);
			// The corpse shares the chair's spot 1.6 toward -z, raised 0.45 so it sits on the
			// seat.
			Prop(VoxelProps.SeatedCorpse(RI(0, 7)), desk + new Vector3(0f, 0.45f, -1.6f), 0f);

			// The objective point is 2 units past the desk on the side away from the chair.
			Room(new RoomFixture
			{
				name = "THE MAP TABLE", kind = RoomFixture.Kind.MapTable,
				point = desk + new Vector3(0f, 0f, 2f)
			});
			Message(new Vector3(-29.95f, floor + 3.4f, 219.6f), -90f, "KNOW THY\nKINGDOM", 1.3f);
		}

		static void Apartments()
		{
			float floor = 10f;
			float z0 = 205f; // zFar

			// The treasury, behind a barred arch.
			W.Box(RecessHalf, floor, z0, 30f, 20f, z0 + 1f, Block.CastleStone);
			W.ArchZ(21f, GaolCellLen, floor, GaolCellLen, z0 - 0.5f, z0 + 1.5f);
			// The bars prop's Transform is kept because the RoomLock below uses it as both its
			// door and its point.
			Transform grate = Prop(VoxelProps.Bars(4f), new Vector3(21f, floor, z0 + 0.5f), 0f, true);
			W.Recolor(WingX0, floor - 0.5f, 196f, 30f, floor, z0, Block.Marble, 0.7f, Block.Planks, 811);
			// Nine gold piles of random size, scattered over the treasury floor between z 197.5
			// and z0 - 1.5.
			for (int i = 0; i < 9; i++)
			{
				float x = R(GaolCellsW0, 28.5f), z = R(197.5f, z0 - 1.5f);
				W.Box(x - R(0.5f, 1f), floor, z - R(0.5f, 1f), x + R(0.5f, 1f), floor + R(0.5f, 1.2f), z + R(0.5f, 1f), Block.Gold);
			}
			for (int i = 0; i < 4; i++)
			{
				Prop(VoxelProps.Crate(RI(0, 2)), new Vector3(R(GaolCellsW0, 28.5f), floor, R(197.5f, z0 - 1.5f)), R(0f, 90f), true);
			}
			VoxelProps.AddLight(LightRoot, new Vector3(DropX0, floor + IsleR, RoyalFront), new Color(1f, 0.8f, 0.35f), 10f, 1.4f, 0.15f);
			// The lock needs CastleKey.Signet. Its prize is a free chest at prizePoint, inside the
			// treasury.
			Room(new RoomLock
			{
				name = "THE ROYAL TREASURY", key = CastleKey.Signet, door = grate,
				what = "treasury", point = grate.position,
				prize = RoomLock.Prize.FreeChest, prizePoint = new Vector3(16.5f, floor, 199f)
			});
			Room(new RoomCache { name = "THE CROWN'S COFFERS", what = "Empty the crown's coffers", point = new Vector3(27f, floor, 198.5f), share = 1.5f});

			// A timber dais with a carpet and a canopy.
			float cx = 25f, z1 = 221f;
			// The dais is 0.8 high, and the carpet covers it up to floor + 1.2, inset a little
			// from its edges.
			W.Box(cx - IsleR, floor, z1 - 3f, cx + IsleR, floor + 0.8f, z1 + 3f, Block.Beam);
			W.Box(cx - 2.3f, floor + 0.8f, z1 - 2.8f, cx + 2.3f, floor + 1.2f, z1 + 2.8f, Block.Carpet);
			// Four 4-unit posts stand at the dais corners and carry the carpet canopy that starts
			// at floor + 4.
			foreach (float x in new[] { cx - IsleR, cx + 2f })
				foreach (float z in new[] { z1 - 3f, z1 + IsleR }) { W.Box(x, floor, z, x + 0.5f, floor + 4f, z + 0.5f, Block.Beam); }
			W.Box(cx - IsleR, floor + 4f, z1 - 3f, cx + IsleR, floor + GaolCellLen, z1 + 3f, Block.Carpet);
			Prop(VoxelProps.Chair(false), new Vector3(17f, floor, 210f), 135f);
			Prop(VoxelProps.SeatedCorpse(RI(0, 7)), new Vector3(17f, floor + 0.45f, 210f), 135f);
			Prop(VoxelProps.Banner(RI(0, 3)), new Vector3(29.85f, floor + 6f, 220f), 90f);
			CandleLight(new Vector3(cx - 3.5f, floor, z1 - 3f), -1, true);

			Message(new Vector3(13.55f, floor + 3.4f, 221f), -90f, "HE NEVER\nSLEPT", 1.3f);
		}

		/// <summary>
		/// Gives the storey of a point inside the keep, or -1 when it is outside. Mathf.Abs mirrors
		/// the test across x = 0, so both wings count. The point must have |x| from WingX0 to 30, z
		/// from 196 to 246, and y at least -3. Inside that, y &gt;= 8 gives 1 and anything lower
		/// gives 0. For example (20, 10, 200) gives 1, and (20, 2, 200) gives 0.
		/// </summary>
		static int KeepStorey(Vector3 p)
		{
			float ax = Mathf.Abs(p.x);
			if (ax < WingX0 || ax > 30f || p.z < 196f || p.z > 246f || p.y < -3f) { return -1; }
			return p.y >= 8f ? 1 : 0;
		}

		static void MotherLair(float jettyX, float jettyZ, float deck)
		{
			// Bed drops a map point onto the terrain by taking its height from Ground.
			Vector3 Bed(float x, float z) => new Vector3(x, Ground(x, z), z);

			// A timber frame for the bell.
			float bx = jettyX + GaolCellLen;
			// Two posts stand on either side of the jetty's centre line and leave a gap from
			// jettyZ - 0.75 to jettyZ + 0.75. The crossbeam laid on top then spans them at deck +
			// 4.25.
			W.Box(bx - 0.25f, deck, jettyZ - NearScale, bx + 0.25f, deck + 4.25f, jettyZ - 0.75f, Block.Beam);
			W.Box(bx - 0.25f, deck, jettyZ + 0.75f, bx + 0.25f, deck + 4.25f, jettyZ + NearScale, Block.Beam);
			W.Box(bx - 0.25f, deck + 4.25f, jettyZ - 1.5f, bx + 0.25f, deck + 4.75f, jettyZ + 1.5f, Block.Beam);

			// The bell's Transform hangs from the crossbeam height. Its mesh is placed 2.1 below
			// it, and its light sits 1.2 below it under LightRoot.
			Transform bell = new GameObject("Drowned Bell").transform;
			bell.SetParent(PropRoot, false);
			bell.position = new Vector3(bx, deck + 4.25f, jettyZ);
			VoxelProps.Place(bell, VoxelProps.Bell(), bell.position + Vector3.down * 2.1f, 90f);
			Transform bellLight = new GameObject("Drowned Bell Light").transform;
			bellLight.SetParent(LightRoot, false);
			bellLight.position = bell.position + Vector3.down * 1.2f;
			VoxelProps.AddLight(bellLight, Vector3.zero, new Color(0.45f, 1f, 0.75f), 7f, 1f, 0.2f);

			// MereAt is a Vector2, and its y is used as a z coordinate.
			float kx = MereAt.x, ky = MereAt.y;
			float gx = kx, gz = ky - 6f;
			// The lair's home, roots and brood points are all set on the ground through Bed. The
			// brood forms a small triangle around (gx, gz), 6 units toward -z from the mere point.
			Open.lairs.Add(new MotherLair
			{
				ringCenter = new Vector3(bx, deck, jettyZ),
				ringWhere = "under the drowned bell at the jetty's end",
				home = Bed(kx + 10f, ky - 6f),
				arenaRadius = 42f, arenaFloor = -6f, arenaName = "THE BLACK MERE",
				color = new Color(0.35f, 0.85f, 1f), waterLine = -1f,
				bell = bell,
				roots = new[] { Bed(kx + 4f, ky - 18f), Bed(kx + KitchenStairX0, ky - 6f), Bed(kx + 7f, ky + 10f) },
				brood = new[] { Bed(gx + 1.5f, gz), Bed(gx - 3f, gz + 2f), Bed(gx - 3f, gz - 2f) }
			});
		}

		// Stretches of the east rampart that have something of their own.
		static bool EastFeature(float z) =>
			(z > 128f && z < 139f)                             // the gap in the wall
			|| (z > 216f && z < DaisZ)
			|| (z > Bastions[0].Item1 - 2f && z < Bastions[0].Item2 + 2f)
			|| (z > Bastions[1].Item1 - 2f && z < Bastions[1].Item2 + 2f);

		static void BuildRamparts()
		{
			float floor = 10f;

			// A gap in the east wall.
			W.Carve(43.5f, 4f, GapZ0, 53f, floor + 3f, GapZ1);
			// The erosion box reaches a little below and beyond the carve, which roughens the
			// edges of the gap.
			W.Erode(43f, 2f, 129f, 53f, floor + 3f, 138f, 0.4f, 201);
			Sign(new Vector3(47f, floor, 128f), R(-8f, 8f), "JUMP\nOR DIE");
			foreach (var b in Bastions) { Bastion(b.Item1, b.Item2, b.Item3); }
			Watchtower(floor);

			// Cages along the east parapet, except where the rampart has
			// something of its own.
			for (float z = 94f; z < HallBack; z += 18f)
				if (!EastFeature(z))
				{
					W.Box(51.5f, floor + IsleR, z, 55f, floor + 3f, z + 0.5f, Block.Beam);
					Cage(new Vector3(54.75f, floor + IsleR, z + 0.25f));
				}

			// Gargoyles along both long walls and both ends.
			for (float z = GaolZ0; z < BackZ0; z += 14f)
			{
				if (!EastFeature(z)) { Gargoyle(new Vector3(51.5f, floor + 1.5f, z), 90f); }
				// The west wall skips gargoyles within 6 units of RoyalGateZ.
				if (Mathf.Abs(z - RoyalGateZ) > 6f) { Gargoyle(new Vector3(-51.5f, floor + 1.5f, z), -90f); }
			}
			// Along the end walls, the near end skips |x| <= 14, which keeps the middle clear. The
			// far end's row is shifted 6 units in x.
			for (float x = DemonGateX; x < 46f; x += 16f)
			{
				if (Mathf.Abs(x) > 14f) { Gargoyle(new Vector3(x, floor + 1.5f, 76.5f), HoleZ1); }
				Gargoyle(new Vector3(x + 6f, floor + 1.5f, 267.5f), 0f);
			}

			// Braziers along the wall top.
			for (float z = StairZ1; z < BackZ0; z += 30f)
			{
				if (!EastFeature(z)) { Brazier(new Vector3(48f, floor, z), 13f); }
				// The west braziers skip within 8 of BreachZ, and their z is offset by
				// GaolCellsW0.
				if (Mathf.Abs(z - BreachZ) > 8f) { Brazier(new Vector3(-48f, floor, z + GaolCellsW0), 13f); }
			}
			Brazier(new Vector3(-20f, floor, 80f), 12f);
			Brazier(new Vector3(20f, floor, 80f), 12f);
			Brazier(new Vector3(-40f, floor, 265f), 12f);
			Brazier(new Vector3(DemonShellX, floor, 265f), 12f);

			// Whoever fell.
			for (int i = 0; i < Sump; i++) { Corpse(WalkPoint()); }
			for (int i = 0; i < Quarry; i++) { Skeleton(WalkPoint()); }
			for (int i = 0; i < 8; i++)
			{ Prop(VoxelProps.Barrel(RI(0, 2)), WalkPoint(), R(0f, 360f), true); }

			Message(new Vector3(50.95f, floor + 2f, 196f), 90f, "IT IS\nBEHIND YOU", 1.4f);
		}

		// On the walk itself, never on the arrow towers.
		static Vector3 WalkPoint()
		{
			Vector3 p = default;
			// Up to Quarry tries. If every try lands on an archer tower, the last point is
			// returned anyway.
			for (int i = 0; i < Quarry; i++) { p = WalkPointAnywhere();     if (!OnArcherTower(p)) { break; } }
			return p;
		}

		// The two ends and the two long sides of the walk.
		static Vector3 WalkPointAnywhere()
		{
			float floor = 10f;
			switch (RI(0, 4))
			{
				// Cases 0 and 1 are the two end walks, near z 80 and near z 265. Case 2 is the
				// west walk, and the default case is the east walk.
				case 0: return new Vector3(R(-36f, WestNear), floor, R(78f, 83f));
				case 1: return new Vector3(R(-36f, WestNear), floor, R(263f, 266f));
				case 2: return new Vector3(R(-50f, -45f), floor, R(110f, 252f));
				default:
					float z = R(110f, 252f);
					// For example, z = 132 becomes 142, which moves it past the gap carved in the
					// east wall.
					if (z > 129f && z < 138f) z += 10f;  // not in the gap
					return new Vector3(R(45f, 50f), floor, z);
			}
		}

		// Some watch a little and then turn your way.
		static void Gargoyle(Vector3 p, float yaw)
		{
			Transform t = Prop(VoxelProps.Gargoyle(false), p, yaw);
			// Most gargoyles stay still. Only those that pass Chance(0.4f) get a WatchingHead,
			// which takes its eyes mesh and materials from the Gargoyle(true) variant.
			if (!Chance(0.4f)) { return; }
			WatchingHead eyes = t.gameObject.AddComponent<WatchingHead>();
			eyes.eyesMesh = VoxelProps.Gargoyle(true).Mesh;
			eyes.eyesMaterials = VoxelProps.Gargoyle(true).Materials;
			eyes.maxTurn = 120f;
		}

		// One bastion on the outer wall.
		static void Bastion(float z0, float z1, float x1)
		{
			float floor = 10f;
			// The platform starts one unit inside the outer wall face, so it joins the wall.
			float x0 = WallOut - 1f;
			// The platform, its parapet and the crenels round it.
			W.Box(x0, WallBase, z0, x1, floor, z1, Block.CastleStone);
			W.Recolor(x0, floor - 0.5f, z0, x1, floor, z1, Block.Flagstone, 1f, Block.Air, 0);
			// This opening in the wall, from z0 + 1 to z1 - 1, joins the wall walk to the
			// platform.
			W.Carve(x0, floor, z0 + 1f, WallOut, floor + 3f, z1 - 1f);
			// The parapet runs along the outer face at x1. The two end walls at z0 and z1 then
			// close the sides, and each gets its own crenels.
			W.Box(x1 - 1f, floor, z0, x1, floor + 1.5f, z1, Block.CastleStone);
			W.CrenelZ(z0, z1, x1 - 1f, x1, floor + 1.5f, Block.CastleStone);
			W.Box(WallOut, floor, z0, x1, floor + 1.5f, z0 + 1f, Block.CastleStone);
			W.Box(WallOut, floor, z1 - 1f, x1, floor + 1.5f, z1, Block.CastleStone);
			W.CrenelX(WallOut, x1, z0, z0 + 1f, floor + 1.5f, Block.CastleStone);
			W.CrenelX(WallOut, x1, z1 - 1f, z1, floor + 1.5f, Block.CastleStone);
			// Its little twin towers.
			foreach (float z in new[] { z0 + 1.5f, z1 - 1.5f })
			{
				float tx = x1 - 1.5f;
				W.Cylinder(tx, z, 3f, WallBase, floor + 6f, Block.CastleStone);
				W.Cone(tx, z, 3.5f, floor + 6f, 5f, Block.Slate);
				// Each tower gets a band of Embers blocks 2 to 3.5 above the floor, running
				// through it along z.
				W.Box(tx - 0.5f, floor + 2f, z - 3f, tx + 0.5f, floor + 3.5f, z + 3f, Block.Embers);
			}
			// The last argument is Mathf.RoundToInt(z0), so each bastion passes its own value.
			W.Erode(WallOut, floor + 1f, z0, x1, floor + 3f, z1, 0.08f, Mathf.RoundToInt(z0));
			Chest(new Vector3((WallOut + x1) * 0.5f, floor, (z0 + z1) * 0.5f + 3f));
			Brazier(new Vector3((WallOut + x1) * 0.5f - 3f, floor, (z0 + z1) * 0.5f - 4f), 12f);
			// A few corpses.
			for (int i = 0; i < 3; i++) { Corpse(new Vector3(R(WallOut + 2f, x1 - 4f), floor, R(z0 + 2f, z1 - 2f))); }
		}

		// The watchtower off the east wall, with a stair round it and a bell
		// on top.
		static void Watchtower(float floor)
		{
			Vector3 c = TowerCenter;
			// Causeway first, then the tower seats on top of it.
			W.Box(51f, floor - 2f, BridgeZ0, c.x - TowerR + 1f, floor, 226f, Block.CastleStone);
			// A deeper support under the causeway, from floor - 5 to floor - 2, running out to the
			// tower's face.
			W.Box(WallOut, floor - 5f, KingGateZ, c.x - TowerR, floor - 2f, 224.5f, Block.CastleStone);
			W.Recolor(51f, floor - 0.5f, BridgeZ0, c.x - TowerR + 1f, floor, 226f, Block.Flagstone, 1f, Block.Air, 0);
			// This opening in the wall's parapet, from z 219 to 225, lets the walk reach the
			// causeway.
			W.Carve(51f, floor, 219f, WallOut, floor + 3f, 225f);
			foreach (float edge in new[] { BridgeZ0, 225.5f })
			{
				W.Box(WallOut, floor, edge, c.x - TowerR - GaolCellLen, floor + 1.2f, edge + 0.5f, Block.CastleStone);
			}
			Torch(new Vector3(c.x - TowerR - 0.2f, floor + IsleR, c.z - IsleR), 90f, 8f, FarScale);
			// The shaft, with moss on some stones.
			W.Cylinder(c.x, c.z, TowerR, WallBase, 34f, Block.CastleStone);
			W.Recolor(c.x - TowerR - 1f, WallBase, c.z - TowerR - 1f,
				c.x + TowerR + 1f, 34f, c.z + TowerR + 1f,
				Block.MossStone, 0.08f, Block.CastleStone, 210);
			// Four openings to a level, turned a little each level, some lit.
			for (float y = floor + 6f; y < 31f; y += 6f)
				for (int i = 0; i < 4; i++)
				{
					float a = i * Mathf.PI * 0.5f + y * 0.3f;
					float sx = c.x + Mathf.Cos(a) * 7.25f;
					float sz = c.z + Mathf.Sin(a) * 7.25f;
					W.Box(sx - 0.5f, y, sz - 0.5f, sx + 0.5f, y + 2f, sz + 0.5f, Chance(0.5f) ? Block.Embers : Block.Air);
				}

			// A stair winding twice round the outside.
			float aa = Mathf.PI;
			// 48 steps, each 0.5 higher than the last. With floor at 10 they run from 10.5 up to
			// 34, which is the belfry floor top. Each step is a wedge from hAngle to cAngle, a
			// twelfth of pi wide, filled in 0.4 radial and 0.04 angular increments out to radius
			// 11.25.
			for (int n = 0; n < 48; n++)
			{
				float cAngle = aa - n * Mathf.PI * 2f / TownR;
				float hAngle = cAngle - Mathf.PI / 12f;
				float hy = floor + 0.5f * (n + 1);
				for (float r = TowerR; r < 11.25f; r += 0.4f)
					for (float a = hAngle; a < cAngle + 0.01f; a += 0.04f)
					{
						float sx = c.x + Mathf.Cos(a) * r, sz = c.z + Mathf.Sin(a) * r;
						// The step, then a rail on its outer edge.
						W.Box(sx - 0.25f, hy - 1f, sz - 0.25f, sx + 0.25f, hy, sz + 0.25f, Block.DarkStone);
						// Only the outermost cells get a rail, and the first three steps have
						// none.
						if (r > 10.8f && n > 2)
						{
							W.Box(sx - 0.25f, hy, sz - 0.25f, sx + 0.25f, hy + 1f, sz + 0.25f, Block.CastleStone);
						}
					}
			}
			float top = 34f;
			// The belfry stage, and a spire.
			W.Cylinder(c.x, c.z, 8f, top - 0.5f, top, Block.DarkStone);
			// Four pillars at 45, 135, 225 and 315 degrees, at radius 6, carry the cap ring 8
			// units up.
			for (int i = 0; i < 4; i++)
			{
				float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
				float px = c.x + Mathf.Cos(a) * 6f, pz = c.z + Mathf.Sin(a) * 6f;
				W.Box(px - 0.75f, top, pz - 0.75f, px + 0.75f, top + 8f, pz + 0.75f, Block.CastleStone);
			}
			W.Cylinder(c.x, c.z, 8f, top + 8f, top + 9f, Block.DarkStone);
			W.Cone(c.x, c.z, 8.5f, top + 9f, RecessHalf, Block.Slate);

			// The bell, which tolls now and then and when someone arrives.
			Transform clapper = new GameObject("Watchtower Bell").transform;
			clapper.SetParent(PropRoot, false);
			clapper.position = new Vector3(c.x, top + TowerR, c.z);
			// The bell mesh hangs 2.1 below its Transform, at scale 1.4.
			VoxelProps.Place(clapper, VoxelProps.Bell(), clapper.position + Vector3.down * 2.1f, 0f, 1.4f);
			// The BellToll settings are radius 90, an interval range of 30 to 55, and 12 for
			// tollOnArrival.
			BellToll toll = clapper.gameObject.AddComponent<BellToll>();
			toll.radius = 90f;
			toll.interval = new Vector2(30f, 55f);
			toll.tollOnArrival = 12f;
			Chest(new Vector3(c.x + 2f, top, c.z - 2f));
			Chest(new Vector3(c.x - IsleR, top, c.z + IsleR));
			Skulls(new Vector3(c.x - 2f, top, c.z + 1f), 6, 1.5f);
			CandleLight(new Vector3(c.x - IsleR, top, c.z - 2f), -1, true);
		}

		// ---- Rooms ---------------------------------------------------------------

		static void BeginRooms()
		{
			// Fresh lists each time, so rooms from an earlier build are not carried over. The
			// crypt and cache flags and ruinHatches are reset along with them.
			roomList = new List<RoomObjective>();
			courtList = new List<CastleCourt>();
			barredTomb = ossuaryCache = tortureCache = cryptTrial = false;
			ruinHatches.Clear();
		}

		static T Room<T>(T room) where T : RoomObjective
		{
			// Outside a BeginRooms/FinishRooms window the list is null. The room is then not
			// recorded, but it is still returned to the caller.
			roomList?.Add(room);
			return room;
		}

		static void Court(CastleCourt court) { courtList?.Add(court); }

		static void FinishRooms()
		{
			if (roomList == null) { return; }
			// A single CastleRooms component on Level receives every room and court recorded since
			// BeginRooms.
			CastleRooms graph = Level.gameObject.AddComponent<CastleRooms>();
			graph.rooms.AddRange(roomList);
			if (courtList != null) { graph.courts.AddRange(courtList); }
			// Nulling the lists makes a second FinishRooms call do nothing, and later Room or
			// Court calls are dropped.
			roomList = null;
			courtList = null;
		}

		// ---- The Hangman's Sump ---------------------------------------------------

		// The sump's yard is kept flat.

		static void SumpGround() { FlatPads.Add(YardPad); }

		// Keep props off the yard and all along the runoff.
		static void SumpKeepOuts()
		{
			// One keep-out circle covers the yard. The runoff then gets circles of radius 3.5
			// spaced no more than 3 apart, so they overlap.
			Keep(-88f, 20f, RecessHalf);
			for (int i = 0; i + 1 < Runoff.Length; i++)
			{
				Vector2 a = Runoff[i], b = Runoff[i + 1];
				// For example, a 10-unit segment gives 4 steps and so 5 points, 2.5 apart. Shared
				// segment ends get a point from each segment.
				int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 3f);
				for (int s = 0; s <= steps; s++)
				{
					Vector2 at = Vector2.Lerp(a, b, (float)s / steps);
					Keep(at.x, at.y, 3.5f);
				}
			}
		}

		// Squared distance to the valley's spine, plus how far along it the
		// point is.
		static float RunoffDist2(Vector2 p, out float along)
		{
			// One pass totals the spine's length. A second projects p onto each segment, clamped
			// to it, and keeps the closest squared distance and the arc length where it occurs.
			// For example, with Runoff (0,0), (10,0), (10,10) and p = (12,5), the first segment
			// gives 29 and the second gives 4 at t = 0.5, so along = (10 + 5) / 20 = 0.75.
			float best = float.MaxValue, run = 0f, total = 0f, atBest = 0f;
			for (int i = 0; i + 1 < Runoff.Length; i++) { total += Vector2.Distance(Runoff[i], Runoff[i + 1]); }
			for (int i = 0; i + 1 < Runoff.Length; i++)
			{
				Vector2 a = Runoff[i], seg = Runoff[i + 1] - a;
				float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude);
				float d = (a + seg * t - p).sqrMagnitude;
				if (d < best) { best = d; atBest = run + t * seg.magnitude; }
				run += seg.magnitude;
			}
			along = atBest / total;
			return best;
		}

		static float RunoffValley(float h, float x, float z)
		{
			// A quick box test skips points far from the valley before the segment search.
			if (x < -109f || x > -80.5f || z < -8.5f || z > 29f) { return h; }
			float along;
			float d2 = RunoffDist2(new Vector2(x, z), out along);
			// Beyond 10 units the height is left alone. Nearer than that it is blended toward 0
			// with weight 1 - Smooth(3, 10, distance).
			if (d2 >= 100f) { return h; }
			return Mathf.Lerp(h, 0f, 1f - Smooth(3f, 10f, Mathf.Sqrt(d2)));
		}

		// A low, uneven bank along the edge of the bog.
		static float BogBank(float h, float x, float z)
		{
			// Like RunoffValley, a box test first. Then the nearest distance to any BankLine
			// segment is found, and noise shifts it by (VNoise - 0.5) * 3, which makes the edge
			// wobble.
			if (x < -139f || x > -58f || z < -54f || z > DeepY) { return h; }
			float best = float.MaxValue;
			Vector2 p = new Vector2(x, z);
			for (int i = 0; i < BankLine.Length - 1; i++)
			{
				Vector2 a = BankLine[i], seg = BankLine[i + 1] - a;
				float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude);
				best = Mathf.Min(best, (a + seg * t - p).sqrMagnitude);
			}
			float d = Mathf.Sqrt(best) + (VNoise(x * 0.12f, z * 0.12f, 6) - 0.5f) * 3f;
			if (d >= 6f) { return h; }
			// The bank height is rounded to a multiple of 0.5. For example, a noise value of 0.6
			// gives 0.7, then 1.4, which rounds to 1, giving 0.5.
			float bank = 0.5f * Mathf.Round(2f * (0.25f + 0.75f * VNoise(x * 0.15f, z * 0.15f, 5)));
			float k = 1f - Smooth(1.5f, 6f, d);
			// Mathf.Max means the bank can only raise the ground, never dig into it.
			return Mathf.Max(h, Mathf.Lerp(h, bank, k));
		}

		// The areas ---------------------------------------------------------------

		static void SumpArea(StageDirector.Zone[] areas)
		{
			// The area has two bounding boxes: one over the bog and one over the sump yard and
			// runoff.
			areas[Sump] = Area(
				"THE HANGMAN'S SUMP", -1, Up(new Vector3(-57.5f, 1.1f, 16f)),
				new Vector3(-92f, 0f, 8f),
				new Palette
				{
					fog = C(0.15f, 0.18f, 0.08f), fogDensity = 0.016f,
					ambient = C(0.32f, 0.36f, 0.22f),
					moon = C(0.75f, 0.9f, 0.45f), moonIntensity = 0.85f, rain = 0.8f, lightning = 0.9f
				},
				new Bounds[]
				{
					Box(-128f, LeapTipZ, -50f, -63f, 30f, 10f),
					Box(-98f, LeapTipZ, 10f, -55f, 30f, 27f)
				}
			);
			// The subtitle is set on the array entry after Area has built it.
			areas[Sump].subtitle = "He boiled them down for tallow. The rest ran downhill.";
		}

		// The rendering shed, its vats, and what lies along the runoff.
		static void HangmansSump()
		{
			RenderingShed();
			BoilingVatAt(BoilingVat);
			LeakingVatAt(LeakingVat);
			BonePitAt();
			Gully();
			ScumLine();
			Vector3 bay = new Vector3(-79f, 0f, 29.5f);
			// The cart is turned 90 degrees plus a small random yaw. Its three corpses lie 0.9 up,
			// on its bed.
			Prop(VoxelProps.Cart(), bay, 90f + R(CryptY, 10f), true);
			for (int i = 0; i < 3; i++) { Prop(VoxelProps.Corpse(RI(0, 8)), bay + new Vector3(R(-1f, 1f), 0.9f, R(-0.4f, 0.4f)), R(0f, 360f), false); }
			Corpse(new Vector3(-85.5f, 0f, 14f));
			Corpse(new Vector3(-86.5f, 0f, 16.5f));
			Chest(new Vector3(-84.2f, 0f, 26f));
			// The crows lie on their sides, tipped 90 degrees about z. Chance picks which bank of
			// the runoff each one lies on, 2.3 from the spine.
			foreach (float t in new[] { 0.12f, 0.42f, 0.58f }) // on the run
			{
				Vector2 at = OnRunoff(t, Chance(0.5f) ? 2.3f : -2.3f);
				Prop(VoxelProps.Crow(), new Vector3(at.x, 0f, at.y), R(0f, 360f), false, 1f, new Vector3(0f, 0f, 90f));
			}
			Vector2 o = OnRunoff(0.35f, IsleR);
			Skulls(new Vector3(o.x, 0f, o.y), 3, 1f);
			Vector2 s = OnRunoff(0.28f, 2.8f);
			Sign(new Vector3(s.x, 0f, s.y), -60f + R(CryptY, 10f), "DON'T\nDRINK");
		}

		// The point that is `along` (0..1) of the way down the spine and
		// `side` off it.
		static Vector2 OnRunoff(float along, float side)
		{
			float total = 0f;
			for (int i = 0; i + 1 < Runoff.Length; i++) { total += Vector2.Distance(Runoff[i], Runoff[i + 1]); }
			// Converts the fraction to a distance, then walks the segments, subtracting each
			// length until d falls inside one. On the last segment, Mathf.Min clamps d to its end.
			// The offset uses the left-hand normal (-n.y, n.x). For example, with Runoff (0,0),
			// (10,0), (10,10), along 0.75 gives d = 15, then 5 on the second segment, so the point
			// is (10, 5) plus (-1, 0) times side.
			float d = along * total;
			for (int i = 0; i + 1 < Runoff.Length; i++)
			{
				Vector2 a = Runoff[i], b = Runoff[i + 1];
				float len = Vector2.Distance(a, b);
				if (d <= len || i + 2 == Runoff.Length)
				{
					Vector2 n = (b - a) / len;
					return a + n * Mathf.Min(d, len) + new Vector2(-n.y, n.x) * side;
				}
				d -= len;
			}
			// Reached only when Runoff has fewer than two points.
			return Runoff[0];
		}

		static void RenderingShed()
		{
			// A raised timber gantry.
			foreach (float z in new[] { 12.5f, 18f, 23f })
			{ W.Box(-84.5f, 0f, z, -84f, 3.5f, z + 0.5f, Block.Beam); }
			// A beam along the post tops carries the deck. The deck is laid in two plank slabs
			// whose heights meet at GaolCellLen.
			W.Box(-84.5f, 3.5f, 12.5f, -84f, 4f, WalkwayX1, Block.Beam);
			W.Box(-84.5f, 4f, 12.5f, -81.5f, GaolCellLen, WalkwayX1, Block.Planks);
			W.Box(-81.5f, GaolCellLen, 12.5f, -78f, 5f, WalkwayX1, Block.Planks);
			W.Recolor(-84.5f, 4f, 12.5f, -78f, 5f, WalkwayX1, Block.Charred, 0.45f, Block.Planks, 811);
			W.Erode(-84.5f, 4f, 12.5f, -78f, 5f, WalkwayX1, 0.3f, 812);
			// An opening in the deck.
			W.Carve(-83f, 4f, 14f, -80f, 5f, 17f);
			Hanged(new Vector3(-84.25f, 3.5f, 14f), IsleR);
			Hanged(new Vector3(-84.25f, 3.5f, 22.4f), IsleR);

			// A crate with a candle on it, and two barrels, one on its side.
			Vector3 b = new Vector3(-79.3f, 0f, 13.3f);
			Prop(VoxelProps.Crate(0), b, R(0f, 90f), true);
			CandleLight(b + new Vector3(0f, 0.9f, 0f), 2, true);
			// This barrel lies on its side, turned 90 degrees about x and raised 0.4.
			Prop(VoxelProps.Barrel(1), new Vector3(-83.6f, 0.4f, 22.8f), R(0f, 360f), true, 1f, new Vector3(90f, 0f, 0f));
			Prop(VoxelProps.Barrel(0), new Vector3(-79.2f, 0f, 22.8f), R(0f, 360f), true);
			Sign(new Vector3(-81.5f, 0f, 11.3f), R(-8f, 8f), "TALLOW\nONE PENNY");
			StainDisc(new Vector2(-82f, 18f), GaolCellLen, 0.55f, 813);
		}

		static void BoilingVatAt(Vector2 c)
		{
			// Stone plinth with a fire at its foot, and an iron pot of foul
			// water on it.
			W.Cylinder(c.x, c.y, 1.9f, 0f, 0.5f, Block.CastleStone);
			// The Embers block sits on the -x side of the plinth. The ember particles below sit at
			// the same spot, 1.6 toward -x.
			W.Box(c.x - 1.9f, 0f, c.y - 0.5f, c.x - 1.2f, 0.5f, c.y + 0.5f, Block.Embers);
			W.Cylinder(c.x, c.y, 1.5f, 0.5f, 2.25f, Block.Iron, 1f);
			// An iron base fills the pot from 0.5 to 1. Toxic water then fills it from 1 to 2,
			// inside the iron wall that reaches 2.25.
			W.Cylinder(c.x, c.y, 1f, 0.5f, 1f, Block.Iron);
			W.Cylinder(c.x, c.y, 1f, 1f, 2f, Block.ToxicWater);
			// Rust on the iron.
			W.Recolor(c.x - 1.6f, 0.5f, c.y - 1.6f, c.x + 1.6f, 2.25f, c.y + 1.6f, Block.Rust, 0.3f, Block.Iron, 814);
			// The fire object sits at terrain height through Up. Its light is 3 above it and its
			// smoke 2.3 above it, and the smoke's start colour is set to Fumes.
			Transform fire = new GameObject("Rendering Vat").transform;
			fire.SetParent(LightRoot, false);
			fire.position = Up(new Vector3(c.x, 0f, c.y));
			VoxelProps.AddLight(fire, new Vector3(0f, 3f, 0f), BrewGlow, 10f, FarScale, 0.15f);
			ParticleSystem.MainModule smoke = Particles.Smoke(fire, new Vector3(0f, 2.3f, 0f), 0.8f).main;
			smoke.startColor = Fumes;
			Particles.Embers(fire, new Vector3(-1.6f, 0.4f, 0f), 0.5f);
		}
	}
}
