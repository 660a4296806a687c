/*
 * Draws the scene for each upgrade card, one builder method per card, using the static painter
 * helpers imported from EmblemPainter. Each builder takes a Scene, calls Layer on it with a value
 * between 0.3 and 1 and places the returned pen with At (offset, scale and often an angle), then
 * hands that pen to a rat, prop or effect helper. Prop helpers such as Pillar, BananaPeel,
 * LunchTray, Splash, Suds and Rewind work in the pen's own coordinates and fill shapes through
 * Solid, Flat and Ink, each given a lambda that returns a shape value for a point. Shape values
 * are merged with Mathf.Min and clipped with Mathf.Max. Shared constants and palette colours keep
 * the cards consistent with one another.
 */
using UnityEngine;

namespace BrateNo
{
	using static EmblemPainter;

	/// <summary>
	/// Upgrade-card emblems: one small scene per upgrade, built from layered pens
	/// that place rats, props and effects on the card.
	/// </summary>
	public static partial class UpgradeArt
	{
		/// <summary>
		/// Width and Height are 600 by 400, so the card has a 3:2 aspect ratio.
		/// </summary>
		public const int Width = 600;
		public const int Height = 400;
		/// <summary>How far a picture reaches across the flat face.</summary>
		private const float Across = 1.5f;
		private static EmblemSet<string> set;
		private static string warmed;

		// ---- One builder per card ------------------------------------------

		/// <summary>Instinctive Dash: the object drawn twice, speeding right past two rats.</summary>
		private static void Dash(Scene s, System.Action<Pen> obj)
		{
			// First of two draws of the dashing object: a smaller copy (scale 0.55) on a faint 0.3
			// layer at the far left, read as the afterimage it leaves behind.
			obj(s.Layer(0.3f).At(-1.0f, -0.12f, 0.55f));
			SpeedLines(s.Layer(1.0f).At(0.05f, -0.08f, 1.0f), 7, Across, 0.55f, PictureInk);
			Dust(s.Layer(0.8f).At(-0.95f, -0.58f, 0.22f), 1f);
			Dust(s.Layer(0.8f).At(-0.42f, -0.62f, 0.16f), 2f);
			Rat(s.Layer(1.0f).At(1.05f, 0.42f, 0.45f, 40f), transparent: true);
			Rat(s.Layer(1.0f).At(1.15f, -0.5f, 0.45f, -25f), transparent: true);
			Pow(s.Layer(1.0f).At(0.85f, -0.05f, 0.24f), PowYellow, 9, 2f);
			// Second, full-strength draw of the object at scale 0.72. It sits 1.45 to the right of
			// the afterimage and comes after the speed lines, dust, rats and burst.
			obj(s.Layer(1.0f).At(0.45f, -0.08f, 0.72f));
		}

		/// <summary>One scrap of dust left behind as a move fires.</summary>
		private static void Dust(Pen p, float seed) { Puff(p, DustTan, seed); }

		/// <summary>
		/// PictureInk is used as an ink strength, but also wherever the value 0.7 appears:
		/// coordinates, Lerp fractions, layer values, alphas and speed-line arguments. Changing it
		/// therefore moves and resizes parts of several cards, not just their ink.
		/// </summary>
		private const float PictureInk = 0.7f;

		/// <summary>A dotted path that ends in an arrow.</summary>
		private static void Path(Scene s, Vector2[] pts, Color c)
		{
			// The dots keep the path colour's RGB but take a fixed alpha of 0.85, whatever alpha c
			// has.
			Dots(s.Layer(1), pts, 0.11f, 0.026f, new Color(c.r, c.g, c.b, 0.85f));
			int k = pts.Length;
			// The arrow's direction runs from the third-to-last point to the last one, so pts
			// needs at least three points. Measuring over two segments rather than one steadies
			// the heading at the curve's end.
			Vector2 d = (pts[k - 1] - pts[k - 3]).normalized;
			// The arrow runs from 0.2 behind the final point to 0.06 beyond it, so its tip
			// slightly overshoots the dotted line.
			Arrow(s.Layer(1), pts[k - 1] - d * 0.2f, pts[k - 1] + d * 0.06f, 0.04f, c);
		}

