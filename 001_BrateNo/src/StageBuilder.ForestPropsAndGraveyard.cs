using System.Collections.Generic;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo {

public static partial class StageBuilder {
	// ───────────────────────── TOWN ───────────────────────────────

	/// Rubble piled against the south wall where the road used to go on:
	/// boulders, a warning sign, a corpse and a wrecked cart.
	static void Rockfall() {
		// The rubble centres on the road where it meets the south wall, so it blocks the way back.
		float x = RoadX(SouthWallZ + 2f);
		for (int i = 0; i < 7; i++) {
			Boulder(new Vector3(x + R(-7f, 7f), R(1f, 4f), SouthWallZ + R(-1f, 4f)),
				new Vector3(R(2.5f, 4.5f), R(3f, 5f), R(2.5f, 4f)), Block.Rock);
		}
		Sign(new Vector3(x + 5f, 0f, SouthWallZ + 9f), 180f + R(-10f, 10f), "NO WAY\nBACK");
		Corpse(new Vector3(x + R(-2f, 2f), 0f, SouthWallZ + 8f));
		Prop(VoxelProps.Cart(), new Vector3(x - 4f, 0f, SouthWallZ + 9f), R(150f, 210f),
			true, 1f, new Vector3(0f, 0f, -18f));
	}

	/// Does the point sit within the trail's band?
	static bool NearTrail(Vector3 p, Vector2[] trail, float width) {
		Vector2 v = new Vector2(p.x, p.z);
		for (int i = 0; i + 1 < trail.Length; i++) {
			Vector2 a = trail[i], d = trail[i + 1] - a;
			// t is the projection of the point onto the segment, clamped to its ends. A segment of
			// zero length divides by zero here, which makes t NaN.
			float t = Mathf.Clamp01(Vector2.Dot(v - a, d) / d.sqrMagnitude);
			// Squared lengths are compared so no square root is needed.
			if ((a + d * t - v).sqrMagnitude < width * width) {
				return true;
			}
		}
		return false;
	}

	static bool NearAnyWildTrail(Vector3 p, float width) {
		foreach (Vector2[] trail in WildTrails) {
			if (NearTrail(p, trail, width)) {
				return true;
			}
		}
		return false;
	}

	/// Dressing for a camp: a bonfire; away from the origin also a brazier
	/// pair and a sign pointing to the keep; then carpets, a crate, a barrel
	/// and a corpse.
	static void StartCampDressing(Vector2 c) {
		Bonfire(new Vector3(c.x + 1.5f, 0f, c.y + 3.5f), 0.7f);
		// A camp at the origin gets only the bonfire; every other camp also gets braziers and the
		// sign.
		if (c.sqrMagnitude > 1f) {
			Brazier(new Vector3(c.x - 4.5f, 0f, c.y + 6f), 12f);
			Brazier(new Vector3(c.x + 5f, 0f, c.y + 6f), 12f);
			Sign(new Vector3(c.x - IsleR, 0f, c.y + 7.5f), R(-10f, 10f),
				"THE KEEP\nLIES NORTH");
		}
		for (int i = 0; i < 3; i++) {
			float sx = c.x - 3f + i * 2.2f, sz = c.y - 1.5f;
			W.Recolor(sx - .5f, -.5f, sz - 1f, sx + .5f, 0f, sz + 1f,
				Block.Carpet, 1f, Block.Air, 0);
		}
		Prop(VoxelProps.Crate(0), new Vector3(c.x + 4f, 0f, c.y - 2.5f), R(0f, 90f), true);
		Prop(VoxelProps.Barrel(0), new Vector3(c.x + 5.2f, 0f, c.y - 1f), R(0f, 90f), true);
		Corpse(new Vector3(c.x - 6f, 0f, c.y - 4f));
	}

	// ───────────────────── ROADSIDE STOPS ─────────────────────────

	/// A roadside shrine: a moss-stone hut under a slate gable with a candle,
	/// a skull and a statue head inside, skulls and blood outside, and
	/// whispers around it.
	static void Shrine(Vector3 p) {
		W.Box(p.x - 2f, 0f, p.z - 2f, p.x + 2f, 4.5f, p.z + 2f, Block.MossStone);
		W.GableZ(p.x - 2.5f, p.z - 2.5f, p.x + 2.5f, p.z + 2.5f, 4.5f, Block.Slate, Block.Air);
		W.Carve(p.x, 1f, p.z - 1f, p.x + 2f, 3.5f, p.z + 1f);
		W.Erode(p.x - 2.5f, 3f, p.z - 2.5f, p.x + 2.5f, 7f, p.z + 2.5f, 0.15f, 21);
		CandleLight(new Vector3(p.x + 1.3f, 1f, p.z), 2, true);
		Prop(VoxelProps.Skull(), new Vector3(p.x + 1f, 1f, p.z + .6f), -90f);
		Prop(VoxelProps.StatueHead(1, true), new Vector3(p.x + 0.8f, 1f, p.z - 0.4f), -90f);
		Skulls(p + new Vector3(3f, 0f, 0f), 5, 1.5f);
		W.Splat(p.x + 3f, p.z, 2.5f, 0f, Block.Blood, 0.5f, 22);
		ScareRoot("Whispers", p + Vector3.up).gameObject
			.AddComponent<WhisperZone>().maxDistance = 8f;
	}

	/// A hanging tree: two hanged bodies and crows on the bough, and a third
	/// body that drops on whoever comes along the road at z.
	static void HangingTree(Vector3 p, float z) {
		Prop(VoxelProps.HangingTree(), p, 0f, true);
		Vector3 bough = p + new Vector3(0f, 6.4f, 0f);
		Hanged(bough + new Vector3(2.4f, 0f, 0f), 4f);
		Hanged(bough + new Vector3(3.8f, 0f, 0f), 6f);
		for (int i = 0; i < 4; i++) {
			Prop(VoxelProps.Crow(), bough + new Vector3(R(1f, 5.5f), 0.2f, 0f), R(0f, 360f));
		}
		Transform body = Hanged(bough + new Vector3(5.6f, 0f, 0f), 9f);
		// The trigger sits on the road at z rather than at the tree, so the body drops as the
		// player passes.
		var scare = ScareRoot("Scare: Hanging Tree", new Vector3(RoadX(z), 0f, z)).gameObject
			.AddComponent<DropScare>();
		scare.body = body;
		scare.dropHeight = 4.5f;
		scare.radius = 9f;
	}

	// ───────────────────────── SOUTH ──────────────────────────────

	/// A stone circle: stained earth and a bone pile in the middle, seven
	/// moss-topped standing stones, candles at every other stone, a corpse
	/// beside each, a bonfire and a chest.
	static void StoneCircle(Vector3 c) {
		W.Splat(c.x, c.z, 7f, 0f, Block.Soil, 0.3f, 31);
		W.Splat(c.x, c.z, 5f, 0f, Block.Blood, 0.45f, 32);
		Prop(VoxelProps.BonePile(1), c, R(0f, 360f), true);
		for (int i = 0; i < 7; i++) {
			// The seven stones are evenly spaced on a 10-metre ring. The candles sit on a 6.5
			// ring, and the corpses are turned 0.4 rad further round.
			float a = i * Mathf.PI * 2f / 7f;
			Vector3 s = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 10f;
			float h = R(3f, 5.5f);
			W.Box(s.x - .75f, 0f, s.z - .5f, s.x + .75f, h, s.z + .5f, Block.Rock);
			W.Recolor(s.x - .75f, h - 1f, s.z - .5f, s.x + .75f, h, s.z + .5f,
				Block.MossStone, .5f, Block.Air, 0);
			if (i % 2 == 0) {
				CandleLight(c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 6.5f, -1, i == 0);
			}
			Corpse(c + new Vector3(Mathf.Cos(a + .4f), 0f, Mathf.Sin(a + .4f)) * R(3.5f, 5f));
		}
		Bonfire(c + new Vector3(-6f, 0f, -6f), 0.9f);
		Chest(c + new Vector3(7f, 0f, 2f));
	}

	static void HangmansHut(Vector3 c) {
		// the cabin, and a gibbet beside it
		RuinedHouse(-1, c.x + 7f, c.z - 8f, c.z + 8f);
		W.ArchX(c.z + 2f, IsleR, 0f, 3.5f, c.x - 9.5f, c.x - TowerR); // walk under
		W.Box(c.x + 9f, 0f, c.z - 6f, c.x + 9.5f, 6f, c.z - 5.5f, Block.Beam);
		W.Box(c.x + 9f, 0f, c.z + 5.5f, c.x + 9.5f, 6f, c.z + 6f, Block.Beam);
		W.Box(c.x + 9f, 5.5f, c.z - 6f, c.x + 9.5f, 6f, c.z + 6f, Block.Beam);
		for (int i = 0; i < 3; i++) {
			Hanged(new Vector3(c.x + 9.25f, 5.5f, c.z - 3.5f + i * 3.5f), R(3f, 6f));
		}
		Prop(VoxelProps.Stakes(0), c + new Vector3(10.5f, 0f, -8f), 90f);
		Chest(c + new Vector3(-4f, 0f, 3f));
		Sign(c + new Vector3(12f, 0f, 9f), -90f + R(-10f, 10f), "HANGMAN");
	}

	/// A gibbet at the east edge, with a chest, skeletons, a warning sign and
	/// a brazier.
	static void GibbetSpur() {
		float x = EastEdge(17f);
		Gibbet(x - 1.5f, 17f, 1f, 0f);
		Chest(new Vector3(x - 4f, 0f, 17f));
		for (int i = 0; i < 3; i++) {
			Skeleton(new Vector3(x - R(5f, 12f), 0f, 17f + R(-2f, 2f)));
		}
		Sign(new Vector3(EastEdge(TownR) - 6f, 0f, TownR), 90f + R(-15f, 15f),
			"THE DROP\nIS FOREVER");
		Brazier(new Vector3(x - 14f, 0f, 21f), 10f);
	}

	/// The moat before the castle: an eroded rock shelf, fallen masonry below
	/// it, the plank causeway with its rails, a lantern post on each side and
	/// a warning sign.
	static void Moat() {
		// The shelf spans from -44 to WallOut across z 62 to 64, standing below road level.
		W.Box(-44f, -26f, 62f, WallOut, -2f, 64f, Block.Rock);
		W.Erode(-44f, -26f, 62f, WallOut, -2f, 64f, 0.2f, 41);
		// fallen masonry in the water between us and it
		for (float x = DemonGateX - 0f; x < WallOut; x += 6f) {
			Boulder(new Vector3(x + R(-2f, 2f), R(-14f, -6f), 64f + R(1f, 9f)),
				new Vector3(R(1.5f, 3f), R(2f, 4f), R(1.5f, 3f)), Block.Rock);
		}
		// the causeway in: a raised slab with two guardrail walls along it
		W.Box(-5f, -0.5f, 63f, 5f, 0f, 77f, Block.Planks);
		W.Box(-5.5f, -1f, 63f, -5f, 0.5f, 77f, Block.Beam);
		W.Box(5f, -1f, 63f, 5.5f, 0.5f, 77f, Block.Beam);
		foreach (int side in new[] { -1, 1 }) {
			VoxelProps.AddLight(Prop(VoxelProps.LanternPost(),
				new Vector3(side * 6.5f, 0f, 61f), 0f, true),
				VoxelProps.LanternFlame, new Color(1f, 0.65f, 0.35f), 11f, 2.2f, 0.15f);
		}
		Sign(new Vector3(-8.5f, 0f, 59f), 10f, "DON'T LOOK\nDOWN");
	}

	// ─────────────────────── GRAVEYARD ────────────────────────────

	/// Ground height in the graveyard: a stair's step where a stair lies,
	/// otherwise the last terrace covering the point, otherwise zero.
	public static float GraveyardGround(float x, float z) {
		// Outside this rectangle the graveyard has no raised ground, so every point there reads as
		// height zero.
		if (x >= -52f || x < -150f || z < 68f || z >= 256f) {
			return 0f;
		}
		// Stairs are checked before terraces, so a stair's step height wins over the terrace it
		// cuts into.
		foreach (var s in GraveStairs) {
			if (x >= s.Item1 && x < s.Item2 && z >= s.Item3 && z < s.Item4) {
				// Item5 picks which edge the stair climbs from: 0 from low z, 1 from high z, 2
				// from low x, any other value from high x.
				float run = s.Item5 == 0 ? z - s.Item3
					: s.Item5 == 1 ? s.Item4 - z
					: s.Item5 == 2 ? x - s.Item1
					: s.Item2 - x;
				// Each tread of length Item7 adds half a metre above the base Item6, and the first
				// tread already stands one step up. With Item7 = 1 and run = 2.3, the height is
				// Item6 + 0.5 * 3 = Item6 + 1.5.
				return s.Item6 + 0.5f * (Mathf.FloorToInt(run / s.Item7) + 1);
			}
		}
		float h = 0f;
		// All terraces are scanned without breaking, so where terraces overlap the last one in the
		// list sets the height.
		foreach (var t in Terraces) {
			if (x >= t.Item1 && x < t.Item2 && z >= t.Item3 && z < t.Item4) {
				h = t.Item5;
			}
		}
		return h;
	}

	static Vector3 GraveUp(float x, float z, float above = 0f) {
		return new Vector3(x, GraveyardGround(x, z) + above, z);
	}

	/// Is the ground level all round the point, and off the stairs?
	static bool GraveFlat(float x, float z, float r) {
		float h = GraveyardGround(x, z);
		for (int i = 0; i < 8; i++) {
			float a = i * Mathf.PI * 0.25f;
			// The exact float comparison works because every height here is a stored terrace value
			// or a half-metre step, never an interpolated one.
			if (GraveyardGround(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) != h) {
				return false;
			}
		}
		// This still rejects a level point close to a stair, since the stair box is widened by r.
		return !OnGraveStair(x, z, r);
	}

	static bool OnGraveStair(float x, float z, float margin) {
		foreach (var s in GraveStairs) {
			// The bounds are strict, so with a zero margin a point lying exactly on a stair's edge
			// does not count as on it.
			if (x > s.Item1 - margin && x < s.Item2 + margin && z > s.Item3 - margin && z < s.Item4 + margin) {
				return true;
			}
		}
		return false;
	}

	static float GraveRouteDistance(float x, float z) {
		float best = float.MaxValue;
		foreach (Vector2[] route in GraveRoutes) {
			best = Mathf.Min(best, PolyDistance(route, x, z));
		}
		return best;
	}

	static bool InGravePlot(float x, float z, float margin) {
		foreach (var p in GravePlots) {
			if (x > p.Item1 - margin && x < p.Item2 + margin && z > p.Item3 - margin && z < p.Item4 + margin) {
				return true;
			}
		}
		return false;
	}

	/// Points every step along the polyline, starting half a step in, each
	/// with the direction of its segment.
	static List<(Vector2, Vector2)> Along(Vector2[] pts, float step) {
		var points = new List<(Vector2, Vector2)>();
		// Points fall at step/2, 3*step/2 and so on along the whole polyline. With step 4 on a
		// 10-long line they sit at 2, 6 and 10.
		float next = step * 0.5f, walked = 0f;
		for (int i = 0; i + 1 < pts.Length; i++) {
			Vector2 a = pts[i], b = pts[i + 1];
			float len = Vector2.Distance(a, b);
			// Segments that are nearly zero long are skipped so the division below stays finite;
			// the distance already walked carries past them.
			if (len < 0.01f) {
				continue;
			}
			Vector2 dir = (b - a) / len;
			// next is not reset per segment, so the spacing holds across corners.
			for (; next <= walked + len; next += step) {
				points.Add((a + dir * (next - walked), dir));
			}
			walked += len;
		}
		return points;
	}

	/// Raises the terraces and stairs in soil on a half-metre grid, faces
	/// every drop of a metre or more with mossy stone and ivy, and paves the
	/// stairs.
	static void GraveTerraces() {
		// The grid starts at x -144, not at the -150 bound GraveyardGround uses, so ground between
		// those two lines is never raised here.
		float x0 = -144f, z0 = 68f;
		// 184 cells across and 376 deep, each half a metre square.
		int w = Mathf.RoundToInt((-52f - x0) / 0.5f);
		int d = Mathf.RoundToInt((256f - z0) / 0.5f);
		float[] h = new float[w * d];
		// Neighbour lookups clamp to the grid edge, so edge cells compare against themselves and
		// get no face toward the outside.
		float At(int s, int t) {
			return h[Mathf.Clamp(t, 0, d - 1) * w + Mathf.Clamp(s, 0, w - 1)];
		}
		for (int j = 0; j < d; j++) {
			for (int i = 0; i < w; i++) {
				// Heights are sampled at cell centres, so a cell takes the ground that covers most
				// of it.
				h[j * w + i] = GraveyardGround(x0 + (i + 0.5f) * 0.5f, z0 + (j + 0.5f) * 0.5f);
			}
		}
		// soil, one box per run of equal height in a row
		for (int j = 0; j < d; j++) {
			float z = z0 + j * 0.5f;
			int i = 0;
			while (i < w) {
				float y = h[j * w + i];
				int end = i + 1;
				// Neighbouring cells of equal height are merged into one box per row, which keeps
				// the box count down.
				while (end < w && h[j * w + end] == y) {
					end++;
				}
				if (y > 0f) {
					W.Box(x0 + i * 0.5f, 0f, z, x0 + end * 0.5f, y, z + 0.5f, Block.Soil);
				}
				i = end;
			}
		}
		for (int j = 0; j < d; j++) {
			for (int i = 0; i < w; i++) {
				float top = h[j * w + i];
				if (top <= 0f) {
					continue;
				}
				float low = top;
				// The lowest ground within two cells in the four axis directions gives the foot of
				// any drop. A one-metre drop is faced this way even when it spans two cells.
				for (int r = 1; r <= 2; r++) {
					low = Mathf.Min(low, Mathf.Min(Mathf.Min(At(i - r, j), At(i + r, j)),
						Mathf.Min(At(i, j - r), At(i, j + r))));
				}
				float x = x0 + i * 0.5f, z = z0 + j * 0.5f;
				bool stair = OnGraveStair(x + 0.25f, z + 0.25f, 0f);
				// Drops under a metre, such as single stair steps, get no stone face.
				if (top - low >= 1f) {
					// The face stops half a metre short of the top so that the cap box below can
					// set the top block.
					W.Box(x, low, z, x + 0.5f, top - 0.5f, z + 0.5f, Block.MossStone);
					W.Recolor(x, low, z, x + 0.5f, top - 0.5f, z + 0.5f,
						Block.CastleStone, 0.35f, Block.MossStone, 171);
					W.Recolor(x, low, z, x + 0.5f, top - 0.5f, z + 0.5f,
						Block.Ivy, 0.14f, Block.Air, 172);
					W.Box(x, top - 0.5f, z, x + 0.5f, top, z + 0.5f,
						stair ? Block.Flagstone : Block.DarkStone);
				} else if (stair) {
					// Stairs are paved down to one metre below the tread, clamped at ground level,
					// so the step risers show flagstone.
					W.Box(x, Mathf.Max(0f, top - 1f), z, x + 0.5f, top, z + 0.5f, Block.Flagstone);
				}
			}
		}
	}

	/// Lays patchy flagstones along the polyline, the band wavering a little
	/// in width, on whatever ground height lies under each cell.
	static void GravePath(Vector2[] pts, float width, float chance, int seed) {
		for (int i = 0; i + 1 < pts.Length; i++) {
			Vector2 a = pts[i], b = pts[i + 1];
			float len = Vector2.Distance(a, b);
			// Stamps fall every metre along each segment, and both ends are included.
			for (float s = 0f; s <= len; s++) {
				Vector2 p = Vector2.Lerp(a, b, len > 0f ? s / len : 0f);
				// The radius swings 0.4 either way around half the width, and i shifts the phase
				// per segment.
				float r = width * 0.5f + Mathf.Sin(s * 0.7f + i) * 0.4f;
				for (float x = Mathf.Floor((p.x - r) / 0.5f) * 0.5f; x < p.x + r; x += 0.5f) {
					for (float z = Mathf.Floor((p.y - r) / 0.5f) * 0.5f; z < p.y + r; z += 0.5f) {
						// Each cell reads the ground at its centre, so paving follows the stairs
						// and terraces.
						float y = GraveyardGround(x + 0.25f, z + 0.25f);
						// The seed changes per segment, so overlapping stamps within one segment
						// share a pattern.
						W.Recolor(x, y - 0.5f, z, x + 0.5f, y, z + 0.5f,
							Block.Flagstone, chance, Block.Air, seed + i * 31);
					}
				}
			}
		}
	}

	static bool NearSinkhole(Vector3 p, float margin) {
		return p.x > SinkX0 - margin && p.x < SinkX1 + margin
			&& p.z > SinkZ0 - margin && p.z < 92f + margin;
	}

	static bool NearRoyal(Vector3 p, float margin) {
		return p.x > -111f - margin && p.x < -81f + margin
			&& p.z > 192f - margin && p.z < 236f + margin;
	}

	/// The graveyard's roofed gate: two beam posts with candles, a beam
	/// lintel under a slate gable, and a hanged body in the gateway.
	static void Lychgate(float x, float z) {
		W.Carve(x - 5f, 0f, 63.5f, x + 5f, 6f, 68.5f);
		for (int side = -1; side <= 1; side += 2) {
			W.Box(x + side * 5f - 0.75f, 0f, z - 2.5f, x + side * 5f + 0.75f, 4.5f, z + 2.5f, Block.Beam);
			CandleLight(new Vector3(x + side * 3.8f, 0f, z + 3.5f), -1, side > 0);
		}
		W.Box(x - 6f, 4.5f, z - 3f, x + 6f, 5f, z + 3f, Block.Beam);
		W.GableX(x - 6.5f, z - 3.5f, x + 6.5f, z + 3.5f, 5f, Block.Slate);
		W.Erode(x - 7f, 5f, z - 4f, x + 7f, 9f, z + 4f, 0.12f, 143);
		Hanged(new Vector3(x + R(-2f, 2f), 4.5f, z), 3f);
	}

	/// Fences a plot: one long side with a gap at its middle, the near end
	/// whole and the far end with a few panels missing.
	static void FencePlot(float x0, float x1, float z0, float z1, int face, float y) {
		float fx = face > 0 ? x1 : x0;
		// The long side is fenced in 3-metre panels. Any panel whose middle lies within 3 of the
		// side's midpoint is left out, which makes the gap.
		for (float z = z0; z < z1 - 1f; z += 3f) {
			float mid = z + 1.5f;
			// The comparison is strict, so a panel centred exactly 3 from the midpoint is still
			// placed.
			if (Mathf.Abs(mid - (z0 + z1) * 0.5f) < 3f) {
				continue;
			}
			Prop(VoxelProps.Fence(Chance(0.25f) ? 1 : 0), new Vector3(fx, y, mid), 90f, true);
		}
		for (float x = Mathf.Min(x0, x1); x < Mathf.Max(x0, x1) - 1f; x += 3f) {
			Prop(VoxelProps.Fence(Chance(0.25f) ? 1 : 0), new Vector3(x + 1.5f, y, z0), 0f, true);
			if (Chance(0.85f)) {
				Prop(VoxelProps.Fence(Chance(0.25f) ? 1 : 0), new Vector3(x + 1.5f, y, z1), 0f, true);
			}
		}
	}

	/// Rows of headstones over a plot, some graves dug open; headstones near
	/// the ambush point may become ambush spots.
	static void Graves(float x0, float x1, float z0, float z1, float y, Rect keepOut, List<Vector3> ambush) {
		for (float z = z0 + 3.5f; z < z1 - 2f; z += 4.6f) {
			for (float x = x0 + 2.5f; x < x1 - 1.5f; x += 3.4f) {
				if (!Chance(0.7f)) {
					continue;
				}
				Vector3 p = new Vector3(x + R(-0.4f, 0.4f), y, z + R(-0.4f, 0.4f));
				// A zero-width keepOut turns the exclusion off.
				if (keepOut.width > 0f && keepOut.Contains(new Vector2(p.x, p.z))) {
					continue;
				}
				float yaw = R(-8f, 8f);
				if (Chance(0.1f)) {
					OpenGrave(p);
				} else {
					Prop(VoxelProps.Headstone(RI(0, 6)), p, yaw, true, 1f,
						new Vector3(R(-9f, 9f), 0f, R(-9f, 9f)));
					// Only standing headstones can become ambush spots, never open graves. Each
					// spot sits 0.2 up and one metre toward -z.
					if (Vector2.Distance(new Vector2(p.x, p.z), GraveAmbushAt) < 26f && Chance(0.35f)) {
						ambush.Add(p + new Vector3(0f, 0.2f, -1f));
					}
				}
			}
		}
	}

	/// A dug-up grave: the pit, the heap of earth beside it, a leaning
	/// headstone and an open coffin in the pit.
	static void OpenGrave(Vector3 p) {
		// The pit sits toward -z of the headstone, and the earth heap lies to its +x side.
		W.Carve(p.x - 0.5f, p.y - 1f, p.z - 2.5f, p.x + 1f, p.y, p.z - 0.5f);
		W.Box(p.x + 1f, p.y, p.z - 2.5f, p.x + 2f, p.y + 0.5f, p.z - 0.5f, Block.Soil);
		W.Box(p.x + 1f, p.y + 0.5f, p.z - 2f, p.x + 1.5f, p.y + 1f, p.z - 1f, Block.Soil);
		Prop(VoxelProps.Headstone(RI(0, 6)), p, R(-10f, 10f), true, 1f,
			new Vector3(R(-15f, 15f), 0f, R(-15f, 15f)));
		Prop(VoxelProps.Coffin(true), new Vector3(p.x + 0.25f, p.y - 1f, p.z - 1.5f), R(-5f, 5f), false, 0.85f);
	}

	/// A statue body with its head placed separately; a watching head gets
	/// its eyes. Returns body and head.
	static Transform[] Statue(Vector3 p, float yaw, bool watches) {
		int kind = RI(0, 2);
		Transform body = Prop(VoxelProps.StatueBody(kind), p, yaw, true);
		// The head goes 2.5 above the grounded position from Up(p), so it lands on top of the
		// body.
		Transform head = VoxelProps.Place(PropRoot, VoxelProps.StatueHead(kind, false),
			Up(p) + Vector3.up * 2.5f, yaw, 1f, false, default(Vector3), "Statue Head");
		if (watches) {
			var watch = head.gameObject.AddComponent<WatchingHead>();
			// The eyes come from the head variant that has them, and the placed head is the one
			// without.
			watch.eyesMesh = VoxelProps.StatueHead(kind, true).Mesh;
			watch.eyesMaterials = VoxelProps.StatueHead(kind, true).Materials;
		}
		return new[] { body, head };
	}

	/// A mausoleum of a random stone on a dark plinth, under a pyramid or a
	/// gable, its arched door facing away from side. The stair tomb gets
	/// candles, a warning and a watching gargoyle; the others a sarcophagus,
	/// skulls, and either a barred tomb room or an open chest.
	static void Mausoleum(Vector3 c, float side, bool stairs = false) {
		var m = Pick(new[] { Block.CastleStone, Block.MossStone, Block.Sandstone });
		const float hw = 4f, hd = 5f, eh2 = 6f;
		// The mausoleum stands on c.y, so the caller passes the ground height.
		var u = c.y;
		W.Box(c.x - hw - .5f, u, c.z - hd - .5f, c.x + hw + .5f, u + .5f, c.z + hd + .5f, Block.DarkStone);
		W.Walls(c.x - hw, c.z - hd, c.x + hw, c.z + hd, u + .5f, u + eh2, 1f, m);
		W.Box(c.x - hw, u + eh2, c.z - hd, c.x + hw, u + eh2 + .5f, c.z + hd, Block.DarkStone);
		if (Chance(.5f)) {
			W.Pyramid(c.x - hw - .5f, c.z - hd - .5f, c.x + hw + .5f, c.z + hd + .5f, u + eh2 + .5f, Block.Slate);
		} else {
			W.GableZ(c.x - hw - .5f, c.z - hd - .5f, c.x + hw + .5f, c.z + hd + .5f, u + eh2 + .5f, Block.Slate, m);
		}
		// The door sits on the wall at -side, so side decides which way the tomb faces.
		var open = c.x - side * hw;
		W.ArchX(c.z, 2.5f, u + .5f, 3.5f, open - 1f, open + 1f);
		for (int k = -1; k <= 1; k += 2) {
			W.Box(open - side * 1f, u + .5f, c.z + k * 2f - .5f, open, u + GaolCellLen, c.z + k * 2f + .5f, Block.Marble);
		}
		if (Chance(.3f)) {
			W.Erode(c.x - hw - 1, u + 2, c.z - hd - 1, c.x + hw + 1, u + eh2 + 6, c.z + hd + 1, .3f, RI(0, 999));
		}
		if (stairs) { // the stair tomb: candles, a warning, a watching gargoyle
			CandleLight(new Vector3(c.x + side * 2.6f, u + .5f, c.z - 2.5f), -1, true);
			CandleLight(new Vector3(c.x + side * 2.6f, u + .5f, c.z + 2.5f), -1, true);
			Message(new Vector3(c.x + side * (hw - 1.05f), u + 3.5f, c.z), side > 0 ? 90f : -90f,
				"THEY ARE\nBELOW", 1.2f);
			Prop(VoxelProps.Gargoyle(true), new Vector3(open, u + eh2 + .5f, c.z), side > 0 ? 90f : -90f);
		} else {
			Prop(VoxelProps.Sarcophagus(RI(0, 3)), new Vector3(c.x + side * .5f, u + .5f, c.z), 90f, true);
			CandleLight(new Vector3(c.x + side * 2.6f, u + .5f, c.z - 2.5f), -1, true);
			CandleLight(new Vector3(c.x + side * 2.6f, u + .5f, c.z + 2.5f), -1);
			Skulls(new Vector3(c.x - side * 1.5f, u + .5f, c.z + 3f), 3, .6f);
			// barredTomb is shared state. The first non-stair mausoleum built after it is cleared
			// is always barred, and any later one only at the odds tested here.
			if (!barredTomb || Chance(.45f)) { // the first tomb is always barred
				barredTomb = true;
				var bars = VoxelProps.Place(PropRoot, VoxelProps.Bars(2.4f),
					new Vector3(open + side * .5f, u + .5f, c.z), 90f, 1f, true, default(Vector3), null);
				Room(new RoomLock {
					name = "A BARRED TOMB", key = CastleKey.Signet, door = bars,
					what = "tomb", point = bars.position,
					prize = RoomLock.Prize.FreeChest,
					prizePoint = new Vector3(c.x + side * IsleR, u + .5f, c.z + 1),
				});
			} else {
				Chest(new Vector3(c.x + side * IsleR, u + .5f, c.z + 1));
				if (Chance(.5f)) {
					ScareRoot("Whispers", new Vector3(c.x, u + 1.5f, c.z)).gameObject
						.AddComponent<WhisperZone>().maxDistance = 9f;
				}
			}
			Prop(VoxelProps.Gargoyle(Chance(.3f)), new Vector3(open, u + eh2 + .5f, c.z), side > 0 ? 90f : -90f);
		}
	}
}
}
