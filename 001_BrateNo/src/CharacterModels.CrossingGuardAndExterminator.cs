/*
 * Builds two voxel characters, each by attaching a CharacterRig to the given transform, laying out
 * its skeleton, filling voxel grids tied to each bone or prop pivot, and baking them into one
 * body. Both builders follow the same order: colors, then BuildSkeleton, then a loop over the two
 * sides that draws leg, shin, foot, arm and hand grids, then pelvis, chest, attached props and
 * head, and body.Bake last. The right-hand pass is the only one that builds the held prop and
 * registers its named points with SetPoint. The exterminator's Cable.Make reads one of those
 * points, so that loop must finish before the cable call.
 */
using UnityEngine;

namespace BrateNo
{
	public static partial class CharacterModels
	{
		public static CharacterRig BuildCrossingGuard(Transform m)
		{
			CharacterRig rig = m.gameObject.AddComponent<CharacterRig>();
			// Every grid below is created through this body, and the Bake call at the end comes
			// after all of them are filled.
			VoxelBody body = new VoxelBody(m, 0.04f);
			Color trouser = VoxelDraw.Hex(2502746);
			Color trouserBright = VoxelDraw.Shade(trouser, 3);
			Color coat = CrossingGuardKit.Orange;
			Color coatSeam = VoxelDraw.Shade(CrossingGuardKit.Orange, -3);
			// Some colors are passed through body.Glow, and the color it returns is the one drawn.
			Color paper = body.Glow(VoxelDraw.Hex(13161178));
			Color crocs = VoxelDraw.Hex(1578522);
			Color sole = VoxelDraw.Hex(6974066);
			Color socks = VoxelDraw.Hex(16185076);
			Color skin = VoxelDraw.Hex(13158604);
			Color skinShade = VoxelDraw.Hex(12370120);
			Color brim = VoxelDraw.Hex(2236966);
			Color hat = body.Glow(VoxelDraw.Hex(16765514));
			Color hair = VoxelDraw.Hex(15778982);
			Color hairShade = VoxelDraw.Shade(hair, -2);
			Color warpaint = VoxelDraw.Hex(15899286);
			Color cheekShade = VoxelDraw.Hex(13135978);
			Color hatSand = VoxelDraw.Hex(15658738);
			Color lip = VoxelDraw.Hex(13158610);
			Color goggle = VoxelDraw.Hex(5915688);
			Color goggleGlass = VoxelDraw.Hex(14477550);
			Color goggleRim = VoxelDraw.Hex(15265010);
			Color stop = CrossingGuardKit.StopRed;
			Color brass = VoxelDraw.Hex(13159634);
			// Runs before any grid is made, because the later Limb, Foot, Pelvis, Chest and Neck
			// lookups take their bones from the rig.
			rig.BuildSkeleton(m, -0.28f, 0.14f, -0.36f, 0.27f, 0.27f, -0.12f, 0.44f, 0.30f, 0.32f, 0.25f);
			rig.Toe = 0.25f;
			rig.Heel = 0.12f;
			// side takes only the values -1 and 1, and each x coordinate is multiplied by it to
			// mirror the limbs. For example, the trouser prism spans x 2..5 on the right and
			// -2..-5 on the left.
			for (int side = -1; side <= 1; side += 2)
			{
				int s = side;
				VoxelGrid legRaw = body.Model(Limb(rig, side, true, true), "Trouser", 0.07f);
				VoxelDraw.Prism(legRaw, s * 2, -16, -2, s * 5, -9, 2, trouser);
				legRaw.Box(s * 3, -16, 2, s * 3, -10, 2, trouserBright);
				// A one-voxel stripe on the outer face, at x = ±6.
				legRaw.Box(s * 6, -16, -1, s * 6, -10, 0, paper);
				VoxelGrid shinRaw = body.Model(Limb(rig, side, true, false), "Trouser", 0.07f);
				VoxelDraw.Prism(shinRaw, s * 2, -22, -2, s * 5, -17, 2, trouser);
				shinRaw.Box(s * 3, -16, -1, s * 4, -16, 1, trouser);
				shinRaw.Box(s * 3, -22, 2, s * 3, -17, 2, trouserBright);
				shinRaw.Box(s * 6, -22, -1, s * 6, -17, 0, paper);
				VoxelDraw.Prism(shinRaw, s, -22, -3, s * 6, -22, 3, trouser);
				VoxelGrid footRaw = body.Model(Foot(rig, side), "Sensible Shoe", 0.07f);
				VoxelDraw.Prism(footRaw, s * 2, -24, -3, s * 5, -23, 5, crocs);
				footRaw.Box(s, -25, -3, s * 6, -25, 6, VoxelDraw.Hex(2761252));
				// After the full sole row x s..s*6 at z -3..6, the two front corner voxels are
				// erased so the toe row is shorter at its ends.
				footRaw.Erase(s, -25, 6);
				footRaw.Erase(s * 6, -25, 6);
				footRaw.Set(s * 3, -23, 5, sole);
				footRaw.Set(s * 4, -24, 5, sole);
				footRaw.Box(s * 3, -23, 1, s * 4, -23, 2, VoxelDraw.Hex(3816000));
				VoxelGrid armRaw = body.Model(Limb(rig, side, false, true), "Sleeve", 0.07f);
				VoxelDraw.Prism(armRaw, s * 6, 2, -2, s * 9, 8, 1, trouser);
				armRaw.Box(s * 9, 3, -1, s * 9, 7, -1, VoxelDraw.Shade(trouser, -2));
				VoxelGrid handRaw = body.Model(Limb(rig, side, false, false), "Sleeve", 0.07f);
				VoxelDraw.Prism(handRaw, s * 6, -3, -2, s * 9, 1, 1, trouser);
				// Drawn after the sleeve prism, onto its bottom row at y = -3.
				VoxelDraw.Prism(handRaw, s * 6, -3, -2, s * 9, -3, 1, paper);
				VoxelDraw.Prism(handRaw, s * 6, -8, -2, s * 9, -4, 2, socks);
				VoxelDraw.Prism(handRaw, s * 5, -4, -3, s * 10, -4, 2, socks);
				// Sets two columns of skin voxels, at x s*7 and s*8, on the z = -3 face for rows y
				// -7..-5.
				for (int f = -7; f <= -5; f++)
				{
					handRaw.Set(s * 7, f, -3, skin);
					handRaw.Set(s * 8, f, -3, skin);
				}
				handRaw.Box(s * 5, -6, 1, s * 5, -5, 2, socks);
				// A hand pivot is made on both sides. The left one only becomes HandL, and the
				// right one becomes HandR and carries the paddle.
				Transform handR = ModelKit.Pivot(Limb(rig, side, false, false), "Hand", new Vector3(0f, -0.30f, 0.04f));
				if (side < 0)
				{
					rig.HandL = handR;
				}
				else
				{
					rig.HandR = handR;
					// The paddle pivot gets 15 on x, and the sign pivot below gets -15 on x, the
					// opposite angle.
					Transform paddle = ModelKit.Pivot(handR, "Paddle", Vector3.zero, new Vector3(15f, 0f, 0f));
					VoxelGrid poleRaw = body.Local(paddle, "Pole", new Vector3(0f, 0f, 0f), 0.07f);
					// The full pole runs y -2..31. The next call overwrites its lower part y -2..3
					// in brim color, and one shaded voxel is added below it at y -3.
					poleRaw.Box(0, -2, 0, 0, 31, 0, skinShade);
					poleRaw.Box(0, -2, 0, 0, 3, 0, brim);
					poleRaw.Set(0, -3, 0, VoxelDraw.Shade(skinShade, -3));
					Transform signPivot = ModelKit.Pivot(paddle, "Sign", new Vector3(0f, 1.30f, 0f), new Vector3(-15f, 0f, 0f));
					TrafficSign sign = TrafficSign.Build(signPivot, 0.62f);
					Springy(signPivot, 0.6f, 3.0f, 0.30f, 0f, 0f, true, 12f);
					// Registered under "Sign" so other code can find the sign through rig.Point.
					rig.SetPoint("Sign", sign.transform);
				}
			}
			VoxelGrid pelvisRaw = body.Model(rig.Pelvis, "Hips", 0.07f);
			VoxelDraw.Prism(pelvisRaw, -5, -10, -3, 5, -7, 3, trouser);
			VoxelDraw.Prism(pelvisRaw, -6, -6, -4, 6, -6, 4, crocs);
			pelvisRaw.Box(-1, -6, 5, 1, -6, 5, brass);
			VoxelGrid torsoRaw = body.Model(rig.Chest, "Uniform", 0.07f);
			// This inner prism reaches y 9, one row above the coat prism drawn next, so that top
			// row stays visible. Below it, it shows only where the coat front is erased later.
			VoxelDraw.Prism(torsoRaw, -5, -3, -3, 5, 9, 3, goggleRim);
			VoxelDraw.Prism(torsoRaw, -4, 10, -2, 4, 10, 2, trouser);
			VoxelDraw.Prism(torsoRaw, -6, -4, -4, 6, 8, 4, coat);
			torsoRaw.Tint(-7, 0, -5, 7, 0, 5, paper);
			torsoRaw.Tint(-7, 4, -5, 7, 4, 5, paper);
			for (int s2 = -1; s2 <= 1; s2 += 2)
			{
				torsoRaw.Box(s2 * 3, -4, 5, s2 * 3, 8, 5, paper);
				// With s2 at -1 and 1, the two lines on the back face z = -5 cross each other,
				// running from (±3, 8) to (∓3, -4).
				torsoRaw.Line(new Vector3(s2 * 3, 8f, -5f), new Vector3(-s2 * 3, -4f, -5f), 0f, paper, -1f);
				torsoRaw.Box(s2 * 3, 9, -4, s2 * 3, 9, 4, paper);
				VoxelDraw.CoatFront(torsoRaw, s2 * 4, -3, s2 * 5, -2, coatSeam, false, -64, 64);
			}
			// Cuts a widening notch into the front layer z = 4. halfWidth = (y-3)/2 in integer
			// math, so rows 4..8 get half-widths 0, 1, 1, 2, 2, and each erased voxel is backed by
			// a goggleRim voxel at z = 3.
			for (int y = 4; y <= 8; y++)
			{
				int halfWidth = (y - 3) / 2;
				for (int x = -halfWidth; x <= halfWidth; x++)
				{
					torsoRaw.Erase(x, y, 4);
					torsoRaw.Set(x, y, 3, goggleRim);
				}
			}
			// Refills the center column x = 0 at z = 4 inside the notch, overriding the erase
			// there.
			torsoRaw.Box(0, 3, 4, 0, 8, 4, trouser);
			torsoRaw.Set(0, 9, 4, trouser);
			torsoRaw.Box(-2, 9, 3, -1, 9, 4, goggleRim);
			torsoRaw.Box(1, 9, 3, 2, 9, 4, goggleRim);
			torsoRaw.Box(-5, 6, 5, -4, 7, 5, hat);
			// The whistle gets its own pivot on the chest so Springy can be applied to it
			// separately from the torso grid.
			Transform whistlePivot = rig.PivotAt(rig.Chest, "Whistle", new Vector3(0f, 0.36f, 0.18f), new Vector3());
			VoxelGrid whistleRaw = body.Local(whistlePivot, "Whistle", new Vector3(0f, 0f, 0f), 0.07f);
			// The two lines start at x -1 and x 1 and meet at (0, -5, 1), forming a V down to the
			// brass piece.
			whistleRaw.Line(new Vector3(-1f, 0f, 0f), new Vector3(0f, -5f, 1f), 0f, stop, -1f);
			whistleRaw.Line(new Vector3(1f, 0f, 0f), new Vector3(0f, -5f, 1f), 0f, stop, -1f);
			whistleRaw.Box(0, -7, 1, 1, -6, 2, brass);
			whistleRaw.Set(1, -6, 3, VoxelDraw.Hex(3355448));
			Springy(whistlePivot, 2.5f, 2.6f, 0.20f, 0f, 0f, false, 40f);
			VoxelGrid neck = body.Model(rig.Neck, "Head", 0.07f);
			neck.Box(-2, 10, -1, 2, 12, 1, hair);
			neck.Ellipsoid(0f, 16f, 0f, 4.8f, 5.0f, 4.7f, hair);
			for (int s3 = -1; s3 <= 1; s3 += 2)
			{
				neck.Box(s3 * 5, 15, 0, s3 * 5, 16, 0, hairShade);
				VoxelDraw.PaintFront(neck, s3 * 2, 17, s3 * 2, 17, Black, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3, 17, s3, 17, goggle, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3 * 3, 17, s3 * 3, 17, goggle, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3, 18, s3 * 3, 18, goggle, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3 * 2, 16, s3 * 2, 16, goggleGlass, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3 * 4, 16, s3 * 4, 17, hairShade, false, -64, 64);
				VoxelDraw.PaintFront(neck, s3 * 3, 14, s3 * 3, 15, warpaint, false, -64, 64);
				VoxelDraw.CoatFront(neck, s3, 19, s3 * 3, 19, hatSand, false, -64, 64);
			}
			VoxelDraw.CoatFront(neck, 0, 17, 0, 17, goggle, false, -64, 64);
			VoxelDraw.CoatFront(neck, 0, 14, 0, 15, hairShade, false, -64, 64);
			VoxelDraw.PaintFront(neck, 0, 12, 0, 12, cheekShade, false, -64, 64);
			VoxelDraw.PaintFront(neck, -1, 12, -1, 12, cheekShade, false, -64, 64);
			VoxelDraw.PaintFront(neck, 1, 12, 1, 12, cheekShade, false, -64, 64);
			VoxelDraw.PaintFront(neck, 0, 12, 0, 12, VoxelDraw.Hex(8010298), false, -64, 64);
			// Fills a shell around the head from a distorted ellipsoid centered at y 16.4 and z
			// -0.4. The value of VoxelDraw.H times 0.9 enlarges each radius. Cells with |i| < 4
			// and k > -2 are skipped, which leaves the front middle open.
			for (int i = -7; i <= 7; i++)
			{
				for (int j = 12; j <= 20; j++)
				{
					for (int k = -7; k <= 6; k++)
					{
						if (!(Mathf.Abs(i) < 4 && k > -2))
						{
							float hemi = VoxelDraw.H(i, j, k) * 0.9f;
							float r = i / (5.4f + hemi);
							float vert = (j - 16.4f) / (5.4f + hemi * 0.5f);
							float dep = (k + 0.4f) / (5.2f + hemi);
							if (!(r * r + vert * vert + dep * dep > 1f))
							{
								// Within the ellipsoid, only cells at k ≤ 1 or at j ≥ 18 are set.
								if (k <= 1 || j >= 18)
								{
									// The color alternates along diagonals. At (0, 12, 0), 42 % 3
									// = 0 gives lip, and at (1, 12, 0), 43 % 3 gives hatSand. The
									// smallest sum, -7 + 12 - 7 + 30 = 28, keeps the operand
									// positive.
									neck.Set(i, j, k, (i + j + k + 30) % 3 == 0 ? lip : hatSand);
								}
							}
						}
					}
				}
			}
			// Three stacked cylinder bands are drawn: y 20..21, y 22..23 (wider, offset to z
			// -0.4), and y 24.
			VoxelDraw.CylY(neck, 0f, 0f, 5f, 20, 21, trouser, -1f);
			VoxelDraw.CylY(neck, 0f, -0.4f, 5.8f, 22, 23, White, -1f);
			VoxelDraw.CylY(neck, 0f, -0.4f, 5f, 24, 24, VoxelDraw.Shade(White, -1), -1f);
			neck.Box(-3, 20, 5, 3, 20, 7, crocs);
			neck.Box(-2, 19, 8, 2, 19, 8, crocs);
			neck.Box(-1, 21, 6, 1, 21, 6, hat);
			// The head anchor point sits 0.66 above the neck bone.
			rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0f, 0.66f, 0f), new Vector3());
			// Combines every grid made through body into the finished model, so it must follow all
			// drawing calls.
			body.Bake("Crossing Guard");
			return rig;
		}

		public static CharacterRig BuildExterminator(Transform m)
		{
			CharacterRig rig = m.gameObject.AddComponent<CharacterRig>();
			VoxelBody body = new VoxelBody(m, 0.04f);
			Color hazmat = VoxelDraw.Hex(10918504);
			Color hazmatShade = VoxelDraw.Shade(hazmat, -3);
			Color hazmatLight = VoxelDraw.Shade(hazmat, 2);
			Color boot = VoxelDraw.Hex(2500394);
			Color bootSole = VoxelDraw.Hex(4079684);
			Color rubber = VoxelDraw.Hex(5001804);
			Color blackRubber = VoxelDraw.Hex(2895916);
			Color visor = body.Glow(VoxelDraw.Hex(10285162));
			Color stencil = ExterminatorKit.Toxic;
			Color glow = body.Glow(VoxelDraw.Shade(ExterminatorKit.Toxic, 1));
			Color tank = VoxelDraw.Hex(14342868);
			Color tankShade = VoxelDraw.Shade(tank, -3);
			Color tankLight = VoxelDraw.Hex(14169386);
			Color tankLightShd = VoxelDraw.Shade(tankLight, -3);
			Color ironTip = VoxelDraw.Hex(10791602);
			Color gooFresh = VoxelDraw.Hex(5138974);
			Color gooDark = VoxelDraw.Hex(2767378);
			Color skin = VoxelDraw.Hex(14987404);
			Color goggle = VoxelDraw.Hex(5914154);
			Color goggleFoam = body.Glow(VoxelDraw.Hex(13172554));
			// Same skeleton call as the crossing guard with different measurements, again before
			// any bone is read.
			rig.BuildSkeleton(m, -0.26f, 0.15f, -0.34f, 0.29f, 0.27f, -0.10f, 0.48f, 0.33f, 0.36f, 0.26f);
			rig.Toe = 0.27f;
			rig.Heel = 0.12f;
			for (int side = -1; side <= 1; side += 2)
			{
				int s = side;
				VoxelGrid thighRaw = body.Model(Limb(rig, side, true, true), "Thigh", 0.07f);
				VoxelDraw.Prism(thighRaw, s * 2, -15, -2, s * 6, -8, 2, hazmat);
				thighRaw.Box(s * 6, -15, 0, s * 6, -9, 0, hazmatShade);
				VoxelDraw.CoatFront(thighRaw, s * 3, -13, s * 5, -11, hazmatShade, false, -64, 64);
				// The int argument is 1 + side, which is 0 on the left and 2 on the right, so the
				// two thigh splats get different values.
				VoxelDraw.Splat(thighRaw, s * 4, -10, 0.7f, gooFresh, 1 + side, false);
				VoxelGrid calfRaw = body.Model(Limb(rig, side, true, false), "Shin", 0.07f);
				VoxelDraw.Prism(calfRaw, s * 2, -22, -2, s * 6, -16, 2, hazmat);
				calfRaw.Box(s * 3, -15, -1, s * 5, -15, 1, hazmat);
				VoxelDraw.Prism(calfRaw, s, -22, -3, s * 7, -20, 3, boot);
				calfRaw.Box(s, -20, -3, s * 7, -20, 3, bootSole);
				VoxelGrid footRaw = body.Model(Foot(rig, side), "Boot", 0.07f);
				VoxelDraw.Prism(footRaw, s, -24, -3, s * 7, -23, 6, boot);
				footRaw.Box(s, -25, -3, s * 7, -25, 6, VoxelDraw.Hex(1315862));
				footRaw.Erase(s, -25, 6);
				footRaw.Erase(s * 7, -25, 6);
				footRaw.Box(s * 2, -23, 6, s * 6, -23, 6, bootSole);
				VoxelGrid armRaw = body.Model(Limb(rig, side, false, true), "Sleeve", 0.07f);
				VoxelDraw.Prism(armRaw, s * 7, 3, -2, s * 10, 9, 2, hazmat);
				armRaw.Box(s * 10, 4, 0, s * 10, 8, 0, hazmatShade);
				if (side < 0)
				{
					// The x range here is fixed at -10..-8 and is not multiplied by s, so this
					// patch exists only on the left arm.
					VoxelDraw.CoatFront(armRaw, -10, 6, -8, 7, tankLight, false, -64, 64);
				}
				VoxelGrid handRaw = body.Model(Limb(rig, side, false, false), "Sleeve", 0.07f);
				VoxelDraw.Prism(handRaw, s * 7, -2, -2, s * 10, 2, 2, hazmat);
				VoxelDraw.Prism(handRaw, s * 6, -3, -3, s * 11, -2, 3, boot);
				VoxelDraw.Prism(handRaw, s * 7, -8, -2, s * 10, -4, 2, boot);
				handRaw.Box(s * 6, -6, 1, s * 6, -5, 2, boot);
				handRaw.Box(s * 7, -9, 0, s * 10, -9, 2, bootSole);
				Transform handHook = ModelKit.Pivot(Limb(rig, side, false, false), "Hand", new Vector3(0f, -0.30f, 0.04f));
				if (side < 0)
				{
					rig.HandL = handHook;
					// The left pass ends here after storing HandL, so the wand and its points are
					// built only for the right hand.
					continue;
				}
				rig.HandR = handHook;
				// The wand hangs from the forearm limb on its own pivot, beside the Hand pivot
				// rather than under it.
				Transform wand = ModelKit.Pivot(Limb(rig, side, false, false), "Wand", new Vector3(0f, -0.29f, 0.07f));
				VoxelGrid wandRaw = body.Local(wand, "Wand", new Vector3(0f, 0f, 0f), 0.07f);
				wandRaw.Box(0, -15, 0, 0, -1, 0, ironTip);
				wandRaw.Box(-1, -2, 1, 1, 1, 2, stencil);
				wandRaw.Box(0, -3, 2, 0, -3, 3, boot);
				wandRaw.Box(-1, -17, -1, 1, -16, 1, boot);
				wandRaw.Set(0, -18, 0, VoxelDraw.Hex(1315862));
				wandRaw.Box(0, -9, -1, 0, -8, 1, bootSole);
				// Nozzle Tip sits 0.7 down the wand, and Hose End sits near the wand's top. The
				// "Wand" point is read later by Cable.Make.
				rig.SetPoint("Nozzle", ModelKit.Pivot(wand, "Nozzle Tip", new Vector3(0f, -0.7f, 0f)));
				rig.SetPoint("Wand", ModelKit.Pivot(wand, "Hose End", new Vector3(0f, 0.02f, -0.03f)));
			}
			VoxelGrid pelvisRaw = body.Model(rig.Pelvis, "Hips", 0.07f);
			VoxelDraw.Prism(pelvisRaw, -5, -9, -3, 5, -6, 3, hazmat);
			VoxelDraw.Prism(pelvisRaw, -6, -5, -4, 6, -5, 4, boot);
			pelvisRaw.Box(-1, -5, 5, 1, -5, 5, ironTip);
			// Leaves a shaded block at x 3..4 on the front of the hips.
			pelvisRaw.BoxM(3, -8, 4, 4, -6, 5, hazmatShade);
			// Mirrored canisters at x = ±5.5 and z 3.5. Each has a stencil band over y -9..-6, a
			// white ring at y -8, and a narrow cap at y -5.
			for (int f = -1; f <= 1; f += 2)
			{
				VoxelDraw.CylY(pelvisRaw, f * 5.5f, 3.5f, 1.2f, -9, -6, stencil, -1f);
				VoxelDraw.CylY(pelvisRaw, f * 5.5f, 3.5f, 1.2f, -8, -8, White, -1f);
				VoxelDraw.CylY(pelvisRaw, f * 5.5f, 3.5f, 0.6f, -5, -5, VoxelDraw.Hex(3355446), -1f);
			}
			VoxelGrid torsoRaw = body.Model(rig.Chest, "Coveralls", 0.07f);
			VoxelDraw.Prism(torsoRaw, -6, -3, -4, 6, 10, 3, hazmat);
			VoxelDraw.Prism(torsoRaw, -4, 11, -3, 4, 11, 2, hazmatShade);
			torsoRaw.Box(0, -3, 4, 0, 9, 4, ironTip);
			VoxelDraw.CoatFront(torsoRaw, 2, 6, 5, 8, tankLight, false, -64, 64);
			// Five black voxels are set on the z = 5 face over the tankLight patch drawn just
			// above.
			torsoRaw.Set(3, 7, 5, Black);
			torsoRaw.Set(4, 7, 5, Black);
			torsoRaw.Set(3, 8, 5, Black);
			torsoRaw.Set(4, 6, 5, Black);
			torsoRaw.Set(2, 7, 5, Black);
			VoxelDraw.CoatFront(torsoRaw, -5, 7, -2, 7, White, false, -64, 64);
			torsoRaw.Set(-4, 7, 5, VoxelDraw.Hex(2771594));
			torsoRaw.Set(-3, 7, 5, VoxelDraw.Hex(2771594));
			for (int s2 = -1; s2 <= 1; s2 += 2)
			{
				torsoRaw.Box(s2 * 4, -2, 4, s2 * 4, 10, 4, boot);
				torsoRaw.Box(s2 * 4, 11, -4, s2 * 4, 11, 3, boot);
				torsoRaw.Set(s2 * 4, 4, 5, ironTip);
			}
			// The three splats use distinct int arguments, 3, 4 and 5, and two colors.
			VoxelDraw.Splat(torsoRaw, -3, 1, 1f, gooFresh, 3, false);
			VoxelDraw.Splat(torsoRaw, 4, -1, 0.6f, gooDark, 4, false);
			VoxelDraw.Splat(torsoRaw, 1, 4, 0.5f, gooFresh, 5, false);
			VoxelDraw.Speckle(torsoRaw, -6, -3, -4, 6, 10, 3, hazmatLight, 0.05f, 6);
			// The tank pivot sits behind the chest at z -0.32, so the tank moves with the chest.
			Transform tankRoot = rig.PivotAt(rig.Chest, "Tank", new Vector3(0f, 0.2f, -0.32f), new Vector3());
			VoxelGrid tankRaw = body.Local(tankRoot, "Tank", new Vector3(0f, 0f, 0f), 0.07f);
			// The cylinder spans y -4..4. Ellipsoids of the same 4.2 radius centered at y ±4 round
			// both ends, with the bottom one in the darker shade.
			VoxelDraw.CylY(tankRaw, 0f, 0f, 4.2f, -4, 4, tank, -1f);
			tankRaw.Ellipsoid(0f, 4f, 0f, 4.2f, 2f, 4.2f, tank);
			tankRaw.Ellipsoid(0f, -4f, 0f, 4.2f, 2f, 4.2f, tankShade);
			// A glowing panel on the back face z = -5, with white and black voxels on the layer
			// just outside it at z = -6.
			tankRaw.Box(-2, -2, -5, 2, 2, -5, glow);
			tankRaw.Box(-1, 0, -6, 1, 1, -6, White);
			tankRaw.Set(0, -1, -6, White);
			tankRaw.Set(-1, 1, -6, Black);
			tankRaw.Set(1, 1, -6, Black);
			tankRaw.Box(-1, 6, 0, 1, 6, 0, boot);
			tankRaw.Box(0, 7, -2, 0, 7, 2, boot);
			VoxelDraw.CylZ(tankRaw, 0f, 4.5f, 1.9f, -5, -5, boot, -1f);
			VoxelDraw.CylZ(tankRaw, 0f, 4.5f, 1.3f, -5, -5, White, -1f);
			// The needle is a two-voxel grid on its own pivot so Springy can move it independently
			// of the tank.
			Transform needle = ModelKit.Pivot(tankRoot, "Needle", new Vector3(0f, 0.18f, -0.24f));
			VoxelGrid needleRaw = body.Local(needle, "Needle", new Vector3(0f, 0f, 0f), 0.07f);
			needleRaw.Set(0, 0, 0, VoxelDraw.Hex(2236962));
			needleRaw.Set(0, 1, 0, tankLight);
			Springy(needle, 6f, 4f, 0.10f, 0f, 0f, true, 70f);
			// The valve pivot is offset 0.12 to the side and 0.2 down from the tank center. It is
			// the start of the hose cable.
			Transform hoseOut = ModelKit.Pivot(tankRoot, "Hose Out", new Vector3(0.12f, -0.2f, 0f));
			VoxelGrid hoseRaw = body.Local(hoseOut, "Valve", new Vector3(0f, 0f, 0f), 0.07f);
			hoseRaw.Box(0, -1, 0, 1, 0, 1, bootSole);
			// The cable runs from the valve to the "Wand" point registered in the side loop and is
			// parented to the rig transform.
			Cable.Make(rig.transform, hoseOut, rig.Point("Wand"), new Color(0.20f, 0.22f, 0.20f), 0.05f, 0.35f);
			VoxelGrid neckRaw = body.Model(rig.Neck, "Head", 0.07f);
			neckRaw.Box(-1, 11, -1, 1, 13, 1, skin);
			neckRaw.Ellipsoid(0f, 16.5f, 0f, 4.8f, 4.9f, 4.7f, skin);
			// A second ellipsoid is shifted forward by 1.2 and down by 1 over the skin head,
			// covering its front in rubber.
			neckRaw.Ellipsoid(0f, 15.5f, 1.2f, 4.7f, 4f, 4.2f, rubber);
			for (int s3 = -1; s3 <= 1; s3 += 2)
			{
				VoxelDraw.CylZ(neckRaw, s3 * 2, 17f, 1.4f, 4, 5, blackRubber, -1f);
				VoxelDraw.CylZ(neckRaw, s3 * 2, 17f, 0.8f, 5, 6, visor, -1f);
				neckRaw.Line(new Vector3(s3 * 3, 14f, 4f), new Vector3(s3 * 5, 13f, 6f), 1.4f, stencil, -1f);
				neckRaw.Set(s3 * 5, 13, 7, VoxelDraw.Shade(stencil, -3));
				neckRaw.Set(s3 * 6, 13, 7, VoxelDraw.Shade(stencil, -3));
				neckRaw.Box(s3 * 5, 17, -4, s3 * 5, 17, 0, blackRubber);
				neckRaw.Box(s3 * 5, 16, 0, s3 * 5, 16, 0, skin);
			}
			VoxelDraw.CylZ(neckRaw, 0f, 13.5f, 1.3f, 5, 6, blackRubber, -1f);
			neckRaw.Box(-1, 13, 7, 1, 13, 7, boot);
			neckRaw.Set(0, 14, 7, boot);
			neckRaw.Box(-4, 17, -5, 4, 17, -5, blackRubber);
			neckRaw.Box(-4, 14, -5, 4, 18, -5, goggle);
			// Builds a dome from an ellipsoid centered at y 18.6. Only rows j 19..23 are visited,
			// so only its upper part is drawn. Cells on the center lines i = 0 or k = 0 above j =
			// 20 are shaded. For example, at (0, 22, 0), (3.4/4.5)² ≈ 0.57 ≤ 1, so that cell gets
			// tankLightShd.
			for (int i = -6; i <= 6; i++)
			{
				for (int j = 19; j <= 23; j++)
				{
					for (int k = -6; k <= 6; k++)
					{
						float r = i / 5.3f;
						float vert = (j - 18.6f) / 4.5f;
						float dep = k / 5.2f;
						if (r * r + vert * vert + dep * dep <= 1f)
						{
							neckRaw.Set(i, j, k, (i == 0 || k == 0) && j > 20 ? tankLightShd : tankLight);
						}
					}
				}
			}
			// The front brim at z 5..8 has its two outer front corners erased, and a shaded
			// underside row is added at y 18.
			neckRaw.Box(-4, 19, 5, 4, 19, 8, tankLight);
			neckRaw.Erase(-4, 19, 8);
			neckRaw.Erase(4, 19, 8);
			neckRaw.Box(-4, 18, 6, 4, 18, 8, tankLightShd);
			neckRaw.Set(0, 23, 0, tankLightShd);
			VoxelDraw.CoatFront(neckRaw, -1, 20, 1, 21, White, false, -64, 64);
			neckRaw.Set(0, 21, 6, Black);
			neckRaw.Set(0, 20, 6, Black);
			for (int side2 = -1; side2 <= 1; side2 += 2)
			{
				// The two antennas sit at x = ±0.09 and use z rotations of opposite sign, so they
				// mirror each other.
				Transform ant = rig.PivotAt(rig.Neck, "Joke Antenna", new Vector3(side2 * 0.09f, 0.92f, 0f), new Vector3(0f, 0f, side2 * -20f));
				VoxelGrid antRaw = body.Local(ant, "Antenna", new Vector3(0f, 0f, 0f), 0.07f);
				antRaw.Box(0, 0, 0, 0, 4, 0, boot);
				antRaw.Ellipsoid(0f, 5.5f, 0f, 1.1f, 1.1f, 1.1f, goggleFoam);
				Springy(ant, 4f, 3f, 0.12f, 0f, 0f, true, 50f);
			}
			// The head anchor point sits 0.68 above the neck bone, slightly higher than the
			// crossing guard's 0.66.
			rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0f, 0.68f, 0f), new Vector3());
			// Bakes all grids, including the props, antennas and needle, after the cable and every
			// pivot exist.
			body.Bake("Exterminator");
			return rig;
		}
	}
}