		/// <summary>A stone pillar with bands, a crack and a patch of moss.</summary>
		private static void Pillar(Pen p)
		{
			p.Solid(Stone, q => Box(q, 0, -0.86f, 0.34f, 0.08f, 0.02f));
			p.Solid(Stone, q => Poly(q, PillarShape));
			// The Min of the three thin boxes merges the bands. The Max with the pillar outline
			// then keeps only the parts of the bands that lie inside the pillar.
			p.Ink(q => Mathf.Max(Mathf.Min(Mathf.Min(
				Box(q, 0, -0.42f, 0.24f, 0.01f), Box(q, 0, -0.02f, 0.24f, 0.01f)), Box(q, 0, 0.36f, 0.24f, 0.01f)), Poly(q, PillarShape)), 0.45f);
			p.Ink(q => Mathf.Min(Seg(q, V(-0.24f, 0.22f), V(-0.12f, 0.14f), 0.012f, 0.008f), Seg(q, V(-0.12f, 0.14f), V(-0.15f, 0.02f), 0.008f, 0.005f)), PictureInk);
			// Moss is the Max of the ellipse and the pillar outline grown by 0.012, so it is
			// confined to a slightly inset pillar and never spills over its edge.
			p.Flat(Moss, q => Mathf.Max(Poly(q, PillarShape) + 0.012f, Ellipse(q, -0.12f, PictureInk, 0.2f, 0.1f)), 0f);
			p.Flat(new Color(1f, 1f, 1f, 0.35f), q => Box(q, -0.17f, -0.2f, 0.025f, 0.5f), 0f);
		}

		/// <summary>Grappling Hook: a hook on a rope flung past two rats at a pillar.</summary>
		private static void GrapplingHook(Scene s)
		{
			Vector2 head = V(PictureInk, 0.32f);
			Vector2 hand = head + V(-0.374f, 0f);
			Vector2 shooter = V(-1.65f, -0.32f);
			// Angle of the rope line from the shooter to the hand, in degrees. With hand = (0.326,
			// 0.32) and shooter = (-1.65, -0.32), dx = 1.976 and dy = 0.64, so the angle is about
			// 18°. The speed lines are tilted by this angle to lie along the throw.
			float lean = Mathf.Atan2(hand.y - shooter.y, hand.x - shooter.x) * Mathf.Rad2Deg;
			Vector2[] cord = Sag(shooter, hand, 0.03f, 16);
			SpeedLines(s.Layer(1).At(Vector2.Lerp(shooter, hand, 0.3f), 1f, lean), 7, 0.9f, 0.62f, PictureInk);
			// Lerp fractions place things along the straight shooter–hand line: 0.36 for the upper
			// rat and PictureInk (0.7) for the lower rat and the burst. Each then gets an offset
			// perpendicular to the line.
			Rat(s.Layer(1).At(Vector2.Lerp(shooter, hand, 0.36f) + V(-0.02f, 0.2f), 0.5f, -150f), transparent: true);
			Rat(s.Layer(1).At(Vector2.Lerp(shooter, hand, PictureInk) + V(0.06f, -0.2f), 0.5f, 28f), transparent: true);
			Rope(s.Layer(1), cord, 0.05f);
			Pow(s.Layer(1).At(Vector2.Lerp(shooter, hand, PictureInk) + V(-0.05f, 0.02f), 0.24f, 0f, false), PowYellow, 9, 1f);
			Arrow(s.Layer(1), Vector2.Lerp(shooter, hand, 0.08f) + V(0.05f, -0.3f), Vector2.Lerp(shooter, hand, 0.5f) + V(0.05f, -0.3f), 0.045f, PowYellow);
			GrappleHook(s.Layer(1).At(head, 0.85f, 0f, false));
			Pillar(s.Layer(1).At(1.22f, -0.1f, 1.0f));

			var p = s.Layer(1);
			for (int i = 0; i < 3; i++)
			{
				// Three stone chips around (0.98, 0.34). Polar receives radii 0.3, 0.36 and 0.42
				// with angles 110°, 165° and 220°, and each chip is rotated by i × 53°.
				Vector2 c = V(0.98f, 0.34f) + Polar(0.3f + 0.06f * i, 110f + i * 55f);
				float a = i * 53f;
				// tri is declared inside the loop body, so each Solid lambda captures its own
				// triangle. Hoisting it out of the loop would make all three lambdas read the last
				// triangle.
				var tri = new[] { c + Rot(V(0f, 0.08f), a), c + Rot(V(-0.075f, -0.05f), a), c + Rot(V(0.08f, -0.06f), a) };
				p.Solid(Color.Lerp(Stone, Color.white, 0.35f), q => Poly(q, tri));
			}
		}

