/*
 * Builds a voxel night fisherman on a new CharacterRig attached to m and returns that rig. The
 * skeleton is laid out first, and a mirrored loop then draws each leg and arm. After that, models
 * are drawn onto the pelvis, the chest and the neck. Hanging parts (the hook, lantern, creel
 * catch, coat tails, hat flap and beard) sit on their own pivots, which are handed to Springy.
 * Named points such as RodTip and Pipe are registered on the rig, and the single VoxelBody is
 * baked last, after every grid has been drawn into it.
 */
using UnityEngine;

namespace BrateNo {
public static partial class CharacterModels {
	// The night fisherman: sou'wester flap, long slicker, a pipe in the teeth, high
	// waders, a lantern and a creel on his hips, and a rod with a dangling hook.
	public static CharacterRig BuildNightFisherman(Transform m) {
		CharacterRig rig = m.gameObject.AddComponent<CharacterRig>();
		// Every grid below is made through this one body, so the Bake call at the end covers all
		// of them.
		VoxelBody body = new VoxelBody(m, 0.04f);
		Color gear = NightFishermanKit.Slicker;
		Color gearDark = VoxelDraw.Shade(gear, -3);
		Color boot = VoxelDraw.Hex(0x55613e);
		Color bootDark = VoxelDraw.Shade(boot, -3);
		Color damp = VoxelDraw.Hex(0x2c3028);
		Color band = VoxelDraw.Hex(0x444a3e);
		Color hair = VoxelDraw.Hex(0xd2d2ce);
		Color hairDark = VoxelDraw.Hex(0xa6a6a2);
		Color skin = VoxelDraw.Hex(0xd99c78);
		Color skinLight = VoxelDraw.Shade(skin, -2);
		Color grip = VoxelDraw.Hex(0xc89a62);
		Color rodDark = VoxelDraw.Hex(0x3a3c44);
		Color steel = VoxelDraw.Hex(0xb8bec6);
		Color creel = VoxelDraw.Hex(0xbe9454);
		Color creelDark = VoxelDraw.Shade(creel, -3);
		Color iron = VoxelDraw.Hex(0x2a2a2c);

		// Only these three colors go through body.Glow. glass is reused for both the hook bait and
		// the creel's catch.
		Color flame = body.Glow(VoxelDraw.Hex(0xffc45a));
		Color glass = body.Glow(NightFishermanKit.Teal);
		Color bowlBurn = body.Glow(VoxelDraw.Hex(0xff6a1a));
		Color bowlRim = VoxelDraw.Hex(0x5a3418);
		Color button = VoxelDraw.Hex(0x6a4426);
		Color amber = VoxelDraw.Hex(0xd8c8a0);
		Color leather = VoxelDraw.Hex(0x4a3020);
		Color brass = VoxelDraw.Hex(0xd0a848);
		Color lure = VoxelDraw.Hex(0x2e4e8a);

		rig.BuildSkeleton(m, -0.30f, 0.16f, -0.38f, 0.27f, 0.25f,
			-0.14f, 0.48f, 0.36f, 0.34f, 0.26f);
		rig.Toe = 0.27f;
		rig.Heel = 0.13f;

		// s takes only the values -1 and 1. Multiplying x by side mirrors each part, and side < 0
		// is the left, as the HandL assignment below shows.
		for (int s = -1; s <= 1; s += 2) {
			int side = s;
			VoxelGrid shin = body.Model(Limb(rig, side, true, true), "Wader", 0.07f);
			VoxelDraw.Prism(shin, side * 2, -16, -3, side * 6, -9, 2, boot);
			shin.Box(side * 6, -16, 0, side * 6, -10, 0, bootDark);
			// Only the left boot gets the strap and stud.
			if (side < 0) {
				VoxelDraw.CoatFront(shin, -5, -16, -3, -15, iron, false);  // buckle strap
				shin.Set(-4, -15, 4, VoxelDraw.Hex(0x555555));
			}

			VoxelGrid knee = body.Model(Limb(rig, side, true, false), "Wader", 0.07f);
			VoxelDraw.Prism(knee, side * 2, -22, -3, side * 6, -17, 2, boot);
			knee.Box(side * 3, -16, -2, side * 5, -16, 1, boot);   // cuff
			VoxelDraw.Prism(knee, side * 1, -22, -4, side * 7, -20, 3, damp);
			knee.Box(side * 1, -20, -4, side * 7, -20, 3, band);

			VoxelGrid foot = body.Model(Foot(rig, side), "Boot", 0.07f);
			VoxelDraw.Prism(foot, side * 1, -24, -3, side * 7, -23, 6, damp);
			foot.Box(side * 1, -25, -3, side * 7, -25, 6, VoxelDraw.Hex(0x18191a));
			// Erasing the two front corners of the sole (z = 6, x = side*1 and side*7) rounds the
			// toe.
			foot.Erase(side * 1, -25, 6);
			foot.Erase(side * 7, -25, 6);
			// The last argument is 2 + side, which is 1 on the left and 3 on the right, so the two
			// boots get different values.
			VoxelDraw.Speckle(foot, side * 1, -25, -3, side * 7, -23, 6, VoxelDraw.Hex(0xc8c8b8),
				0.06f, 2 + side);

			VoxelGrid arm = body.Model(Limb(rig, side, false, true), "Slicker Sleeve", 0.07f);
			VoxelDraw.Prism(arm, side * 7, 2, -2, side * 11, 8, 2, gear);
			arm.Box(side * 11, 3, 0, side * 11, 7, 0, gearDark);

			VoxelGrid hold = body.Model(Limb(rig, side, false, false), "Slicker Sleeve", 0.07f);
			VoxelDraw.Prism(hold, side * 7, -2, -2, side * 11, 1, 2, gear);
			VoxelDraw.Prism(hold, side * 6, -3, -3, side * 12, -3, 3, gearDark);
			VoxelDraw.Prism(hold, side * 8, -7, -2, side * 10, -4, 2, skin);
			hold.Box(side * 8, -6, 3, side * 10, -6, 3, skinLight);
			hold.Box(side * 7, -6, 1, side * 7, -5, 2, skin);             // thumb back out of the grip
			if (side < 0) {
				// Only the left hand holds these lure voxels, all in the x = -11 column below the
				// fist.
				hold.Set(-11, -5, 0, lure);
				hold.Set(-11, -6, 0, lure);
				hold.Set(-11, -4, -1, lure);
				hold.Set(-11, -4, 1, lure);
				hold.Set(-11, -7, -1, lure);
				hold.Set(-11, -7, 1, lure);
				hold.Box(-11, -7, -1, -11, -7, 1, lure);
			}
			Transform handPivot = ModelKit.Pivot(Limb(rig, side, false, false), "Hand",
				new Vector3(0.0f, -0.30f, 0.04f), Vector3.zero);
			// The left pivot is stored as HandL. The right one becomes HandR, and the whole rod
			// and hook assembly is built only on that side.
			if (side < 0)
				rig.HandL = handPivot;
			else {
				rig.HandR = handPivot;

				// The rod leans 55 degrees about X from the hand. Everything under rodPivot
				// inherits that tilt.
				Transform rodPivot = ModelKit.Pivot(handPivot, "Rod", Vector3.zero, new Vector3(55.0f, 0, 0));
				VoxelGrid rod = body.Local(rodPivot, "Rod", Vector3.zero, 0.07f);
				// The grip runs from y -2 to 9, and the dark blank from 10 to 38 with a red wrap
				// at 10 and 11. The loop places guides at y 16, 22, 28 and 34, since 40 passes 36.
				rod.Box(0, -2, 0, 0, 9, 0, grip);
				rod.Box(-1, -2, 0, 1, -2, 0, VoxelDraw.Shade(grip, -3));
				rod.Box(0, 10, 0, 0, 38, 0, rodDark);
				rod.Box(0, 10, 0, 0, 11, 0, VoxelDraw.Hex(0xb02424));
				for (int i = 16; i <= 36; i += 6)
					rod.Set(0, i, 1, steel);
				VoxelDraw.CylX(rod, 2.0f, 0f, 1.6f, 1, 2, steel, -1f);
				rod.Set(3, 2, 1, VoxelDraw.Hex(0x222222));
				rod.Set(3, 3, 1, VoxelDraw.Hex(0x222222));
				// The tip pivot is registered as "RodTip" so other code can find the end of the
				// line.
				Transform rodTip = ModelKit.Pivot(rodPivot, "Rod Tip", new Vector3(0, 1.55f, 0), Vector3.zero);
				rig.SetPoint("RodTip", rodTip);

				// The -55 degrees cancels the rod's +55 about the same axis, so the dangle starts
				// in the hand's orientation. hookEnd hangs 0.45 below the tip along it.
				Transform hookDangle = ModelKit.Pivot(rodTip, "Dangle", Vector3.zero, new Vector3(-55.0f, 0, 0));
				Transform hookEnd = ModelKit.Pivot(hookDangle, "Hook End", new Vector3(0, -0.45f, 0), Vector3.zero);
				VoxelGrid hookModel = body.Local(hookEnd, "Hook", Vector3.zero, 0.07f);
				hookModel.Box(0, -3, 0, 0, -1, 0, steel);
				hookModel.Set(1, -3, 0, steel);
				hookModel.Set(1, -2, 0, steel);
				hookModel.Ellipsoid(0f, 1f, 0f, 1.0f, 1.4f, 1.0f, glass);
				Springy(hookDangle, 3.0f, 1.5f, 0.2f, 0, 0, false, 70.0f);
				// The cable joins rodTip and hookEnd, the two transforms on either side of the
				// sprung dangle.
				Cable.Make(rig.transform, rodTip, hookEnd, new Color(0.85f, 0.95f, 0.95f), 0.012f, 0.02f);
			}
		}

		VoxelGrid seat = body.Model(rig.Pelvis, "Wader Seat", 0.07f);
		VoxelDraw.Prism(seat, -6, -11, -4, 6, -7, 4, boot);
		VoxelDraw.Prism(seat, -7, -6, -5, 7, -6, 5, leather);
		seat.Box(-1, -6, 6, 1, -6, 6, brass);

		Transform lampPivot = rig.PivotAt(rig.Pelvis, "Lantern", new Vector3(-0.30f, -0.22f, 0.08f), Vector3.zero);
		VoxelGrid lanternModel = body.Local(lampPivot, "Lantern", Vector3.zero, 0.07f);
		// The lantern has a handle at y -1 to 0, a cap at -2, a 3x4x3 glowing block at -6 to -3
		// and a base at -7.
		lanternModel.Box(0, -1, 0, 0, 0, 0, iron);
		lanternModel.Box(-1, -2, -1, 1, -2, 1, iron);
		lanternModel.Box(-1, -6, -1, 1, -3, 1, flame);
		// The four posts overwrite the glowing block's corner columns with iron, which leaves a
		// glowing cross in each layer.
		for (int a = -1; a <= 1; a += 2)
			for (int b = -1; b <= 1; b += 2)
				lanternModel.Box(a, -6, b, a, -3, b, iron);
		lanternModel.Box(-1, -7, -1, 1, -7, 1, iron);
		Springy(lampPivot, 2.0f, 1.6f, 0.25f, 0, 0, false, 40.0f);

		Transform creelPivot = rig.PivotAt(rig.Pelvis, "Creel", new Vector3(0.32f, -0.30f, -0.05f), Vector3.zero);
		VoxelGrid creelModel = body.Local(creelPivot, "Creel", Vector3.zero, 0.07f);
		VoxelDraw.Prism(creelModel, -2, -3, -4, 2, 2, 4, creel);
		// The pattern tints the x run from -2 to 2 wherever y + z is even. The & 1 parity test
		// also holds for negative sums: -3 & 1 is 1, so that cell stays plain, while -6 is tinted.
		for (int y = -3; y <= 2; y++)
			for (int z = -4; z <= 4; z++)
				if (((y + z) & 1) == 0)
					creelModel.Tint(-2, y, z, 2, y, z, creelDark);
		// The lid covers only z -4 to 1 at y 3 and leaves the front cells from z 2 to 4 open. The
		// catch pivot is set just above and in front of the creel.
		creelModel.Box(-2, 3, -4, 2, 3, 1, creelDark);
		creelModel.Box(-2, 3, -4, -2, 3, -4, leather);
		creelModel.Set(2, 1, 0, brass);
		Transform catch_ = ModelKit.Pivot(creelPivot, "Catch", new Vector3(0, 0.10f, 0.10f), Vector3.zero);
		VoxelGrid fishGrid = body.Local(catch_, "Something", Vector3.zero, 0.07f);
		fishGrid.Ellipsoid(0f, 2.0f, 0f, 1.2f, 2.4f, 1.0f, glass);
		fishGrid.Box(1, 3, 1, 1, 3, 1, White); fishGrid.Set(1, 3, 2, Black);
		fishGrid.Line(new Vector3(0, 3, -1), new Vector3(0, 5, -2), 0f, VoxelDraw.Shade(NightFishermanKit.Teal, -3), -1f);
		Springy(catch_, 3.0f, 3.0f, 0.15f, 0, 8.0f, true, 40.0f);

		VoxelGrid chest = body.Model(rig.Chest, "Slicker", 0.07f);
		VoxelDraw.Prism(chest, -8, -4, -5, 8, 10, 5, gear);
		VoxelDraw.Prism(chest, -6, 11, -4, 6, 11, 4, gear);
		// A bib in the boot color lies on the slicker's front face at z 5, with a darker top row
		// at y 8.
		chest.Box(-3, -4, 5, 3, 8, 5, boot);
		chest.Box(-3, 8, 5, 3, 8, 5, bootDark);

		for (int side = -1; side <= 1; side += 2) {
			chest.Box(side * 4, -4, 6, side * 4, 9, 6, gearDark);   // buttoning fly
			// y takes the values -1, 3 and 7, so each side gets three buttons with an amber voxel
			// beside each.
			for (int y = -1; y <= 7; y += 4) {
				chest.Set(side * 4, y, 7, button);
				chest.Set(side * 3, y, 6, amber);
			}
			VoxelDraw.CoatFront(chest, side * 5, -3, side * 7, 0, VoxelDraw.Shade(gear, -1), false);
			VoxelDraw.CoatFront(chest, side * 5, 0, side * 7, 0, gearDark, false);  // vest lapel
			chest.Box(side * 8, -4, 0, side * 8, 10, 0, gearDark);  // side seam
			chest.Box(side * 2, 9, 4, side * 2, 10, 5, boot);  // upper-chest pocket
		}
		chest.Box(-8, 8, -5, 8, 8, -5, gearDark);
		VoxelDraw.CylY(chest, 0f, 0f, 4.4f, 12, 13, gear, 2.6f);
		VoxelDraw.Speckle(chest, -8, -4, -5, 8, 11, 5, VoxelDraw.Shade(gear, 1), 0.06f, 4);

		// Coat tails on their own pivot so they sway as he moves.
		Transform tailsPivot = rig.PivotAt(rig.Chest, "Coat Tails", new Vector3(0, -0.10f, 0f), Vector3.zero);
		VoxelGrid tailsModel = body.Model(tailsPivot, "Coat Tails", 0.07f);
		// Each row is a hollow elliptical ring whose radii grow downward. At y = -5, frac is 0,
		// giving a = 8.2 and b = 5.4. At y = -13, frac is 1, giving 8.8 and 6.2. The x range of -9
		// to 9 covers the widest ring, and only cells with r between 0.6 and 1 are set.
		for (int y = -13; y <= -5; y++) {
			float frac = (-5 - y) / 8.0f;
			float a = Mathf.Lerp(8.2f, 8.8f, frac), b = Mathf.Lerp(5.4f, 6.2f, frac);
			for (int x = -9; x <= 9; x++)
			for (int z = -7; z <= 7; z++) {
				float r = (x * x) / (a * a) + (z * z) / (b * b);
				if (r > 1f || r < 0.6f)
					continue;
				if (z > 2 && Mathf.Abs(x) <= 3)
					continue;      // leave the front open
				// The bottom row at y = -13 is drawn dark as a hem.
				tailsModel.Set(x, y, z, y == -13 ? gearDark : gear);
			}
		}
		Springy(tailsPivot, 1.2f, 2.2f, 0.30f, 1.5f, 0, false, 18f);

		// This grid, hung on rig.Neck, holds the neck, head, face, pipe and hat.
		VoxelGrid necklace = body.Model(rig.Neck, "Head", 0.07f);
		necklace.Box(-2, 11, -2, 2, 13, 2, skin);
		necklace.Ellipsoid(0f, 17.0f, 0f, 4.8f, 5.0f, 4.8f, skin);
		for (int side = -1; side <= 1; side += 2) {
			necklace.Box(side * 5, 16, 0, side * 5, 17, 0, skinLight);
			// The eyes are single black voxels painted at x ±2 and y 18.
			VoxelDraw.PaintFront(necklace, side * 2, 18, side * 2, 18, Black, false);
			VoxelDraw.PaintFront(necklace, side * 3, 18, side * 3, 18, skinLight, false);
			VoxelDraw.PaintFront(necklace, side * 4, 19, side * 4, 19, skinLight, false);
			VoxelDraw.PaintFront(necklace, side * 3, 16, side * 3, 16, VoxelDraw.Hex(0xe07a66), false);
			VoxelDraw.CoatFront(necklace, side * 1, 19, side * 3, 19, hair, false);   // brow
			necklace.Line(new Vector3(side * 5, 20, 1), new Vector3(side * 4, 14, 2), 0f, VoxelDraw.Hex(0x3a3a2e), -1f);  // sideburn
		}
		necklace.Tint(-2, 20, 3, 2, 20, 5, skinLight);
		VoxelDraw.CoatFront(necklace, 0, 16, 0, 17, VoxelDraw.Hex(0xd8705e), false);   // nose
		VoxelDraw.CoatFront(necklace, 0, 16, 0, 16, VoxelDraw.Hex(0xe07e6a), false);
		// The stem runs from the mouth to a 2x2x2 bowl whose two top voxels glow.
		necklace.Line(new Vector3(1, 14, 6), new Vector3(3, 15, 7), 0, bowlRim, -1f);  // pipe into the mouth
		necklace.Box(3, 15, 7, 4, 16, 8, bowlRim);
		necklace.Set(3, 16, 7, bowlBurn);
		necklace.Set(4, 16, 8, bowlBurn);

		rig.SetPoint("Pipe", rig.PivotAt(rig.Neck, "Smoke",
			new Vector3(0.14f, 0.72f, 0.32f), Vector3.zero));

		// Here the loop variable z is the vertical coordinate (20 to 24) and y is the depth
		// coordinate, as Set(x, z, y) shows. Since b never goes below 0, only the top half of the
		// ellipsoid is filled: a crown with radius 5.2 across and in depth and 3.6 in height.
		for (int x = -6; x <= 6; x++)
		for (int z = 20; z <= 24; z++)
		for (int y = -6; y <= 6; y++) {
			float a = x / 5.2f, b = (z - 20f) / 3.6f, c = (y + 0.3f) / 5.2f;
			if (a * a + b * b + c * c <= 1f)
				necklace.Set(x, z, y, gear);
		}
		// The brim lies in the single layer at height 20 and again uses y as depth. Its ellipse
		// has squared radii of 42 and 49 and is shifted 0.5 forward. The outer band where r > 0.7
		// is dark: at x = 0 and y = 7, r is 56.25/49 ≈ 1.15 and is skipped, while at y = 6, r is
		// 30.25/49 ≈ 0.62 and is drawn in the base color.
		for (int x = -7; x <= 7; x++)
		for (int y = -7; y <= 8; y++) {
			float r = x * x / 42f + (y - 0.5f) * (y - 0.5f) / 49f;
			if (r <= 1f)
				necklace.Set(x, 20, y, r > 0.7f ? gearDark : gear);
		}
		necklace.Set(-3, 22, 4, VoxelDraw.Hex(0xd23030));
		necklace.Set(-2, 22, 5, VoxelDraw.Hex(0x3070e0));
		necklace.Set(3, 23, 3, VoxelDraw.Hex(0x40b050));
		necklace.Set(-3, 23, 4, amber);

		rig.Head = rig.PivotAt(rig.Neck, "Head Point", new Vector3(0, 0.70f, 0f), Vector3.zero);
		Transform hatFlap = rig.PivotAt(rig.Neck, "Hat Flap",
			new Vector3(0f, 0.82f, -0.26f), new Vector3(20f, 0, 0));
		VoxelGrid hatFlapModel = body.Local(hatFlap, "Back Flap", Vector3.zero, 0.07f);
		hatFlapModel.Box(-5, -4, 0, 5, -1, 0, gear);
		hatFlapModel.Box(-5, -4, 0, 5, -4, 0, gearDark);
		Springy(hatFlap, 2.0f, 2.2f, 0.25f, 3, 5f, false, 40f);

		Transform beard = rig.PivotAt(rig.Neck, "Beard", new Vector3(0f, 0.62f, 0.12f), Vector3.zero);
		VoxelGrid beardModel = body.Model(beard, "Beard", 0.07f);
		// The half-width goes from 5 at the top to 2 at the bottom with a squared falloff. At y =
		// 15, f is 0 and half is 5. At y = 11, f² is 0.25 and lerp gives 4.25, which rounds to 4.
		// At y = 7, half is 2. Rows above 11 reach one voxel further forward.
		for (int y = 7; y <= 15; y++) {
			float f = (15 - y) / 8.0f;
			int half = Mathf.RoundToInt(Mathf.Lerp(5.0f, 2.0f, f * f));
			int fwd = y > 11 ? 3 : 2;
			for (int x = -half; x <= half; x++)
			for (int z = 3; z <= 3 + fwd; z++)
				beardModel.Set(x, y, z, ((x + y * 2 + z + 40) & 3) == 0 ? hairDark : hair);
		}
		beardModel.Box(-3, 15, 6, 3, 15, 7, hair);
		beardModel.Set(-4, 14, 6, hair);
		beardModel.Set(4, 14, 6, hair);
		beardModel.Box(-1, 14, 7, 1, 14, 7, hairDark);
		Springy(beard, 1.4f, 2.4f, 0.30f, 2, 0f, false, 25f);

		// Baking happens once, after all grids on this body have been drawn.
		body.Bake("Night Fisherman");
		return rig;
	}
	}
}
