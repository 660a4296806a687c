using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
	using Em = EmblemPainter;

	public static partial class UpgradeArt
	{
		/// <summary>
		/// A weight: a ring at its top, a steel octagonal block, a dark base and a brass plate on
		/// its face.
		/// </summary>
		static void Weight(Pen p)
		{
			p.Solid(WeightDark, q => Em.Ring(q, 0, 0.46f, 0.1f, 0.035f));
			p.Solid(WeightDark, q => Em.Box(q, 0, 0.31f, 0.07f, 0.05f, 0.01f, 0));
			p.Solid(WeightSteel, q => Em.Box(q, 0, 0.235f, 0.16f, 0.035f, 0.01f, 0));
			p.Solid(WeightSteel, q => Em.Box(q, 0, 0.16f, 0.23f, 0.045f, 0.01f, 0));
			// Subtracting 0.01 grows the block outline by 0.01 and rounds its corners.
			p.Solid(WeightSteel, q => Em.Poly(q, WeightBlock) - 0.01f);
			p.Solid(WeightDark, q => Em.Box(q, 0, -0.32f, 0.42f, 0.05f, 0.015f, 0));
			p.Solid(WeightBrass, q => Em.Box(q, 0, -0.08f, 0.13f, 0.065f, 0.015f, 0));
			p.Ink(q => Em.Box(q, 0, -0.08f, 0.07f, 0.012f, 0, 0), 0.55f);
			// One glint, on the steel and nowhere else.
			p.Flat(new Color(1, 1, 1, 0.55f), q => Em.Seg(q, Em.V(-0.28f, -0.2f), Em.V(-0.2f, 0.06f), 0.022f, 0.015f), 0);
		}

		/// <summary>
		/// A chainsaw: an orange body, a black grip, a bar with its chain and cutters, a muffler,
		/// a starter cord and a puff of smoke.
		/// </summary>
		static void Chainsaw(Pen p)
		{
			Vector2[] cutters = new Vector2[10];
			for (int k = 0; k < 5; k++)
			{
				// Cutters alternate sides of the bar. The right-hand row sits 0.065 higher, half
				// the 0.13 step, so the two rows interleave.
				cutters[k * 2] = Em.V(-0.14f, 0.22f + k * 0.13f);
				cutters[k * 2 + 1] = Em.V(0.14f, 0.285f + k * 0.13f);
			}
			Puff(p.At(-0.47f, 0.18f, 0.15f, 0, false), SmokeGrey, 2);
			// Abs of a box distance, less 0.035, gives a hollow loop for the handle rather than a
			// filled block.
			p.Solid(SawBlack, q => Math.Min(Mathf.Abs(Em.Box(q, 0, -0.52f, 0.14f, 0.14f, 0.06f, 0)) - 0.035f,
				Em.Box(q, 0, -0.43f, 0.04f, 0.055f, 0.015f, 0)));
			// The chain, and the bar over it.
			p.Solid(SawChain, q => Em.Seg(q, Em.V(0, 0.1f), Em.V(0, 0.8f), 0.145f, 0.125f));
			p.Solid(SawBar, q => Em.Seg(q, Em.V(0, 0.1f), Em.V(0, 0.8f), 0.105f, 0.09f));
			p.Flat(SawOrange, q => Em.Box(q, 0, 0.47f, 0.017f, 0.2f, 0, 0), 0);
			p.Flat(SawCutter, q =>
			{
				// Start at MaxValue so the first Min takes the first cutter's distance.
				float d = float.MaxValue;
				foreach (Vector2 c in cutters)
					d = Mathf.Min(d, Em.Circle(q, c.x, c.y, 0.028f));
				return d;
			}, 0);
			p.Solid(SawOrange, q => Em.Box(q, 0, -0.13f, 0.26f, 0.26f, 0.065f, 0));
			p.Solid(SawBlack, q => Em.Box(q, 0.22f, -0.13f, 0.06f, 0.26f, 0.025f, 0));
			p.Flat(SawDecal, q => Em.Box(q, -0.09f, -0.2f, 0.085f, 0.11f, 0.02f, 0), 0);
			p.Solid(SawMuffler, q => Em.Box(q, -0.26f, 0.03f, 0.06f, 0.085f, 0.02f, 0));
			p.Solid(SawGraphite, q => Em.Box(q, 0.08f, 0.09f, 0.13f, 0.09f, 0.025f, 0));
			p.Flat(SawBar, q => Mathf.Min(Em.Circle(q, 0.08f, 0.13f, 0.028f),
				Em.Circle(q, 0.08f, 0.05f, 0.028f)), 0);
			p.Solid(SawBlack, q => Mathf.Min(Em.Box(q, -0.1f, 0, 0.31f, 0.042f, 0.02f, 0),
				Em.Box(q, -0.38f, 0.09f, 0.045f, 0.09f, 0.02f, 0)));
			// One glint, on the moulding and nowhere else.
			p.Flat(new Color(1, 1, 1, 0.45f), q => Em.Box(q, -0.17f, -0.08f, 0.026f, 0.14f, 0.013f, 0), 0);
		}

		/// <summary>
		/// A tan cord along a path, with ink twist marks across it at even steps.
		/// </summary>
		static void Rope(Pen p, Vector2[] path, float r)
		{
			// Every point gets the same radius, so the cord keeps one width along its whole
			// length.
			float[] radii = new float[path.Length];
			for (int k = 0; k < radii.Length; k++)
				radii[k] = r;
			var blocks = new List<Vector2>();
			// Marks are spaced evenly along the whole path, not reset at each segment. The
			// distance left over past one segment's end carries into the next through spill. For
			// example, with gap 0.1 and a segment 0.25 long, marks land at 0, 0.1 and 0.2. The
			// loop exits at d = 0.3, so the next segment starts its first mark 0.05 in.
			float gap = r * Across;
			float spill = 0;
			for (int k = 1; k < path.Length; k++)
			{
				Vector2 a = path[k - 1];
				Vector2 b = path[k];
				float length = Vector2.Distance(a, b);
				// Skip zero-length segments: dividing by length would give NaN, and spill carries
				// over to the next segment unchanged.
				if (length < 1e-5f)
					continue;
				Vector2 along = (b - a) / length;
				Vector2 across = new Vector2(-along.y, along.x);
				float d = spill;
				for (; d < length; d += gap)
				{
					Vector2 c = Vector2.Lerp(a, b, d / length);
					// Staggered across the line, then let to run on around the bend.
					blocks.Add(c - across * r * 0.9f - along * r * 0.4f);
					blocks.Add(c + across * r * 0.9f + along * r * 0.4f);
				}
				spill = d - length;
			}
			Vector2[] join = blocks.ToArray();
			Func<Vector2, float> outline = q => Em.Stroke(q, path, radii);
			Func<Vector2, float> strand = q =>
			{
				float best = float.MaxValue;
				for (int k = 0; k < join.Length; k += 2)
					best = Mathf.Min(best, Em.Seg(q, join[k], join[k + 1], r * 0.14f, r * 0.14f));
				// Intersect with the outline grown inward by 0.12 r, so the twist marks stop short
				// of the cord's edge.
				return Mathf.Max(best, outline(q) + r * 0.12f);
			};
			p.Solid(RopeTan, outline);
			p.Ink(strand, 0.55f);
		}

		/// <summary>The weight hanging from a cord.</summary>
		static void WeightOnRope(Pen p)
		{
			// The cord starts at the ring on top of the weight, and Weight is drawn after it so
			// the ring covers the cord's end.
			Rope(p, Em.Cubic(Em.V(0, 0.52f), Em.V(-0.25f, 0.8f), Em.V(-0.7f, 0.82f),
				Em.V(-1.15f, 0.62f), 14), 0.055f);
			// Drawn last, so it covers the cord.
			Weight(p);
		}

		/// <summary>The weight with a coil of cord beside it.</summary>
		static void WeightAndCoil(Pen p)
		{
			for (int k = 0; k < 3; k++)
			{
				// The lambda below needs its own copy of the index. A captured for-loop variable
				// is shared across iterations, so every loop would otherwise see k = 3.
				float g = k;
				// Back loops are drawn first and darker: the ink blend is 0.24 for k = 0, 0.12 for
				// k = 1 and 0 for the front loop.
				p.Solid(Color.Lerp(RopeTan, Em.InkColor, 0.12f * (2 - k)),
					q => Mathf.Abs(Em.Ellipse(q, -0.42f + 0.05f * g, 0.25f - 0.03f * g, 0.36f, 0.26f, -12)) - 0.05f);
			}
			Rope(p, Em.Cubic(Em.V(-0.1f, 0.12f), Em.V(0.05f, -0.05f), Em.V(0.22f, -0.05f),
				Em.V(0.32f, -0.14f), 10), 0.05f);
			Weight(p.At(0.38f, -0.5f, 0.75f, 8, false));
		}

		/// <summary>
		/// A grappling hook: a ring eye, the forged stem, and the two prongs flaring out with
		/// symmetric tapered barbs.
		/// </summary>
		static void GrappleHook(Pen p)
		{
			Vector2[] prong = Em.Cubic(Em.V(0.22f, 0.02f), Em.V(0.46f, 0.08f), Em.V(0.46f, 0.34f),
				Em.V(0.16f, 0.38f), 14);
			float[] prongR = Em.Taper(prong.Length, k => Mathf.Lerp(0.055f, 0.022f, k));
			p.Solid(Em.Steel, q => Em.Ring(q, -0.44f, 0, 0.09f, 0.032f));
			// Stem and both prongs merge smoothly, so the join never pinches the outline.
			p.Solid(Em.Steel, q => Em.Smooth(Em.Box(q, -0.06f, 0, 0.32f, 0.055f, 0.03f, 0),
				Em.Stroke(new Vector2(q.x, Mathf.Abs(q.y)), prong, prongR), 0.04f));
			// The same mirroring gives a barb on each prong from one polygon.
			p.Solid(Em.Steel, q => Em.Poly(new Vector2(q.x, Mathf.Abs(q.y)), HookBarb));
			p.Solid(Color.Lerp(Em.Steel, Em.InkColor, 0.2f), q => Em.Box(q, 0.3f, 0, 0.09f, 0.04f, 0.03f, 0));
			p.Flat(new Color(1, 1, 1, 0.6f), q => Em.Box(q, -0.1f, 0.025f, 0.2f, 0.012f, 0, 0), 0);
		}

		/// <summary>The rope perks.</summary>
		static bool RopeBoyPerk(Scene s, string id)
		{
			// Unknown ids return false and draw nothing; every listed id returns true.
			switch (id)
			{
				case "fast":
					Faster(s, WeightOnRope);
					break;
				case "reach":
					// A grappling hook on a sagging line.
					Further(s, GrappleHook, (p, a, b) =>
						Rope(p, Sag(a, b - Em.V(0.28f, 0), 0.05f, 16), 0.045f));
					break;
				case "extra":
					Vector2 thrower = Em.V(-1.55f, -0.05f);
					Vector2[] second = { Em.V(0.78f, 0.42f), Em.V(0.7f, -0.5f) };
					// The shadow and rats are drawn before the ropes and weights, so the ropes lie
					// over the rats.
					Shadow(s.Layer(1).At(0.75f, -0.78f, 1, 0, false), 0.45f, 0.08f, 0.35f);
					foreach (Vector2 hook in second)
						Rat(s.Layer(1).At(hook + Em.V(0.12f, -0.02f), 0.55f, 0, false), true);
					foreach (Vector2 hook in second)
					{
						Pen p = s.Layer(1);
						Rope(p, Sag(thrower, hook + Em.V(-0.38f, 0.05f), 0.08f, 16), 0.042f);
						Weight(p.At(hook + Em.V(-0.32f, 0), 0.42f, -70, false));
					}
					PlusBadge(s.Layer(1).At(-0.62f, 0.52f, 0.3f, -8, false));
					break;
				case "heavy":
					s.Layer(1).Ink(q => Mathf.Min(Mathf.Min(Em.Seg(q, Em.V(-0.95f, -0.86f), Em.V(-1.25f, -0.95f), 0.02f, 0.01f),
						Em.Seg(q, Em.V(0.95f, -0.84f), Em.V(1.3f, -0.93f), 0.02f, 0.01f)),
						Em.Seg(q, Em.V(1f, -0.8f), Em.V(1.2f, -0.68f), 0.018f, 0.008f)),
						PictureInk);
					Rat(s.Layer(1).At(-0.08f, -0.62f, 0.95f, 0, false), true);
					Dizzy(s.Layer(1).At(-0.62f, -0.12f, PictureInk, 0, false));
					Pow(s.Layer(1).At(0.18f, -0.5f, 0.62f, 0, false), PowYellow, 13, 1);
					// The weight dropping on a short rope.
					Pen hanging = s.Layer(1);
					Rope(hanging, new[] { Em.V(0.22f, 1.2f), Em.V(0.22f, 0.7f) }, 0.07f);
					SpeedLines(hanging.At(-0.42f, 0.66f, 1, -90, false), 3, 0.55f, 0.22f, PictureInk);
					SpeedLines(hanging.At(0.88f, 0.66f, 1, -90, false), 3, 0.55f, 0.22f, PictureInk);
					// The weight is drawn last, over the rope end, the rat and the pow.
					Weight(s.Layer(1).At(0.22f, 0.06f, 1.18f, 0, false));
					break;
				case "physics":
					Vector2[] arc = Em.Cubic(Em.V(-1.3f, -0.62f), Em.V(-1f, 0.7f), Em.V(-0.1f, 0.85f), Em.V(0.42f, -0.12f), 20);
					// Dots along the flight arc.
					Dots(s.Layer(1), arc, 0.11f, 0.026f, new Color(1, 1, 1, 0.85f));
					Shadow(s.Layer(1).At(0.78f, -0.72f, 1, 0, false), 0.45f, 0.08f, 0.35f);
					Rat(s.Layer(1).At(0.82f, -0.42f, 0.62f, 0, false), true);
					Pow(s.Layer(1).At(0.46f, -0.2f, 0.4f, 0, false), PowYellow, 11, 2);
					SpeedLines(s.Layer(1).At(-0.12f, 0.5f, 1, -40, false), 4, 0.55f, 0.3f, PictureInk);
					Rat(s.Layer(1).At(0.1f, 0.32f, 0.58f, -40, true), true);
					Rope(s.Layer(1), Em.Cubic(Em.V(-1.6f, 0.62f), Em.V(-1.1f, 0.72f), Em.V(-0.5f, 0.66f), Em.V(-0.12f, 0.5f), 12), 0.04f);
					break;
				default:
					return false;
			}
			return true;
		}

		/// <summary>The rope fusions, crossed with bolt, blades, zap and aura.</summary>
		static bool RopeBoyFusion(Scene s, string family)
		{
			// Unknown families return false and draw nothing.
			switch (family)
			{
				case "bolt":
					FusionBolt(s, p =>
					{
						Weight(p);
					});
					break;
				case "blades":
					FusionBlades(s, Chainsaw, (p, c, at) => Chain(p, c, at, 0.11f, RopeTan), false);
					break;
				case "zap":
					// Two rats roped to the weight, a bolt running along each rope.
					var region = new RopeZapPlaces();
					Color bolt = new Color(0.45f, 0.75f, 1f);
					region.r1 = Em.V(0.3f, 0.36f);
					region.r2 = Em.V(1.02f, -0.38f);
					s.Layer(1).Flat(new Color(bolt.r, bolt.g, bolt.b, 0.35f), region.RatCharge, 0.3f);
					Rat(s.Layer(1).At(region.r1, 0.55f, 6, false), true);
					Rat(s.Layer(1).At(region.r2, 0.55f, -6, false), true);
					{
						Pen rats = s.Layer(1);
						// region.w has to be set before the ropes and bolts below read it.
						region.w = Em.V(-0.82f, -0.12f);
						Rope(rats, Sag(region.w + Em.V(0.1f, 0.3f), region.r1 + Em.V(-0.15f, 0.05f), 0.12f, 16), 0.04f);
						Rope(rats, Sag(region.r1 + Em.V(0.1f, -0.1f), region.r2 + Em.V(-0.2f, 0.08f), 0.06f, 16), 0.04f);
						Pen bolts = s.Layer(1);
						// Each bolt follows the same endpoints as the rope it runs along.
						Bolt(bolts, region.w + Em.V(0.15f, 0.3f), region.r1 + Em.V(-0.15f, 0.06f), bolt, 1, 0.035f);
						Bolt(bolts, region.r1 + Em.V(0.1f, -0.1f), region.r2 + Em.V(-0.2f, 0.08f), bolt, 2, 0.035f);
					}
					s.Layer(1).Flat(new Color(bolt.r, bolt.g, bolt.b, 0.45f), region.RopeGlow, 0.35f);
					Weight(s.Layer(1).At(region.w, 0.62f, -12, false));
					ZapSign(s.Layer(1).At(-1.15f, 0.48f, 0.34f, -10, false), bolt);
					break;
				case "aura":
					Vector2 shine = Em.V(0, -0.42f);
					HaloRing(s.Layer(1).At(shine, 1, 0, false), 1.08f, 0.3f, Holy, true);
					// 33 points give 32 segments. Point 32 lands at angle 2π, which repeats the
					// first point and closes the loop.
					Vector2[] ring = new Vector2[33];
					// Close the curve by repeating the first point.
					for (int k = 0; k < ring.Length; k++)
						ring[k] = shine + Em.V(Mathf.Cos(k / 32f * Mathf.PI * 2) * 1.08f,
							Mathf.Sin(k / 32f * Mathf.PI * 2) * 0.30f);
					Rope(s.Layer(1), ring, 0.05f);
					Rat(s.Layer(1).At(-1.25f, -0.22f, 0.5f, -15, true), true);
					Rat(s.Layer(1).At(1.28f, -0.2f, 0.5f, 15, false), true);
					{
						Pen rays = s.Layer(1);
						Arrow(rays, Em.V(-1f, 0.12f), Em.V(-0.62f, -0.05f), 0.04f, Holy);
						Arrow(rays, Em.V(1f, 0.12f), Em.V(0.62f, -0.05f), 0.04f, Holy);
					}
					s.Layer(1).Flat(new Color(1, 0.85f, 0.4f, 0.5f), q => Em.Circle(q, 0, 0.2f, 0.45f), 0.4f);
					Weight(s.Layer(1).At(0, 0.2f, 0.62f, 0, false));
					// A halo above the weight.
					s.Layer(1).Solid(Color.Lerp(Holy, Color.white, 0.3f),
						q => Mathf.Abs(Em.Ellipse(q, 0, 0.66f, 0.22f, 0.055f, 0)) - 0.022f);
					break;
				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// One bottle's shape alone, body and neck.
		/// </summary>
		static float BottleShape(Vector2 q)
		{
			return Em.Smooth(Em.Box(q, 0, -0.18f, 0.18f, 0.36f, 0.08f, 0),
				Em.Box(q, 0, 0.36f, 0.065f, 0.2f, 0.03f, 0), 0.1f);
		}

		static void Bottle(Pen p, Color glass)
		{
			p.Solid(glass, BottleShape);
			// The label with its red seal, and the foil at the neck.
			p.Solid(LabelCream, q => Mathf.Max(Em.Box(q, 0, -0.2f, 0.2f, 0.13f, 0, 0), BottleShape(q)));
			p.Flat(PowRed, q => Em.Circle(q, 0, -0.2f, 0.065f), 0);
			p.Solid(Em.Gold, q => Em.Box(q, 0, 0.58f, 0.08f, 0.04f, 0.015f, 0));
			p.Flat(new Color(1, 1, 1, 0.5f), q => Mathf.Min(
				Em.Box(q, -0.1f, 0.03f, 0.025f, 0.1f, 0.02f, 0),
				Em.Box(q, -0.1f, -0.44f, 0.025f, 0.06f, 0.02f, 0)), 0);
		}

		/// <summary>
		/// A bottle in mid-throw, tilted 35 degrees, with droplets of froth trailing behind it.
		/// </summary>
		static void ThrownBottle(Pen p)
		{
			p.Flat(Froth, q => Mathf.Min(Mathf.Min(
				Em.Circle(q, 0.5f, 0.6f, 0.06f),
				Em.Circle(q, 0.62f, 0.44f, 0.04f)),
				Em.Circle(q, 0.42f, 0.78f, 0.035f)), 0);
			Bottle(p.At(0, 0, 1, -35, false), BottleBrown);
		}

		/// <summary>
		/// A splash of beer and froth, ringed by shards that alternate brown and green glass.
		/// </summary>
		static void Shatter(Pen p)
		{
			Vector2[] splash = Star(10, 0.85f, 0.48f, 2f);
			Vector2[] froth = Star(8, 0.45f, 0.28f, 5f);
			p.Solid(Beer, q => Em.Poly(q, splash));
			p.Solid(Froth, q => Em.Poly(q, froth));
			for (int k = 0; k < 7; k++)
			{
				// Shards sit 52 degrees apart from 20 degrees, reaching 332. Their distance from
				// the centre wobbles between 0.85 and 1.05.
				Vector2 c = Em.Polar(0.95f + 0.1f * Mathf.Sin(k * 3f), 20 + k * 52);
				float spin = k * 47;
				Vector2[] tri = { c + Em.Rot(Em.V(0, 0.13f), spin),
					c + Em.Rot(Em.V(-0.07f, -0.06f), spin), c + Em.Rot(Em.V(0.08f, -0.08f), spin) };
				// Even-numbered shards are brown and odd ones green.
				p.Solid(k % 2 == 0 ? BottleBrown : BottleGlass, q => Em.Poly(q, tri));
			}
		}

		/// <summary>A lasting puddle of beer strewn with glass shards.</summary>
		static void GlassPatch(Pen p)
		{
			p.Solid(Color.Lerp(Beer, Em.InkColor, 0.35f),
				q => Em.Ellipse(q, 0, -0.1f, 0.9f, 0.26f, 0));
			for (int k = 0; k < 9; k++)
			{
				// Nine shards run from x = -0.7 to x = 0.7 in steps of 0.175.
				float x = -0.7f + k * 0.175f;
				float baseY = 0.16f + 0.1f * Mathf.Abs(Mathf.Sin(k * 2.3f));
				float rocky = -0.1f + 0.1f * Mathf.Sin(k * 1.7f);
				Vector2[] tri = { Em.V(x - 0.06f, rocky - 0.04f), Em.V(x + 0.07f, rocky - 0.03f),
					Em.V(x + 0.02f * Mathf.Sin(k), rocky + baseY) };
				// Every third shard, at k = 0, 3 and 6, is brown; the rest are green.
				p.Solid(k % 3 == 0 ? BottleBrown : BottleGlass, q => Em.Poly(q, tri));
				p.Flat(new Color(1, 1, 1, 0.8f), q => Em.Seg(q,
					tri[0] + Em.V(0.03f, 0.03f), tri[2] - Em.V(0, 0.04f), 0.008f, 0.004f), 0);
			}
		}

		/// <summary>
		/// A broken piece of bottle glass with a jagged edge.
		/// </summary>
		static void BrokenBottle(Pen p)
		{
			// The bottle is flipped upside down, and only the part inside JaggedTop is kept, so
			// the break reads as a jagged edge.
			p.Solid(BottleGlass, q => Mathf.Max(BottleShape(Em.V(q.x, -q.y)), Em.Poly(q, JaggedTop)));
			p.Flat(new Color(1, 1, 1, 0.5f), q => Em.Box(q, -0.1f, 0.05f, 0.025f, 0.14f, 0.02f, 0), 0);
		}

		static bool DrunkUncPerk(Scene s, string id)
		{
			switch (id)
			{
				case "more":
					// Three bottles in the air at once.
					More(s, ThrownBottle, 3);
					break;
				case "splash":
					Bigger(s, Shatter);
					break;
				case "glass":
					Lasting(s, GlassPatch);
					break;
				case "crit":
					Lucky(s, p =>
					{
						p.Flat(new Color(1, 0.85f, 0.3f, PictureInk), q => Em.Circle(q, 0, 0, 0.5f), 0.35f);
						Bottle(p.At(0, 0, 1, -20, false), Em.Gold);
					});
					break;
				case "ricochet":
					Bouncing(s, ThrownBottle);
					break;
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// A rifle: a near-black stock and grip, the barrel, body and sight in the given metal,
		/// and a cyan stripe along its side.
		/// </summary>
		static void Rifle(Pen p, Color metal)
		{
			// The stock.
			p.Solid(GunDark, q => Em.Poly(q, Stock));
			p.Solid(GunDark, q => Em.Box(q, -0.3f, -0.18f, 0.055f, 0.13f, 0.02f, 15));
			// The grip.
			p.Solid(GunDark, q => Em.Box(q, -0.03f, -0.2f, 0.07f, 0.15f, 0.02f, -10));
			// The barrel.
			p.Solid(metal, q => Em.Box(q, 0.5f, 0.06f, 0.34f, 0.035f, 0, 0));
			// The muzzle.
			p.Solid(GunDark, q => Em.Box(q, 0.84f, 0.06f, 0.05f, 0.055f, 0.01f, 0));
			// The body over the grip.
			p.Solid(metal, q => Em.Box(q, -0.13f, 0.02f, 0.42f, 0.11f, 0.03f, 0));
			p.Solid(GunDark, q => Em.Box(q, 0.32f, 0, 0.17f, 0.07f, 0.02f, 0));
			// The sight on top.
			p.Solid(metal, q => Em.Box(q, -0.1f, 0.18f, 0.13f, 0.035f, 0.01f, 0));
			// The cyan stripe along the side of the body.
			p.Flat(MajorCyan, q => Em.Box(q, -0.13f, 0.04f, 0.33f, 0.02f, 0, 0), 0);
		}
	}
}