		/// <summary>A banana peel lying flat with its stalk.</summary>
		private static void BananaPeel(Pen p)
		{
			// Three overlapping rotated ellipses merged by Min form the flattened peel. The
			// upright ellipse and the wood box after it add the centre and the stalk.
			p.Solid(Peel, q => Mathf.Min(Mathf.Min(
				Ellipse(q, -0.3f, -0.04f, 0.32f, 0.1f, 12f), Ellipse(q, 0.32f, -0.03f, 0.3f, 0.1f, -16f)), Ellipse(q, 0.04f, -0.12f, 0.3f, 0.09f, -4f)));
			p.Solid(Peel, q => Ellipse(q, 0f, 0.12f, 0.13f, 0.22f));
			p.Solid(Wood, q => Box(q, 0f, 0.36f, 0.035f, 0.05f, 0.015f));
			p.Flat(Color.Lerp(Peel, Color.white, 0.55f), q => Mathf.Min(
				Ellipse(q, -0.32f, 0f, 0.18f, 0.035f, 12f), Ellipse(q, 0.3f, 0.01f, 0.16f, 0.035f, -16f)), 0f);
		}

		/// <summary>Accidental Dodge: a slip on a peel sends bottles rolling to a golden one.</summary>
		private static void AccidentalDodge(Scene s)
		{
			BananaPeel(s.Layer(1).At(-1.2f, -0.7f, 0.42f, -6f));
			// Rolling course of the bottles. The first two points hold brown bottles, and the
			// third (0.7, -0.34) is where the gold bottle, its glow, speed lines and sparkles are
			// all centred.
			Vector2[] roll = { V(-0.85f, -0.42f), V(-0.12f, -0.40f), V(PictureInk, -0.34f) };
			Dust(s.Layer(0.8f).At(-0.95f, -0.62f, 0.16f), 1f);
			Dust(s.Layer(0.8f).At(-0.25f, -0.66f, 0.13f), 3f);
			Rat(s.Layer(1.0f).At(-0.15f, 0.48f, 0.58f, 30f));
			Whoosh(s.Layer(1.0f).At(-0.1f, 0.2f, 1f), 0.62f, 0.3f, 195f, 330f, 0.07f, 0.85f);
			// The two brown bottles get layer values 0.4 and 0.65 and angles -120° and -240°, so
			// the nearer bottle is stronger and the pair look tumbled differently.
			for (int i = 0; i < 2; i++) Bottle(s.Layer(0.4f + 0.25f * i).At(roll[i], 0.6f, -120f - 120f * i), BottleBrown);
			s.Layer(1.0f).Flat(new Color(1f, 0.85f, 0.3f, 0.6f), q => Circle(q, roll[2].x, roll[2].y, 0.42f), 0.35f);
			SpeedLines(s.Layer(1.0f).At(roll[2] + V(-0.3f, 0f), 1f, 0f, false), 4, 0.6f, 0.4f, PictureInk);
			Bottle(s.Layer(1.0f).At(roll[2], 0.62f, -10f), Gold);
			Sparkle(s.Layer(1.0f).At(roll[2] + V(0.4f, 0.32f), 0.15f, 0f), Color.white);
			Sparkle(s.Layer(1.0f).At(roll[2] + V(-0.32f, 0.36f), 0.11f, 0f), Color.white);
		}

