/*
 * Draws upgrade-perk emblems for four professions and starts a fifth. Every picture is built from
 * signed-distance shapes on EmblemPainter: Mathf.Min unions them, Mathf.Max intersects them and
 * negation cuts holes. Small painters such as Bee, Camera or Grave fill shapes on a Pen in a fixed
 * order, and callers place them by passing a Pen or layer returned from At. Each *Perk method maps
 * a perk id to a composition on Scene layers, through shared helpers such as More or Harder or by
 * placing painters by hand, and returns false for an id it does not match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	public static partial class UpgradeArt
	{
		// A translucent orange ghost car with a glowing headlight.
		static void GhostCar(Pen p)
		{
			// The halo box sits 0.1 above the body box below and has larger extents, so it spreads
			// beyond the solid body.
			p.Flat(new Color(GhostOrange.r, GhostOrange.g, GhostOrange.b, 0.45f), q => EmblemPainter.Box(q, 0f, 0.05f, 0.75f, 0.3f, 0.15f), 0.25f);
			// Smooth joins the lower hull box to a cabin box shifted left and up, with a 0.08
			// blend, so the cabin has no hard corner where it meets the hull.
			p.Solid(GhostOrange, q => EmblemPainter.Smooth(EmblemPainter.Box(q, 0f, -0.05f, 0.7f, 0.18f, 0.1f), EmblemPainter.Box(q, -0.1f, 0.18f, 0.36f, 0.16f, 0.1f), 0.08f));
			p.Solid(new Color(0.75f, 0.92f, 1f), q => Mathf.Min(EmblemPainter.Box(q, -0.28f, 0.2f, 0.13f, 0.09f, 0.04f), EmblemPainter.Box(q, 0.06f, 0.2f, 0.13f, 0.09f, 0.04f)));
			// Wheels sit at x ±0.42. The next line puts steel hubs of radius 0.06 on the same
			// centres as these 0.14 tyres.
			p.Solid(new Color(0.22f, 0.2f, 0.26f), q => Mathf.Min(EmblemPainter.Circle(q, -0.42f, -0.24f, 0.14f), EmblemPainter.Circle(q, 0.42f, -0.24f, 0.14f)));
			p.Solid(EmblemPainter.Steel, q => Mathf.Min(EmblemPainter.Circle(q, -0.42f, -0.24f, 0.06f), EmblemPainter.Circle(q, 0.42f, -0.24f, 0.06f)));
			p.Flat(new Color(1f, 1f, 0.7f), q => EmblemPainter.Circle(q, 0.68f, -0.02f, 0.05f), 0f);
		}

		/*  Crossing guard  */
		static bool CrossingGuardPerk(Scene s, string id)
		{
			// The switch compares ids exactly and is case-sensitive. A matched case draws and then
			// returns true; the default draws nothing and returns false.
			switch (id)
			{
				case "redlight": Lasting(s, RedLight); break;
				case "fine": Marked(s); break;
				case "bigsign": Bigger(s, GoSign); break;
				case "riot": Launched(s, GoSign); break;
				case "rushhour":
					// Each element gets its own layer from s.Layer(1f): two rats on the right,
					// speed lines on the left, the ghost car in the middle, and a Pow burst at x
					// 0.82 between the car's front and the rats.
					Rat(s.Layer(1f).At(0.95f, 0.28f, 0.45f, -45), true);
					Rat(s.Layer(1f).At(1.1f, -0.5f, 0.45f, 30), true);
					SpeedLines(s.Layer(1f).At(-0.5f, -0.1f, 1f, 0f), 6, 1f, 0.55f, PictureInk);
					GhostCar(s.Layer(1f).At(0.05f, -0.12f, 0.95f, 0f));
					Pow(s.Layer(1f).At(0.82f, -0.12f, 0.3f, 0f), PowYellow, 10, 1f);
					break;
				default: return false;
			}
			return true;
		}

		/*  Beekeeper  */

		static void Bee(Pen p)
		{
			p.Solid(Wing, q => Mathf.Min(EmblemPainter.Ellipse(q, 0.02f, 0.3f, 0.14f, 0.22f, -25f), EmblemPainter.Ellipse(q, 0.18f, 0.26f, 0.11f, 0.18f, -45f)));
			// The stinger polygon is issued before the body ellipse.
			p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Poly(q, BeeSting));
			p.Solid(BeeYellow, q => EmblemPainter.Ellipse(q, 0.05f, 0f, 0.32f, 0.22f, 0f));
			// The stripes are intersected with an ellipse 0.01 smaller than the body in both
			// radii, so the ink stays inside the yellow outline.
			p.Ink(q => Mathf.Max(Mathf.Min(EmblemPainter.Box(q, 0.02f, 0f, 0.05f, 0.3f, 0f), EmblemPainter.Box(q, 0.2f, 0f, 0.05f, 0.3f, 0f)), EmblemPainter.Ellipse(q, 0.05f, 0f, 0.31f, 0.21f, 0f)), 1f);
			p.Solid(new Color(0.2f, 0.18f, 0.2f), q => EmblemPainter.Circle(q, -0.3f, 0.04f, 0.15f));
			p.Flat(Color.white, q => EmblemPainter.Circle(q, -0.36f, 0.08f, 0.04f), 0f);
			// The antenna is a thin segment unioned with a knob circle at its upper end.
			p.Ink(q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.34f, 0.17f), EmblemPainter.V(-0.46f, 0.34f), 0.012f, 0.012f), EmblemPainter.Circle(q, -0.47f, 0.35f, 0.025f)), 1f);
		}

		/// <summary>
		/// Seven cells: one at the centre and six at radius 0.3 on angles 30, 90, …, 330 degrees.
		/// With apothem 0.16, neighbours overlap by 0.02 (0.16 + 0.16 − 0.3), so the Solid pass
		/// forms one merged comb. The 0.1 inner hexes then leave a wall 0.1 wide between adjacent
		/// cells.
		/// </summary>
		static void Honeycomb(Pen p)
		{
			var cells = new List<Vector2> { (EmblemPainter.V(0f, 0f)) };
			for (int i = 0; i < 6; i++)
				cells.Add(EmblemPainter.Polar(0.3f, 30f + i * 60f));
			// The fixed array is captured by both lambdas. The loop's running Min is the union of
			// all seven hexes.
			var cs = cells.ToArray();
			p.Solid(Honey, q =>
			{
				float d = float.MaxValue;
				foreach (var c in cs)
					d = Mathf.Min(d, Hex(q - c, 0.16f));
				return d;
			});
			p.Flat(Color.Lerp(Honey, new Color(PictureInk, 0.35f, 0.05f), 0.5f), q =>
			{
				float d = float.MaxValue;
				foreach (var c in cs)
					d = Mathf.Min(d, Hex(q - c, 0.1f));
				return d;
			}, 0f);
			// A drip made of a tapered segment smoothly joined to a droplet circle hangs below the
			// comb.
			p.Solid(Honey, q => EmblemPainter.Smooth(EmblemPainter.Circle(q, 0.15f, -0.52f, 0.06f), EmblemPainter.Seg(q, EmblemPainter.V(0.15f, -0.32f), EmblemPainter.V(0.15f, -0.48f), 0.03f, 0.05f), 0.03f));
			p.Flat(new Color(1f, 1f, 1f, 0.55f), q => EmblemPainter.Circle(q, -0.05f, 0.05f, 0.035f), 0f);
		}

		/// <summary>
		/// Symmetry folds q into the first quadrant. The larger of two projections is taken: onto
		/// the 30° edge normal (0.866, 0.5) and onto y. That gives flat top and bottom edges at ±r
		/// and points at about ±r/0.866 on x. Example for r = 0.16: (0.16, 0) gives 0.139 − 0.16 =
		/// −0.021 (inside), and (0.2, 0) gives +0.013 (outside).
		/// </summary>
		static float Hex(Vector2 q, float r)
		{
			q = new Vector2(Mathf.Abs(q.x), Mathf.Abs(q.y));
			return Mathf.Max(q.x * 0.866f + q.y * 0.5f, q.y) - r;
		}

		static void QueenBee(Pen p)
		{
			Bee(p);
			// The crown polygon is drawn after the full bee.
			p.Solid(EmblemPainter.Gold, q => EmblemPainter.Poly(q, Crown));
		}

		static void Stinger(Pen p)
		{
			// The blade triangle runs from a base at y −0.3 to a tip at 0.6. The bands on the next
			// line are intersected with it, so their ink never leaves the blade.
			var blade = new[] { EmblemPainter.V(-0.14f, -0.3f), EmblemPainter.V(0.14f, -0.3f), EmblemPainter.V(0f, 0.6f) };
			p.Solid(BeeYellow, q => EmblemPainter.Poly(q, blade));
			p.Ink(q => Mathf.Max(Mathf.Min(EmblemPainter.Box(q, 0f, -0.12f, 0.3f, 0.05f, 0f), EmblemPainter.Box(q, 0f, 0.14f, 0.3f, 0.04f, 0f)), EmblemPainter.Poly(q, blade)), 1f);
			p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Box(q, 0f, -0.38f, 0.16f, 0.08f, 0.03f));
		}

		static bool BeekeeperPerk(Scene s, string id)
		{
			switch (id)
			{
				case "honeycomb": Tougher(s, Honeycomb, Honey); break;
				case "sticky": Slower(s, Honey); break;
				case "africanized": Harder(s, Bee); break;
				case "colony": More(s, Bee, 3); break;
				case "royal":
					// The queen sits at the centre. Ten bees sit 36° apart starting at 12°, and
					// each Polar unit vector is stretched onto an ellipse with x radius 1.15 +
					// 0.1·sin(i) (i in radians, so 1.05 to 1.25) and y radius 0.72. Example i = 0:
					// 12°, giving about (1.125, 0.15).
					QueenBee(s.Layer(1f).At(0f, 0f, 1.1f, 0f));
					for (int i = 0; i < 10; i++)
					{
						var d = EmblemPainter.Polar(1f, i * 36f + 12f) * new Vector2(1.15f + 0.1f * Mathf.Sin(i), 0.72f);
						// The bool passed to At is true only for bees on the right half.
						Bee(s.Layer(1f).At(d, 0.26f, 0f, d.x > 0));
					}
					break;
				default: return false;
			}
			return true;
		}

		/*  Photographer  */

		static void Camera(Pen p)
		{
			p.Solid(Chrome, q => EmblemPainter.Box(q, -0.26f, 0.36f, 0.14f, 0.08f, 0.02f));
			p.Solid(Color.white, q => EmblemPainter.Box(q, -0.26f, 0.38f, 0.1f, 0.04f, 0.01f));
			p.Solid(SignRed, q => EmblemPainter.Box(q, 0.28f, 0.3f, 0.06f, 0.03f, 0.01f));
			p.Solid(CameraBody, q => EmblemPainter.Box(q, 0f, 0f, 0.46f, 0.28f, 0.06f));
			// Intersecting a top box with the body box gives a chrome band that keeps the body's
			// rounded corners.
			p.Solid(Chrome, q => Mathf.Max(EmblemPainter.Box(q, 0f, 0.18f, 0.46f, 0.1f, 0.06f), EmblemPainter.Box(q, 0f, 0f, 0.46f, 0.28f, 0.06f)));
			// Three concentric circles at (0.05, −0.03), with radii 0.23, 0.16 and 0.11, form the
			// lens rings.
			p.Solid(Chrome, q => EmblemPainter.Circle(q, 0.05f, -0.03f, 0.23f));
			p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Circle(q, 0.05f, -0.03f, 0.16f));
			p.Solid(Lens, q => EmblemPainter.Circle(q, 0.05f, -0.03f, 0.11f));
			p.Flat(new Color(1f, 1f, 1f, 0.75f), q => EmblemPainter.Circle(q, 0f, 0.02f, 0.035f), 0f);
		}

		static void FlashCamera(Pen p)
		{
			// The glow disc and the Pow burst are centred near the top-left dial. Camera is called
			// last.
			p.Flat(new Color(1f, 1f, 0.85f, 0.6f), q => EmblemPainter.Circle(q, -0.26f, 0.45f, 0.45f), 0.4f);
			Pow(p.At(-0.26f, 0.48f, 0.35f, 0f), Color.white, 10, 1f);
			Camera(p);
		}

		static void Polaroid(Pen p)
		{
			p.Solid(Color.white, q => EmblemPainter.Box(q, 0f, -0.04f, 0.36f, 0.44f, 0.02f));
			p.Solid(new Color(0.12f, 0.14f, 0.26f), q => EmblemPainter.Box(q, 0f, 0.06f, 0.29f, 0.29f, 0.01f));
			Rat(p.At(0.02f, 0.02f, 0.3f, 0f), false, Exposure, Color.Lerp(Exposure, Color.white, 0.5f), Color.white, Color.white);
		}

		static void Silhouette(Pen p)
		{
			GhostRat(p.At(0f, 0f, 1f, 0f, true), Exposure);
		}

		static void FilmReel(Pen p)
		{
			// Five holes of radius 0.09 lie at radius 0.24, every 72° starting at the top. Max
			// with the negated hole union cuts them out of the 0.42 disc; the chrome hub follows.
			p.Solid(CameraBody, q =>
			{
				float holes = float.MaxValue;
				for (int i = 0; i < 5; i++)
				{
					var c = EmblemPainter.Polar(0.24f, 90f + i * 72f);
					holes = Mathf.Min(holes, EmblemPainter.Circle(q, c.x, c.y, 0.09f));
				}
				return Mathf.Max(EmblemPainter.Circle(q, 0f, 0f, 0.42f), -holes);
			});
			p.Solid(Chrome, q => EmblemPainter.Circle(q, 0f, 0f, 0.08f));
		}

		static bool PhotographerPerk(Scene s, string id)
		{
			switch (id)
			{
				case "shutter": Faster(s, FlashCamera); break;
				case "wide": Wider(s, Camera, new Color(1f, 1f, 0.85f)); break;
				case "memory": More(s, Polaroid, 3); break;
				case "exposure": Piercing(s, Silhouette); break;
				case "double":
					for (int i = 0; i < 3; i++)
					{
						// Polaroids sit at x −0.82, 0 and 0.82. The i % 2 term raises the middle
						// one by 0.1 (y −0.12, −0.02, −0.12), and (1 − i)·10 tilts them 10, 0 and
						// −10 degrees. Each Pow sits 0.12 right and 0.36 above its photo and
						// receives i as its last argument.
						var off = EmblemPainter.V(-0.82f + i * 0.82f, -0.12f + 0.1f * (i % 2));
						Pow(s.Layer(1f).At(off + EmblemPainter.V(0.12f, 0.36f), 0.32f, 0f), Color.white, 9, i);
						Polaroid(s.Layer(1f).At(off, 0.75f, (1 - i) * 10f));
					}
					break;
				default: return false;
			}
			return true;
		}

		/*  Gravedigger  */

		static void Shovel(Pen p)
		{
			p.Solid(EmblemPainter.Wood, q => EmblemPainter.Seg(q, EmblemPainter.V(-0.55f, 0.6f), EmblemPainter.V(0.18f, -0.12f), 0.045f, 0.045f));
			p.Solid(EmblemPainter.Wood, q => EmblemPainter.Box(q, -0.58f, 0.63f, 0.14f, 0.04f, 0.02f, 45));
			// The blade is a 45°-rotated box smoothly joined with a circle at the handle's lower
			// end.
			p.Solid(EmblemPainter.Steel, q => EmblemPainter.Smooth(EmblemPainter.Box(q, 0.32f, -0.28f, 0.2f, 0.16f, 0.04f, 45), EmblemPainter.Circle(q, 0.42f, -0.38f, 0.18f), 0.08f));
			p.Flat(new Color(1f, 1f, 1f, 0.5f), q => EmblemPainter.Seg(q, EmblemPainter.V(0.25f, -0.2f), EmblemPainter.V(0.4f, -0.35f), 0.02f, 0.01f), 0f);
		}

		static void Grave(Pen p)
		{
			// The headstone is a box smoothly joined with a circle for a rounded top. The cross is
			// inked on it, then the mound and the darker pit ellipse are added.
			p.Solid(Stone, q => EmblemPainter.Smooth(EmblemPainter.Box(q, 0f, 0.15f, 0.24f, 0.28f, 0.02f), EmblemPainter.Circle(q, 0f, 0.38f, 0.24f), 0.02f));
			p.Ink(q => Mathf.Min(EmblemPainter.Box(q, 0f, 0.3f, 0.02f, 0.13f, 0f), EmblemPainter.Box(q, 0f, 0.34f, 0.08f, 0.02f, 0f)), PictureInk);
			p.Solid(Dirt, q => EmblemPainter.Ellipse(q, 0f, -0.3f, 0.62f, 0.2f, 0f));
			p.Solid(Pit, q => EmblemPainter.Ellipse(q, 0f, -0.33f, 0.44f, 0.12f, 0f));
		}

		static void SkeletonArm(Pen p)
		{
			p.Solid(EmblemPainter.Bone, q => EmblemPainter.Seg(q, EmblemPainter.V(0f, -0.45f), EmblemPainter.V(0.05f, 0.1f), 0.06f, 0.05f));
			p.Solid(EmblemPainter.Bone, q => EmblemPainter.Box(q, 0.06f, 0.18f, 0.1f, 0.08f, 0.03f));
			p.Solid(EmblemPainter.Bone, q =>
			{
				float d = float.MaxValue;
				for (int i = 0; i < 4; i++)
				{
					float x = -0.02f + i * 0.055f;
					// Finger bases lie at x −0.02, 0.035, 0.09 and 0.145. The tip shift −0.02 +
					// 0.01·i places the tips at −0.04, 0.025, 0.09 and 0.155, so the fingers fan
					// out; a thumb segment is unioned after.
					d = Mathf.Min(d, EmblemPainter.Seg(q, EmblemPainter.V(x, 0.22f), EmblemPainter.V(x - 0.02f + 0.01f * i, 0.42f), 0.022f, 0.016f));
				}
				return Mathf.Min(d, EmblemPainter.Seg(q, EmblemPainter.V(-0.03f, 0.16f), EmblemPainter.V(-0.12f, 0.3f), 0.022f, 0.016f));
			});
			p.Solid(Dirt, q => EmblemPainter.Ellipse(q, 0f, -0.48f, 0.38f, 0.12f, 0f));
		}

		static void BoneSaw(Pen p)
		{
			// The shaft segment with two circles at each end makes the bone outline.
			p.Solid(EmblemPainter.Bone, q => Mathf.Min(EmblemPainter.Seg(q, EmblemPainter.V(-0.32f, 0f), EmblemPainter.V(0.32f, 0f), 0.07f, 0.07f), Mathf.Min(Mathf.Min(EmblemPainter.Circle(q, -0.38f, 0.08f, 0.09f), EmblemPainter.Circle(q, -0.38f, -0.08f, 0.09f)), Mathf.Min(EmblemPainter.Circle(q, 0.38f, 0.08f, 0.09f), EmblemPainter.Circle(q, 0.38f, -0.08f, 0.09f)))));
			// Repeat gives stripes every 0.09 in x, each 0.024 wide. Max with the thin box at y
			// −0.07 limits them to a row of teeth under the shaft.
			p.Ink(q => Mathf.Max(Mathf.Abs(Mathf.Repeat(q.x + 1f, 0.09f) - 0.045f) - 0.012f, EmblemPainter.Box(q, 0f, -0.07f, 0.26f, 0.02f, 0f)), 0.6f);
		}

		static bool GravediggerPerk(Scene s, string id)
		{
			switch (id)
			{
				case "shovel": Harder(s, Shovel); break;
				case "deeper":
					var perk = s.Layer(1f);
					perk.Solid(Dirt, q => EmblemPainter.Ellipse(q, 0f, -0.35f, 1f, 0.32f, 0f));
					perk.Solid(Pit, q => EmblemPainter.Ellipse(q, 0f, -0.38f, 0.78f, 0.22f, 0f));
					perk.Flat(new Color(0f, 0f, 0f, 0.6f), q => EmblemPainter.Ellipse(q, 0f, -0.4f, 0.5f, 0.12f, 0f), 0.05f);
					Grave(s.Layer(1f).At(0.95f, 0.15f, 0.55f, 0f));
					Rat(s.Layer(1f).At(-0.1f, -0.15f, 0.55f, -120f), true);
					Dizzy(s.Layer(1f).At(-0.12f, 0.3f, 0.6f, 0f));
					break;
				case "plot": More(s, Grave, 3); break;
				case "artillery":
					Grave(s.Layer(1f).At(-0.85f, -0.35f, 0.8f, 0f));
					// The 16-sample cubic starts beside the grave at (−0.8, −0.35), arcs through
					// control points at y 0.85 and ends at (0.85, −0.3), near the rat. The two
					// bone saws are placed along its high part.
					var arc = EmblemPainter.Cubic(EmblemPainter.V(-0.8f, -0.35f), EmblemPainter.V(-0.55f, 0.85f), EmblemPainter.V(0.35f, 0.85f), EmblemPainter.V(0.85f, -0.3f), 16);
					Dots(s.Layer(1f), arc, 0.11f, 0.024f, new Color(1f, 1f, 1f, 0.8f));
					BoneSaw(s.Layer(1f).At(0.1f, 0.62f, 0.42f, -25f));
					BoneSaw(s.Layer(1f).At(-0.45f, 0.42f, 0.32f, 35f));
					Rat(s.Layer(1f).At(1.05f, -0.48f, 0.5f, 0f), true);
					Pow(s.Layer(1f).At(0.82f, -0.26f, 0.26f, 0f), PowYellow, 9, 2);
					break;
				case "overcrowded":
					Grave(s.Layer(1f).At(0f, -0.05f, 0.85f, 0f));
					SkeletonArm(s.Layer(1f).At(-0.75f, -0.25f, 0.7f, 10f));
					SkeletonArm(s.Layer(1f).At(0.78f, -0.3f, 0.75f, -12f));
					SkeletonArm(s.Layer(1f).At(-0.3f, -0.55f, 0.55f, -5f));
					// The two rats mirror each other at x ±1.15 with ±30° tilt. Only the left one
					// passes an extra true to At.
					Rat(s.Layer(1f).At(-1.15f, 0.2f, 0.42f, -30f, true), true);
					Rat(s.Layer(1f).At(1.15f, 0.2f, 0.42f, 30f), true);
					break;
				default: return false;
			}
			return true;
		}

		/*  Balloon seller  */

		static void MascotHead(Pen p)
		{
			p.Solid(MascotBlue, q => Mathf.Min(EmblemPainter.Circle(q, -0.36f, 0.38f, 0.15f), EmblemPainter.Circle(q, 0.36f, 0.38f, 0.15f)));
			p.Solid(MascotBlue, q => EmblemPainter.Circle(q, 0f, 0f, 0.5f));
			// Abs of the 0.44 circle minus 0.008 gives a ring 0.016 wide. Multiplying the angle by
			// 6 and taking Repeat makes a period of 1/6 radian, and the next term is negative on
			// half of each period. Max therefore leaves dashes about 1/12 radian long.
			p.Ink(q => Mathf.Max(Mathf.Abs(EmblemPainter.Circle(q, 0f, 0f, 0.44f)) - 0.008f, Mathf.Abs(Mathf.Repeat(Mathf.Atan2(q.y, q.x) * 6f, 1f) - 0.5f) - 0.25f), 0.4f);
			p.Solid(Color.white, q => EmblemPainter.Ellipse(q, 0f, -0.2f, 0.32f, 0.22f, 0f));
			p.Solid(Color.white, q => Mathf.Min(EmblemPainter.Circle(q, -0.16f, 0.15f, 0.15f), EmblemPainter.Circle(q, 0.16f, 0.15f, 0.15f)));
			p.Flat(EmblemPainter.InkColor, q => Mathf.Min(EmblemPainter.Circle(q, -0.11f, 0.12f, 0.07f), EmblemPainter.Circle(q, 0.21f, 0.18f, 0.07f)), 0f);
			// The ellipse is intersected with the half-plane y ≤ −0.18, keeping only its lower
			// part.
			p.Solid(new Color(0.85f, 0.2f, 0.25f), q => Mathf.Max(EmblemPainter.Ellipse(q, 0f, -0.2f, 0.22f, 0.13f, 0f), q.y + 0.18f));
			p.Solid(EmblemPainter.InkColor, q => EmblemPainter.Ellipse(q, 0f, -0.06f, 0.07f, 0.05f, 0f));
		}

		static void Claw(Pen p)
		{
			var claws = new Vector2[3][];
			for (int i = 0; i < 3; i++)
			{
				// Claw bases lie on a 0.16 arc around (0.1, 0.12) at 75°, 30° and −15°, with
				// directions 70°, 32° and −6°. The control points step along dir and then add the
				// sideways vector (dir turned −55°) to bend each tip. Each curve has 10 samples.
				var a = EmblemPainter.V(0.1f, 0.12f) + EmblemPainter.Polar(0.16f, 75f - i * 45f);
				var dir = EmblemPainter.Polar(1f, 70f - i * 38f);
				var sideways = EmblemPainter.Rot(dir, -55f);
				claws[i] = EmblemPainter.Cubic(a, a + dir * 0.2f, a + dir * 0.38f + sideways * 0.06f,
					a + dir * 0.42f + sideways * 0.2f, 10);
			}
			// Taper uses the same count of 10 as each Cubic, narrowing the radius from 0.065 at
			// the base to 0.008 at the tip.
			var clawR = EmblemPainter.Taper(10, k => Mathf.Lerp(0.065f, 0.008f, k));
			var tufts = new Vector2[6][];
			for (int i = 0; i < 6; i++)
			{
				// Tuft centres lie at fractions 1/12, 3/12, …, 11/12 along the arm line. The sign
				// of side alternates, so the hair direction flips and tufts alternate sides. Each
				// triangle has two base corners around t + hair·0.1 and a tip near t + hair·0.24.
				var t = Vector2.Lerp(EmblemPainter.V(-0.7f, -0.5f), EmblemPainter.V(-0.05f, 0.05f), (i + 0.5f) / 6f);
				float side = i % 2 == 0 ? 1f : -1f;
				var hair = new Vector2(-0.65f, 0.76f) * side;
				tufts[i] = new[] { t + hair * 0.1f + EmblemPainter.V(0.06f, 0.05f), t + hair * 0.24f - EmblemPainter.V(0.05f, 0.04f), t + hair * 0.1f - EmblemPainter.V(0.06f, 0.05f) };
			}
			p.Solid(Creature, q =>
			{
				// The arm is a segment narrowing from radius 0.17 to 0.15, unioned with all six
				// tuft triangles.
				float d = EmblemPainter.Seg(q, EmblemPainter.V(-0.72f, -0.52f), EmblemPainter.V(-0.02f, 0.06f), 0.17f, 0.15f);
				foreach (var t in tufts)
					d = Mathf.Min(d, EmblemPainter.Poly(q, t));
				return d;
			});
			p.Solid(EmblemPainter.Bone, q =>
			{
				float d = float.MaxValue;
				foreach (var c in claws)
					d = Mathf.Min(d, EmblemPainter.Stroke(q, c, clawR));
				return d;
			});
			p.Solid(Color.Lerp(Creature, Color.white, 0.12f), q => EmblemPainter.Circle(q, 0.06f, 0.1f, 0.21f));
			p.Flat(new Color(0.9f, 0.35f, 0.5f), q => Mathf.Min(EmblemPainter.Ellipse(q, 0.04f, 0.06f, 0.09f, 0.06f, 0f), EmblemPainter.Circle(q, 0.17f, 0.2f, 0.04f)), 0f);
		}
	}
}
