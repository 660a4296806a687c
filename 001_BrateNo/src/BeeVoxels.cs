/*
 * Builds the voxel models for bees, wings, wasps and a storm cloud as VoxelGrid instances on a
 * caller-supplied palette. Each builder picks a color set from CoatOf, marks some of those colors
 * as glowing on the palette, then fills body parts by testing every integer cell against a
 * normalized ellipsoid and adds legs, antennae and stingers with Line. Parts drawn later overwrite
 * earlier cells where they overlap. Per-cell variation (flecks, fuzz tufts, cloud grain) comes
 * from VoxelArt.Hash keyed on cell coordinates rather than a running random source. Wing takes a
 * Coat directly, so callers obtain it from CoatOf(Look) first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

public static class BeeVoxels
{
	public const float Voxel = 0.0105f;
	public const float WaspVoxel = 0.03f;

	public const float CloudVoxel = 0.055f;

	public static readonly Vector3 WingRoot = new Vector3(1.6f, 3.4f, 2.6f);

	public static readonly Vector3 WaspWingRoot = new Vector3(2.6f, 4f, -5f);

	public static readonly Vector3 WaspWaist = new Vector3(0f, 0f, -12f);

	/// <summary>
	/// Colors for one bee Look. FleckChance is a 0..1 threshold compared against hash values,
	/// EyesGlow decides whether Eye is marked as glowing, and Membrane and Vein carry alpha for
	/// Wing.
	/// </summary>
	public struct Coat
	{
		public Color Band;
		public Color BandLight;
		public Color Stripe;
		public Color Fuzz;
		public Color FuzzLight;
		public Color Head;
		public Color Eye;
		public Color Glint;
		public Color Dark;
		public Color Fleck;
		public float FleckChance;
		public bool EyesGlow;
		public Color Membrane;
		public Color Vein;
	}

	public enum Look
	{
		Worker = 0,
		Ember = 1,
		Thunder = 2,
		Holy = 3,
		Royal = 4
	}

	public enum Wasp
	{
		Yellowjacket = 0,
		Hornet = 1,
		Giant = 2
	}

	public struct WaspCoat
	{
		public Color Face;
		public Color Band;
		public Color BandLight;
		public Color Black;
		public Color Eye;
		public Color Glint;
		public Color Jaw;
		public Color Leg;
		public Color Sting;
		public Color Venom;
	}

	private static Color Hex(int rgb)
	{
		return VoxelDraw.Hex(rgb);
	}

	/// <summary>
	/// Worker and any value not listed fall to the default coat, which has FleckChance 0 and
	/// EyesGlow false, so it gets no flecks and no glowing eyes.
	/// </summary>
	public static Coat CoatOf(Look look)
	{
		switch (look)
		{
		case Look.Ember:
			return new Coat
			{
				Band = Hex(16734736),
				BandLight = Hex(16756794),
				Stripe = Hex(1839373),
				Fuzz = Hex(3808272),
				FuzzLight = Hex(6959128),
				Head = Hex(1708044),
				Eye = Hex(16760896),
				Glint = Hex(16773312),
				Dark = Hex(919558),
				Fleck = Hex(16742936),
				FleckChance = 0.2f,
				EyesGlow = true,
				Membrane = new Color(1f, 0.62f, 0.3f, 0.42f),
				Vein = new Color(0.45f, 0.15f, 0.05f, 0.8f)
			};
		case Look.Thunder:
			return new Coat
			{
				Band = Hex(8378623),
				BandLight = Hex(15137535),
				Stripe = Hex(1317424),
				Fuzz = Hex(2634836),
				FuzzLight = Hex(3951732),
				Head = Hex(1449006),
				Eye = Hex(13628671),
				Glint = Hex(16777215),
				Dark = Hex(790298),
				Fleck = Hex(4892927),
				FleckChance = 0.14f,
				EyesGlow = true,
				Membrane = new Color(0.7f, 0.9f, 1f, 0.45f),
				Vein = new Color(0.3f, 0.6f, 1f, 0.85f)
			};
		case Look.Holy:
			return new Coat
			{
				Band = Hex(16773288),
				BandLight = Hex(16776166),
				Stripe = Hex(8016928),
				Fuzz = Hex(15255664),
				FuzzLight = Hex(16773824),
				Head = Hex(5914136),
				Eye = Hex(16767072),
				Glint = Hex(16777215),
				Dark = Hex(3811344),
				Fleck = Hex(16774864),
				FleckChance = 0.08f,
				EyesGlow = true,
				Membrane = new Color(1f, 0.95f, 0.75f, 0.5f),
				Vein = new Color(1f, 0.8f, 0.35f, 0.85f)
			};
		case Look.Royal:
			return new Coat
			{
				Band = Hex(16751130),
				BandLight = Hex(16762976),
				Stripe = Hex(2888246),
				Fuzz = Hex(5909098),
				FuzzLight = Hex(9063072),
				Head = Hex(2363436),
				Eye = Hex(16730730),
				Glint = Hex(16769258),
				Dark = Hex(1312792),
				Fleck = Hex(16765040),
				FleckChance = 0.05f,
				EyesGlow = true,
				Membrane = new Color(1f, 0.85f, 0.95f, 0.42f),
				Vein = new Color(0.55f, 0.25f, 0.6f, 0.8f)
			};
		default:
			return new Coat
			{
				Band = Hex(16767014),
				BandLight = Hex(16771962),
				Stripe = Hex(2234124),
				Fuzz = Hex(11827746),
				FuzzLight = Hex(14723130),
				Head = Hex(2760210),
				Eye = Hex(1380636),
				Glint = Hex(16777215),
				Dark = Hex(1182728),
				Fleck = Hex(2234124),
				FleckChance = 0f,
				EyesGlow = false,
				Membrane = new Color(0.92f, 0.97f, 1f, 0.42f),
				Vein = new Color(0.35f, 0.3f, 0.25f, 0.75f)
			};
		}
	}

	/// <summary>
	/// Grid axes put +z toward the head (z 4..8) and the abdomen behind it (z down to -10). Sag
	/// lowers the abdomen's vertical center toward the tail: Sag(-4.2) = -0.5, Sag(1) ≈ 0.23,
	/// Sag(-10) ≈ -1.31.
	/// </summary>
	public static VoxelGrid Bee(VoxelPalette palette, Look look)
	{
		float Sag(float bp)
		{
			return -0.5f + 0.14f * (bp - -4.2f);
		}
		Coat c = CoatOf(look);
		VoxelGrid g = new VoxelGrid(palette);
		palette.MarkGlow(c.Band);
		palette.MarkGlow(c.BandLight);
		palette.MarkGlow(c.Glint);
		if (c.EyesGlow)
		{
			palette.MarkGlow(c.Eye);
		}
		// Skipped when Fleck equals Stripe, so the stripe color is not marked as glowing through
		// the fleck.
		if (c.FleckChance > 0f && c.Fleck != c.Stripe)
		{
			palette.MarkGlow(c.Fleck);
		}
		// Abdomen: radii 3.7, 3.4 and 4.9 around z = -4.2, with each cell's y measured from
		// Sag(cz).
		for (int cx = -4; cx <= 4; cx++)
		{
			for (int cy = -6; cy <= 4; cy++)
			{
				for (int cz = -10; cz <= 1; cz++)
				{
					float x = cx / 3.7f;
					float y = (cy - Sag(cz)) / 3.4f;
					float z = (cz - -4.2f) / 4.9f;
					if (!(x * x + y * y + z * z > 1f))
					{
						// ring is the distance behind z = 0, so stripes fall at z = -3 and z = -6
						// and the whole tail from z = -9 back is stripe colored.
						int ring = -cz;
						bool dark = ring == 3 || ring == 6 || ring >= 9;
						Color col = (dark ? c.Stripe : c.Band);
						if (dark && c.FleckChance > 0f && VoxelArt.Hash(cx + 30, cy + 30, cz + 30) < c.FleckChance)
						{
							col = c.Fleck;
						}
						// Light cells are only for non-stripe cells at least 1.87 above the
						// sagging center. Cells 2.04 or more below it, stripes included, are
						// shaded two steps darker.
						if (!dark && cy >= Sag(cz) + 1.87f)
						{
							col = c.BandLight;
						}
						else if (cy <= Sag(cz) - 2.04f)
						{
							col = VoxelDraw.Shade(col, -2);
						}
						g.Set(cx, cy, cz, col);
					}
				}
			}
		}
		// Thorax ellipsoid around (0, 0.8, 2.6), overwriting abdomen cells it overlaps. Hash
		// values under 0.3 give light fuzz; flecks take the top end of the same value, so the two
		// overlap only when FleckChance exceeds 0.7.
		for (int cx2 = -4; cx2 <= 4; cx2++)
		{
			for (int cy2 = -3; cy2 <= 5; cy2++)
			{
				for (int cz2 = -1; cz2 <= 6; cz2++)
				{
					float x2 = cx2 / 3.1f;
					float y2 = (cy2 - 0.8f) / 3f;
					float z2 = (cz2 - 2.6f) / 2.6f;
					if (!(x2 * x2 + y2 * y2 + z2 * z2 > 1f))
					{
						float h2 = VoxelArt.Hash(cx2 + 11, cy2 + 12, cz2 + 13);
						Color col2 = ((!(h2 < 0.3f)) ? c.Fuzz : c.FuzzLight);
						if (c.FleckChance > 0f && h2 > 1f - c.FleckChance)
						{
							col2 = c.Fleck;
						}
						g.Set(cx2, cy2, cz2, col2);
					}
				}
			}
		}
		// Adds a one-cell tuft above the highest thorax cell in about 22% of columns; the -99 test
		// rejects Top's -100 result for an empty column.
		for (int cx3 = -3; cx3 <= 3; cx3++)
		{
			for (int cz3 = 0; cz3 <= 5; cz3++)
			{
				int top = Top(g, cx3, cz3, 6, -3);
				if (top > -99 && VoxelArt.Hash(cx3 + 40, cz3 + 41, 7) < 0.22f)
				{
					g.Set(cx3, top + 1, cz3, c.FuzzLight);
				}
			}
		}
		// Head ellipsoid around (0, 0.4, 6); eyes are the cells with |ex| ≥ 2, ey ≥ 0 and ez ≥ 5,
		// on the upper front sides.
		for (int ex = -3; ex <= 3; ex++)
		{
			for (int ey = -2; ey <= 3; ey++)
			{
				for (int ez = 4; ez <= 8; ez++)
				{
					float x3 = ex / 2.4f;
					float y3 = (ey - 0.4f) / 2.5f;
					float z3 = (ez - 6f) / 1.9f;
					if (!(x3 * x3 + y3 * y3 + z3 * z3 > 1f))
					{
						bool eye = Mathf.Abs(ex) >= 2 && ey >= 0 && ez >= 5;
						g.Set(ex, ey, ez, (!eye) ? c.Head : c.Eye);
					}
				}
			}
		}
		// Glints on the eyes and four dark cells below the face, set after the head so they
		// replace head cells.
		g.Set(-2, 2, 7, c.Glint);
		g.Set(2, 2, 7, c.Glint);
		g.Set(-1, -2, 7, c.Dark);
		g.Set(1, -2, 7, c.Dark);
		g.Set(-1, -3, 7, c.Dark);
		g.Set(1, -3, 7, c.Dark);
		// Each antenna is two dark segments from the forehead out to (±3, 5, 10), tipped with a
		// light cell.
		for (int side = -1; side <= 1; side += 2)
		{
			g.Line(new Vector3(side, 2f, 7f), new Vector3(side * 2, 5f, 8f), 0f, c.Dark);
			g.Line(new Vector3(side * 2, 5f, 8f), new Vector3(side * 3, 5f, 10f), 0f, c.Dark);
			g.Set(side * 3, 5, 10, c.FuzzLight);
		}
		// Three legs per side at oz = 1, 2.5 and 4, each bending at y = -4 and reaching y = -5
		// further back.
		for (int side2 = -1; side2 <= 1; side2 += 2)
		{
			for (int seg = 0; seg < 3; seg++)
			{
				float oz = 1f + 1.5f * seg;
				g.Line(new Vector3(side2 * 2, -2f, oz), new Vector3(side2 * 3, -4f, oz - 1f), 0f, c.Dark);
				g.Line(new Vector3(side2 * 3, -4f, oz - 1f), new Vector3(side2 * 3, -5f, oz - 2.5f), 0f, c.Dark);
			}
		}
		// Stinger runs from just below the abdomen's center at z = -9 back to (0, -3, -11).
		g.Line(new Vector3(0f, Sag(-9f) - 0.3f, -9f), new Vector3(0f, -3f, -11f), 0f, c.Dark);
		return g;
	}

	/// <summary>
	/// Scans y downward from from to to and returns the first filled y, or -100 when the column is
	/// empty in that range.
	/// </summary>
	private static int Top(VoxelGrid g, int x, int z, int from, int to)
	{
		for (int y = from; y >= to; y--)
		{
			if (g.Has(x, y, z))
			{
				return y;
			}
		}
		return -100;
	}

	/// <summary>
	/// Flat wing on the y = 0 plane, x 0..10 outward. It is the union of a large lobe whose z
	/// center shifts back 0.3 per x and a smaller lobe below it. Veins are the inner lobe's leading
	/// edge (fz &gt; 0.62) and root (x ≤ 1), a diagonal through the inner lobe for x 2..7, and a
	/// line through the outer lobe for x ≤ 5.
	/// </summary>
	public static VoxelGrid Wing(VoxelPalette palette, in Coat c)
	{
		VoxelGrid g = new VoxelGrid(palette);
		for (int x = 0; x <= 10; x++)
		{
			for (int z = -7; z <= 3; z++)
			{
				float fx = (x - 5) / 5.2f;
				float fz = (float)(z + 0.3f + 0.3f * x) / 2.4f;
				float gx = (float)(x - 3.4f) / 3.6f;
				float gz = (float)(z + 4.2f + 0.15f * x) / 1.8f;
				bool inner = fx * fx + fz * fz <= 1f;
				bool outer = gx * gx + gz * gz <= 1f;
				if (inner || outer)
				{
					bool vein = (inner && (fz > 0.62f || x <= 1)) || (inner && Mathf.Abs(z + 0.3f + 0.3f * x - 0.2f * (x - 5)) < 0.5f && x >= 2 && x <= 7) || (!inner && outer && Mathf.Abs(z + 4.2f + 0.15f * x) < 0.5f && x <= 5);
					g.Set(x, 0, z, vein ? c.Vein : c.Membrane);
				}
			}
		}
		return g;
	}

	/// <summary>
	/// Yellowjacket and any value not listed use the default coat.
	/// </summary>
	public static WaspCoat CoatOf(Wasp wasp)
	{
		switch (wasp)
		{
		case Wasp.Hornet:
			return new WaspCoat
			{
				Face = Hex(16758058),
				Band = Hex(16752672),
				BandLight = Hex(16762976),
				Black = Hex(4856848),
				Eye = Hex(1707016),
				Glint = Hex(16770752),
				Jaw = Hex(13658648),
				Leg = Hex(12080154),
				Sting = Hex(2099718),
				Venom = Hex(13696832)
			};
		case Wasp.Giant:
			return new WaspCoat
			{
				Face = Hex(16747024),
				Band = Hex(16758810),
				BandLight = Hex(16769136),
				Black = Hex(1969672),
				Eye = Hex(1050116),
				Glint = Hex(16765088),
				Jaw = Hex(16738832),
				Leg = Hex(9056272),
				Sting = Hex(656386),
				Venom = Hex(12123946)
			};
		default:
			return new WaspCoat
			{
				Face = Hex(16769562),
				Band = Hex(16767002),
				BandLight = Hex(16773226),
				Black = Hex(1314832),
				Eye = Hex(1578012),
				Glint = Hex(16777215),
				Jaw = Hex(13146648),
				Leg = Hex(15253536),
				Sting = Hex(920588),
				Venom = Hex(15269744)
			};
		}
	}

	/// <summary>
	/// Head ellipsoid with radii 4.4, 4.1 and 3.1 at the origin, front at +z. Eye cells sit at |x|
	/// ≥ 3 within y -2..3, minus the two upper inner corners.
	/// </summary>
	public static VoxelGrid WaspHead(VoxelPalette palette, Wasp wasp)
	{
		WaspCoat c = CoatOf(wasp);
		VoxelGrid g = new VoxelGrid(palette);
		palette.MarkGlow(c.Face);
		palette.MarkGlow(c.Glint);
		for (int x = -5; x <= 5; x++)
		{
			for (int y = -5; y <= 5; y++)
			{
				for (int z = -4; z <= 4; z++)
				{
					float fx = x / 4.4f;
					float fy = y / 4.1f;
					float fz = z / 3.1f;
					if (!(fx * fx + fy * fy + fz * fz > 1f))
					{
						bool eye = Mathf.Abs(x) >= 3 && y >= -2 && y <= 3 && z >= -1 && (Mathf.Abs(x) != 3 || y != 3);
						bool face = z >= 1 && !eye;
						// Only the Yellowjacket gets a black cross on the face: a vertical bar at
						// x = 0 and a short bar at y = 0.
						bool influence = face && ((x == 0 && y >= -1 && y <= 3) || (Mathf.Abs(x) <= 1 && y == 0)) && wasp == Wasp.Yellowjacket;
						// Non-face cells on the top (y ≥ 2) or back (z ≤ -1) are black, except for
						// the Giant, where they stay Face colored.
						Color col = ((!eye) ? (influence ? c.Black : (face ? c.Face : ((y >= 2 || z <= -1) ? ((wasp != Wasp.Giant) ? c.Black : c.Face) : c.Face))) : c.Eye);
						g.Set(x, y, z, col);
					}
				}
			}
		}
		// Per side: an eye glint, a jaw drawn with 0.6 as Line's third argument and tipped with
		// black, and a two-segment antenna reaching (±4, 6, 9).
		for (int side = -1; side <= 1; side += 2)
		{
			g.Set(side * 4, 2, 2, c.Glint);
			g.Line(new Vector3(side * 2, -3f, 3f), new Vector3(side, -5f, 4f), 0.6f, c.Jaw);
			g.Set(side, -5, 5, c.Black);
			g.Line(new Vector3(side, 3f, 3f), new Vector3(side * 2, 6f, 5f), 0f, c.Black);
			g.Line(new Vector3(side * 2, 6f, 5f), new Vector3(side * 4, 6f, 9f), 0f, c.Black);
		}
		g.Set(0, 4, 1, c.Glint);
		g.Set(-1, 4, 0, c.Glint);
		g.Set(1, 4, 0, c.Glint);
		return g;
	}

	/// <summary>
	/// part 0 builds the thorax with six legs; any other value builds the waist, abdomen and sting.
	/// s widens the radii: 1.15 for Giant, 1.07 for Hornet, 1 otherwise.
	/// </summary>
	public static VoxelGrid WaspBody(VoxelPalette palette, Wasp wasp, int part)
	{
		WaspCoat c = CoatOf(wasp);
		VoxelGrid g = new VoxelGrid(palette);
		palette.MarkGlow(c.Band);
		palette.MarkGlow(c.BandLight);
		palette.MarkGlow(c.Venom);
		float s = ((wasp == Wasp.Giant) ? 1.15f : ((wasp == Wasp.Hornet) ? 1.07f : 1f));
		if (part == 0)
		{
			for (int x = -5; x <= 5; x++)
			{
				for (int y = -4; y <= 5; y++)
				{
					for (int z = -12; z <= -1; z++)
					{
						float fx = x / (4.2f * s);
						float fy = (y - 0.5f) / (4f * s);
						float fz = (z + 6.5f) / 5f;
						if (!(fx * fx + fy * fy + fz * fz > 1f))
						{
							bool stripe = (y >= 3 && ((z == -9 || z == -10) && Mathf.Abs(x) <= 2)) || (y >= 1 && y <= 3 && Mathf.Abs(x) >= 3 && z >= -5 && z <= -3);
							g.Set(x, y, z, stripe ? c.Band : ((y <= -2) ? VoxelDraw.Shade(c.Black, -1) : c.Black));
						}
					}
				}
			}
			// Small black ellipsoid at z = -1 on the thorax front.
			g.Ellipsoid(0f, 0f, -1f, 1.6f, 1.6f, 1.2f, c.Black);
			for (int side = -1; side <= 1; side += 2)
			{
				for (int seg = 0; seg < 3; seg++)
				{
					// Legs attach at fwd = -3, -6 and -9, kneeing out at x = ±4.5 and ending at y
					// = -8; the foot cell below uses rounded coordinates.
					float fwd = -3f - 3f * seg;
					Vector3 knee = new Vector3(side * 4.5f, -5f, fwd - 1.5f);
					g.Line(new Vector3(side * 2.5f, -3f, fwd), knee, 0f, c.Leg);
					g.Line(knee, new Vector3(side * 4f, -8f, fwd - 4f), 0f, c.Leg);
					g.Set(Mathf.RoundToInt(side * 4f), -9, Mathf.RoundToInt(fwd - 4.5f), c.Black);
				}
			}
			return g;
		}
		Vector3 w = WaspWaist;
		// Sag(cz) = -1.2 + 0.22·(cz + 14) with the waist at z = -12, so the abdomen center (zc =
		// -23) sits at Sag = -3.18, halved to -1.59 where it is used. For s = 1 the z loop runs
		// from -33 to -13.
		float Sag(float cz)
		{
			return -1.2f + 0.22f * (cz - (w.z - 2f));
		}
		g.Line(new Vector3(0f, 0f, w.z + 0.5f), new Vector3(0f, -0.5f, w.z - 2f), 1.1f, c.Black);
		float zc = w.z - 11f;
		float az = 9.5f * s;
		float cx = 5.3f * s;
		float cy = 5f * s;
		for (int x2 = -7; x2 <= 7; x2++)
		{
			for (int y2 = -12; y2 <= 7; y2++)
			{
				for (int z2 = (int)(zc - az) - 1; z2 <= (int)(w.z - 1f); z2++)
				{
					float fx2 = x2 / cx;
					float fy2 = (y2 - Sag(z2) * 0.5f) / cy;
					float fz2 = (z2 - zc) / az;
					if (!(fx2 * fx2 + fy2 * fy2 + fz2 * fz2 > 1f))
					{
						// back is the distance behind z = -14. Stripes take the odd 3.2-wide bands
						// (back in 3.2..6.4, 9.6..12.8, …) while back < 1.7·az. Negative back
						// gives a non-positive remainder, so cells in front of z = -14 never
						// stripe.
						float back = w.z - 2f - z2;
						bool stripe = Mathf.FloorToInt(back / 3.2f) % 2 == 1 && back < az * 1.7f;
						// On the upper half the band's middle stays black, narrowing across the
						// band: at back = 4 cells with |x| ≤ 2 revert, at back = 6 only x = 0.
						if (stripe && y2 > 0 && Mathf.Abs(x2) <= 2 - (int)(back % 3.2f * 0.8f))
						{
							stripe = false;
						}
						Color col = (stripe ? (y2 >= cy * 0.6f) ? c.BandLight : c.Band : (y2 <= (0f - cy) * 0.6f) ? VoxelDraw.Shade(c.Black, -1) : c.Black);
						g.Set(x2, y2, z2, col);
					}
				}
			}
		}
		// The sting starts one cell inside the abdomen's rear end and runs down 2.5 and back 6·s.
		// The venom cell sits one cell below its rounded tip.
		float zt = zc - az + 1f;
		Vector3 baseW = new Vector3(0f, Sag(zt) * 0.5f - 1f, zt);
		Vector3 tip = baseW + new Vector3(0f, -2.5f, -6f * s);
		g.Line(baseW, tip, 1f, c.Sting, 0f);
		g.Set(Mathf.RoundToInt(tip.x), Mathf.RoundToInt(tip.y) - 1, Mathf.RoundToInt(tip.z), c.Venom);
		return g;
	}
	/// <summary>
	/// Flat wing on y = 0, 15 cells long for the forewing and 10 for the hind, whose center line is
	/// shifted 2.5 further back. Half-width is reach·sin(π·(0.95u + 0.05)): for the forewing about
	/// 0.41 at the root, 2.59 at mid-length and 0 at the tip.
	/// </summary>
	public static VoxelGrid WaspWing(VoxelPalette palette, Wasp wasp, bool hind)
	{
		VoxelGrid g = new VoxelGrid(palette);
		Color membrane = ((wasp == Wasp.Yellowjacket) ? new Color(0.9f, 0.95f, 1f, 0.38f) : new Color(0.95f, 0.75f, 0.45f, 0.42f));
		Color vein = ((wasp == Wasp.Yellowjacket) ? new Color(0.25f, 0.22f, 0.18f, 0.8f) : new Color(0.5f, 0.22f, 0.08f, 0.85f));
		// Stigma is the membrane darkened per channel and made 0.12 more opaque, used beyond u =
		// 0.75.
		Color stigma = new Color(membrane.r * 0.7f, membrane.g * 0.65f, membrane.b * 0.6f, membrane.a + 0.12f);
		int len = (hind ? 10 : 15);
		float reach = (hind ? 2f : 2.6f);
		for (int x = 0; x <= len; x++)
		{
			for (int z = -8; z <= 4; z++)
			{
				float u = (float)x / len;
				float mid = -0.45f * x - (hind ? 2.5f : 0f);
				float half = reach * Mathf.Sin(Mathf.PI * Mathf.Clamp(u * 0.95f + 0.05f, 0f, 1f));
				if (!(Mathf.Abs(z - mid) > half))
				{
					// Only the forewing gets a leading-edge vein along its outer border; the stem
					// vein runs along the center for the first 70% of the length.
					bool leading = z - mid > half - 1f && !hind;
					bool stem = Mathf.Abs(z - mid) < 0.5f && u < 0.7f;
					g.Set(x, 0, z, (leading || stem) ? vein : ((u > 0.75f) ? stigma : membrane));
				}
			}
		}
		return g;
	}

	/// <summary>
	/// Builds a cloud from eight overlapping ellipsoids, erases a box spanning y -9..-3 to flatten
	/// the underside, then recolors every cell by its exposure. The glowing spark color is returned
	/// through charge.
	/// </summary>
	public static VoxelGrid Cloud(VoxelPalette palette, out Color charge)
	{
		VoxelGrid g = new VoxelGrid(palette);
		Color topBright = Hex(12107984);
		Color topWarm = Hex(9082026);
		Color mass = Hex(6055032);
		Color underShade = Hex(3422798);
		Color underDark = Hex(2303798);
		charge = Hex(10477823);
		palette.MarkGlow(charge);
		(float, float, float, float, float, float)[] lumps = new(float, float, float, float, float, float)[8]
		{
			(0f, 0f, 0f, 8f, 3.4f, 5.2f),
			(-6f, 0.5f, 0.5f, 4.2f, 3.4f, 4f),
			(6.2f, 0.4f, -0.5f, 4.4f, 3.4f, 4f),
			(1.5f, 4f, 0f, 4.4f, 4.4f, 3.8f),
			(-3f, 3.2f, -1f, 3.8f, 3.6f, 3.4f),
			(4.5f, 3f, 1.5f, 3.2f, 3.2f, 3f),
			(-0.5f, 7f, 0.5f, 3.2f, 3f, 2.8f),
			(-6f, 3f, 1.5f, 2.6f, 2.4f, 2.4f)
		};
		foreach (var (cx, cy, cz, xr, yr, zr) in lumps)
		{
			g.Ellipsoid(cx, cy, cz, xr, yr, zr, mass);
		}
		g.EraseBox(-14, -9, -9, 14, -3, 9);
		// Iterates over a copied list because the loop calls Set on the same grid.
		foreach (var (x, y, z, _) in new List<(int, int, int, int)>(g.Voxels()))
		{
			bool topFree = !g.Has(x, y + 1, z);
			bool botFree = !g.Has(x, y - 1, z);
			float grain = VoxelArt.Hash(x + 50, y + 50, z + 50);
			// Cells with y ≤ -2 or nothing below get the dark underside, with about 12% as charge
			// sparks. Cells with a neighbor above are warm at y ≥ 3, otherwise mass with about 30%
			// lightened. Exposed tops are bright at y ≥ 4, otherwise warm.
			Color col = ((y <= -2 || botFree) ? ((grain < 0.12f) ? charge : ((grain < 0.55f) ? underDark : underShade)) : ((!topFree) ? ((y >= 3) ? topWarm : ((grain < 0.3f) ? VoxelDraw.Shade(mass, 1) : mass)) : ((y >= 4) ? topBright : topWarm)));
			g.Set(x, y, z, col);
		}
		return g;
	}
}