		/// <summary>Breach Protocol: a glowing shield charging through two rats.</summary>
		private static void BreachProtocol(Scene s)
		{
			Vector2 at = V(0.18f, -0.08f);
			SpeedLines(s.Layer(1.0f).At(at + V(-0.5f, -0.05f), 1f, 0f, false), 7, 1.3f, 0.95f, PictureInk);
			// Trail of three puffs that step back and up from the shield. They sit at x = -0.42,
			// -0.84 and -1.26 and y = 0.42, 0.52 and 0.62, grow from 0.18 to 0.28 in scale, and
			// use seeds 1 to 3.
			for (int i = 0; i < 3; i++) Puff(s.Layer(PictureInk).At(-0.42f - 0.42f * i, 0.42f + 0.10f * i, 0.18f + 0.05f * i), new Color(0.9f, 0.96f, 1f), i + 1);
			Dust(s.Layer(0.85f).At(at + V(-0.5f, -0.6f), 0.2f, 0f, false), 1f);
			Dust(s.Layer(0.85f).At(at + V(-0.95f, -0.62f), 0.15f, 0f, false), 3f);
			Rat(s.Layer(1.0f).At(0.98f, 0.5f, 0.46f, 50f), transparent: true);
			Rat(s.Layer(1.0f).At(1.1f, -0.55f, 0.46f, -35f), transparent: true);
			// The glow ellipse is centred on the shield's anchor, so moving `at` carries the glow,
			// shield, speed lines, dust and burst together.
			s.Layer(1.0f).Flat(new Color(MajorCyan.r, MajorCyan.g, MajorCyan.b, 0.4f), q => Ellipse(q, at.x, at.y, 0.6f, PictureInk), 0.3f);
			Shield(s.Layer(1.0f).At(at, 0.85f, -12f), MajorCyan);
			Pow(s.Layer(1.0f).At(at + V(0.6f, 0.1f), 0.3f, 0f, false), PowYellow, 10, 2f);
		}

		/// <summary>Emergency Disposal: a decoy between two rats, with a magic path to a glowing spot.</summary>
		private static void EmergencyDisposal(Scene s)
		{
			Vector2 air = V(-0.8f, -0.36f);
			Vector2 cage = V(0.98f, 0f);
			// Both rats, the decoy and the two small bursts are placed relative to `air`, so the
			// whole group moves with that one point.
			HaloRing(s.Layer(1.0f).At(air + V(0f, -0.26f), 1f, 0f, false), 0.5f, 0.13f, Magic, true);
			Rat(s.Layer(1.0f).At(air + V(-0.6f, -0.06f), 0.42f, -10f, true));
			Rat(s.Layer(1.0f).At(air + V(0.62f, -0.08f), 0.42f, 10f, false));
			Decoy(s.Layer(1.0f).At(air, 0.72f, -6f));
			Pow(s.Layer(1.0f).At(air + V(-0.3f, 0.02f), 0.16f, 0f, false), PowYellow, 8, 1f);
			Pow(s.Layer(1.0f).At(air + V(0.32f, -0.02f), 0.14f, 0f, false), PowYellow, 8, 3f);
			// Eighteen points on a cubic curve from above the decoy to above the cage spot. This
			// meets Path's need for at least three points.
			Path(s, Cubic(air + V(0.18f, 0.38f), V(-0.3f, 1.0f), V(0.55f, 1.0f), cage + V(-0.12f, 0.36f), 18), Color.Lerp(Magic, Color.white, 0.5f));
			for (int i = 0; i < 3; i++)
				Sparkle(s.Layer(1.0f).At(V(-0.38f + i * 0.45f, 0.82f - 0.06f * (i % 2)), 0.1f + 0.03f * (i % 2), 0f), Magic);
			s.Layer(1.0f).Flat(new Color(Magic.r, Magic.g, Magic.b, 0.5f), q => Circle(q, cage.x, cage.y, 0.5f), 0.4f);
			Pow(s.Layer(1.0f).At(cage, 0.46f), Magic, 12, 2f);
			Sparkle(s.Layer(1.0f).At(cage + V(0.35f, 0.38f), 0.14f, 0f), Color.white);
			Sparkle(s.Layer(1.0f).At(cage + V(-0.4f, -0.32f), 0.1f, 0f), Color.white);
		}

		/// <summary>A lunch tray with a roll, peas, a milk carton and a blob of slop.</summary>
		private static void LunchTray(Pen p)
		{
			// A box in steel darkened 18% toward the ink colour, drawn under the lighter tray top
			// so it reads as the tray's side.
			p.Solid(Color.Lerp(Steel, InkColor, 0.18f), q => Box(q, 0f, -0.1f, 0.63f, 0.06f, 0.02f));
			p.Solid(Steel, q => Poly(q, TrayTop));
			p.Ink(q => Mathf.Min(Seg(q, V(0.12f, -0.03f), V(0.2f, 0.13f), 0.01f, 0.01f), Seg(q, V(-0.22f, -0.03f), V(-0.14f, 0.13f), 0.01f, 0.01f)), 0.45f);
			p.Solid(new Color(0.98f, 0.95f, 0.85f), q => Smooth(
				Ellipse(q, 0.4f, 0.08f, 0.17f, 0.08f), Circle(q, 0.4f, 0.13f, 0.09f), 0.05f));
			p.Solid(PowYellow, q => Box(q, 0.4f, 0.23f, 0.04f, 0.025f, 0.01f));
			// Four pea circles merged pairwise with Min, then the two pairs merged again.
			p.Solid(new Color(0.45f, 0.8f, 0.3f), q => Mathf.Min(Mathf.Min(
				Circle(q, -0.02f, 0.06f, 0.035f), Circle(q, 0.06f, 0.05f, 0.035f)),
				Mathf.Min(Circle(q, 0.02f, 0.12f, 0.035f), Circle(q, 0.1f, 0.11f, 0.03f))));
			p.Solid(Color.white, q => Mathf.Min(Box(q, -0.42f, 0.18f, 0.08f, 0.14f, 0.01f), Poly(q, CartonTop)));
			p.Flat(new Color(0.35f, 0.6f, 0.95f), q => Box(q, -0.42f, 0.16f, 0.08f, 0.035f), 0f);
			p.Solid(Slop, q => Smooth(Ellipse(q, -0.12f, 0.2f, 0.2f, 0.11f), Circle(q, -0.1f, 0.3f, 0.1f), 0.06f));
			p.Solid(Color.white, q => Circle(q, -0.06f, 0.3f, 0.055f));
			p.Flat(InkColor, q => Circle(q, -0.04f, 0.29f, 0.025f), 0f);
		}

		/// <summary>Hot Lunch Tray: a steaming tray sliding over slop into two rats.</summary>
		private static void HotTray(Scene s)
		{
			Vector2 tray = V(0.28f, -0.22f);
			SlopPuddle(s.Layer(PictureInk).At(-1.12f, -0.74f, 0.36f));
			SlopPuddle(s.Layer(1.0f).At(-0.48f, -0.7f, 0.48f));
			SpeedLines(s.Layer(1.0f).At(tray + V(-0.7f, 0.1f), 1f, 0f, false), 6, 1.2f, 0.55f, PictureInk);
			// Steam puffs above the tray at x offsets -0.5, -0.18 and 0.14. The middle one is
			// raised by 0.12, and their seeds run from 2 to 4.
			for (int i = 0; i < 3; i++) Puff(s.Layer(0.65f).At(tray + V(-0.5f + 0.32f * i, 0.42f + 0.12f * (i % 2)), 0.16f + 0.03f * i), Color.white, i + 2);
			Rat(s.Layer(1.0f).At(1.06f, 0.42f, 0.46f, 50f), transparent: true);
			Rat(s.Layer(1.0f).At(1.22f, -0.56f, 0.46f, -25f), transparent: true);
			LunchTray(s.Layer(1.0f).At(tray, 1f, -5f));
			s.Layer(1.0f).Solid(Slop, q => Mathf.Min(Mathf.Min(
				Circle(q, 0.98f, 0f, 0.06f), Circle(q, 1.10f, 0.14f, 0.04f)), Circle(q, 0.9f, 0.18f, 0.035f)));
			Pow(s.Layer(1.0f).At(0.92f, -0.22f, 0.26f), PowYellow, 9, 3f);
		}

		/// <summary>A splash: a crowned body with a lighter inside and drops flying off.</summary>
		private static void Splash(Pen p, Color c)
		{
			var crown = new[] {
				V(-0.62f, -0.12f), V(-0.62f, 0.30f), V(-0.46f, 0.12f), V(-0.36f, 0.60f),
				V(-0.22f, 0.20f), V(-0.04f, 0.78f), V(0.10f, 0.22f), V(0.30f, 0.62f),
				V(0.38f, 0.14f), V(0.62f, 0.34f), V(0.62f, -0.12f),
				V(0.30f, -0.20f), V(-0.30f, -0.20f)
			};
			var inner = new[] { V(-0.40f, -0.08f), V(-0.30f, 0.32f), V(-0.14f, 0.10f), V(-0.04f, 0.50f), V(0.08f, 0.10f), V(0.24f, 0.36f), V(0.40f, -0.08f) };
			var drops = new[] { V(-0.7f, 0.5f), V(-0.42f, 0.84f), V(0.04f, 0.98f), V(0.42f, 0.84f), V(0.74f, 0.52f) };
			p.Solid(c, q => Poly(q, crown));
			p.Flat(Color.Lerp(c, Color.white, 0.55f), q => Poly(q, inner), 0f);
			// Drops are merged by starting from float.MaxValue and taking the Min over every
			// circle. If the drops array were empty the value would stay at MaxValue.
			p.Solid(c, q => { float d = float.MaxValue; foreach (var v in drops) d = Mathf.Min(d, Circle(q, v.x, v.y, 0.05f)); return d; });
			p.Flat(new Color(1f, 1f, 1f, PictureInk), q => Ellipse(q, -0.45f, 0.18f, 0.03f, 0.1f, -20f), 0f);
		}

		/// <summary>A cluster of soap suds, laid out from the seed.</summary>
		private static void Suds(Pen p, float seed)
		{
			var balls = new Vector3[5]; // x, y, r
			for (int j = 0; j < balls.Length; j++)
			{
				// Five balls spaced 72° apart (360 / 5) at radius 0.2. The seed turns the whole
				// ring by seed × 50°.
				Vector2 v = Polar(0.2f, j * 72f + seed * 50f);
				// The y offset is squashed to 60% so the cluster sits flat. Radii are 0.13 ± 0.05
				// via a sine, so they range from 0.08 to 0.18; for seed 1 and j = 0 the radius is
				// 0.13 + 0.05·sin(1) ≈ 0.172.
				balls[j] = new Vector3(v.x, v.y * 0.6f, 0.13f + 0.05f * Mathf.Sin(seed + j * 2.3f));
			}
			p.Solid(Foam, q => { float d = float.MaxValue; foreach (var b in balls) d = Mathf.Min(d, Circle(q, b.x, b.y, b.z)); return d; });
			// A highlight on each ball, a quarter of its radius in size, shifted up and to the
			// left by fractions of that radius.
			p.Flat(new Color(0.55f, 0.8f, 1f, 0.6f), q => { float d = float.MaxValue; foreach (var b in balls) d = Mathf.Min(d, Circle(q, b.x - b.z * 0.3f, b.y + b.z * 0.35f, b.z * 0.25f)); return d; }, 0f);
		}

		/// <summary>Slip n Slide: a puddle, suds, a mop in glide and a splash against two rats.</summary>
		private static void SlipNSlide(Scene s)
		{
			Puddle(s.Layer(1).At(-0.4f, -0.64f, 1.0f), Water, 1.15f, 0.17f);
			// Four suds clusters at x = -1.25, -0.75, -0.25 and 0.25. The odd-indexed ones are
			// raised by 0.05 and scaled to 0.65 instead of 0.55, with seeds 1 to 4.
			for (int i = 0; i < 4; i++) Suds(s.Layer(1).At(-1.25f + i * 0.5f, -0.6f + 0.05f * (i % 2), 0.55f + 0.1f * (i % 2)), i + 1);
			SpeedLines(s.Layer(1).At(0.05f, -0.28f, 1.0f), 6, 1.3f, 0.45f, PictureInk);
			Rat(s.Layer(1).At(1.02f, 0.4f, 0.44f, 140f), transparent: true);
			Rat(s.Layer(1).At(1.22f, -0.42f, 0.44f, -70f), transparent: true);
			Splash(s.Layer(1).At(0.92f, -0.5f, 0.5f), Water);
			Mop(s.Layer(1).At(0.05f, -0.16f, 0.72f, 40f, true));
			Pow(s.Layer(1).At(0.98f, -0.05f, 0.2f), PowYellow, 8, 2f);
		}

		/// <summary>Phantom Tow: a spectral streak dragging a chain to a hook.</summary>
		private static void PhantomTow(Scene s)
		{
			Vector2 boarder = V(1.1f, -0.36f);
			Vector2 head = V(-0.32f, -0.05f);
			// Hand is (1.06, 0.04). The chain runs from the streak's head to it, and the hook
			// hangs 0.21 below it.
			Vector2 hand = boarder + V(-0.04f, 0.4f);
			// The streak's cubic ends exactly at head, where the chain starts, so moving head
			// shifts both the streak and the chain's start.
			Vector2[] streak = Cubic(V(-1.6f, 0f), V(-1.2f, -0.02f), V(-0.7f, -0.06f), head, 14);
			// Per-point widths: the outer glow follows 0.26·k^0.6 and the white core follows
			// 0.10·k. Each array has one value per streak point.
			float[] outer = Taper(streak.Length, k => 0.26f * Mathf.Pow(k, 0.6f));
			float[] core = Taper(streak.Length, k => 0.10f * k);
			Dust(s.Layer(0.85f).At(boarder + V(0.05f, -0.15f), 0.3f, 0f, false), 2f);
			Chain(s.Layer(1), head, hand, 0.12f, Color.Lerp(Steel, Spectral, 0.4f));
			Rat(s.Layer(1).At(0.32f, 0.5f, 0.45f, 40f, true), transparent: true);
			Rat(s.Layer(1).At(0.52f, -0.58f, 0.45f, -30f), transparent: true);
			Pow(s.Layer(1).At(0.25f, 0.2f, 0.2f, 0f), PowYellow, 8, 1f);
			Pow(s.Layer(1).At(0.42f, -0.32f, 0.18f, 0f), PowYellow, 8, 2f);
			var p = s.Layer(1);
			p.Flat(new Color(Spectral.r, Spectral.g, Spectral.b, 0.45f), q => Stroke(q, streak, outer), 0.15f);
			p.Flat(new Color(1f, 1f, 1f, 0.6f), q => Stroke(q, streak, core), 0f);
			p.Flat(new Color(Spectral.r, Spectral.g, Spectral.b, 0.6f), q => Circle(q, head.x, head.y, 0.3f), 0.25f);
			Hook(s.Layer(1).At(hand + V(0f, -0.21f), 0.5f, 0f, false), Color.Lerp(Steel, Spectral, 0.35f), true);
			SpeedLines(s.Layer(1).At(-0.55f, 0.32f, 1f), 4, PictureInk, 0.25f, PictureInk);
		}

		/// <summary>The back-arrow seal of Rewind on a paper disc.</summary>
		private static void Rewind(Pen p, Color c)
		{
			// The back triangle spans x from -0.42 to 0. The fore triangle's tip, at 0.02, sits
			// just right of that base, so the two arrowheads nearly touch without overlapping.
			var back = new[] { V(-0.42f, 0f), V(0f, 0.3f), V(0f, -0.3f) };
			var fore = new[] { V(0.02f, 0f), V(0.44f, 0.3f), V(0.44f, -0.3f) };
			p.Solid(Paper, q => Circle(q, 0f, 0f, 0.62f));
			p.Solid(c, q => Mathf.Min(Poly(q, back), Poly(q, fore)));
		}

		/// <summary>Deja Vu: a nightmare among two rats, rewound along a path back to a pillow.</summary>
		private static void DejaVu(Scene s)
		{
			Vector2 back = V(-0.98f, -0.32f);
			Vector2 fore = V(0.72f, -0.08f);
			Shadow(s.Layer(1).At(fore + V(0f, -0.52f), 1f, 0f, false), 0.55f, 0.08f, 0.35f);
			Rat(s.Layer(1).At(fore + V(0.55f, -0.42f), 0.44f, -25f), transparent: true);
			Rat(s.Layer(1).At(fore + V(-0.58f, -0.46f), 0.44f, 25f, true), transparent: true);
			Nightmare(s.Layer(1).At(fore, 0.82f, 0f, false));
			Pow(s.Layer(1).At(fore + V(0.38f, -0.3f), 0.2f, 0f, false), PowYellow, 8, 1f);
			Pow(s.Layer(1).At(fore + V(-0.40f, -0.34f), 0.2f, 0f, false), PowYellow, 8, 2f);
			// Twenty-point curve from above the nightmare, (0.47, 0.44), to above the pillow,
			// (-0.86, 0.1), arching over control points at y = 1.02. The arrow therefore lands
			// pointing back toward the pillow.
			Path(s, Cubic(fore + V(-0.25f, 0.52f), V(0.25f, 1.02f), V(-0.75f, 1.02f), back + V(0.12f, 0.42f), 20), Color.Lerp(Dream, Color.white, 0.5f));
			// The Rewind seal sits near the top of the arc, between its two control points.
			Rewind(s.Layer(1).At(-0.12f, 0.6f, 0.24f, 0f, false), Dream);
			s.Layer(1).Flat(new Color(Dream.r, Dream.g, Dream.b, 0.45f), q => Circle(q, back.x, back.y, 0.5f), 0.4f);
			Pillow(s.Layer(1).At(back, 0.75f, -8f));
			Sparkle(s.Layer(1).At(back + V(0.42f, 0.25f), 0.12f, 0f), Color.white);
		}
	}
}
