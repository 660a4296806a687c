/*
 * Builds grim scenery (bodies, bones, gallows, graves, trees, houses and towers) out of Unity
 * primitives plus a few meshes from Shapes. Most public builders call Root to make an empty, named
 * object at a world position and yaw, then attach child primitives through Part using local
 * positions, scales and Euler angles. Larger builders reuse smaller ones: BodyPile calls Corpse
 * and Skull, House calls Fire, and GothicTower calls Spire. Variation comes from
 * UnityEngine.Random through R and AnyFlesh, so each call gives a different variant. The only
 * mutable shared state is the lazily built wet blood material that every BloodPool uses.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Gruesome set pieces & atmosphere: corpses, skeletons, grisly still-lifes,
    /// impalings, gallows, cages, blood pools, bone piles, graves, dead trees,
    /// gothic man-made structures (houses, towers), plus helpers
    /// (fire, warning signs, candles). Everything is composed of primitives.
    /// </summary>
    public static class Props
    {
        /// <summary>
        /// A person lying in the dark: long cloak-torso, head, stiff arms,
        /// splayed legs.
        /// </summary>
        public static Transform Corpse(Transform parent, Vector3 pos, float yaw, bool bloodPool = true)
        {
            // Root takes a world position. The parts below are laid out in the corpse's local
            // frame, with y up from the ground, the head toward +z and the feet toward -z.
            var root = Root(parent, "Corpse", pos, yaw);
            // One tone is drawn once and reused for the head and both arms, so a single corpse
            // never mixes skin colours.
            Color flesh = AnyFlesh;
            // About 60% of corpses wear plain Rags; the rest get a cloth colour halfway between
            // Rags and Blood.
            Color cloth = Random.value < 0.6f ? Rags : Color.Lerp(Rags, Blood, 0.5f);
            // long cloak / robe
            Part(root, PrimitiveType.Cube, cloth, new Vector3(0f, 0.13f, 0f), new Vector3(0.48f, 0.24f, 0.72f), new Vector3(0f, 0f, R(-8f, 8f)));
            // head
            Part(root, PrimitiveType.Sphere, flesh, new Vector3(R(-0.08f, 0.08f), 0.14f, 0.52f), Vector3.one * 0.28f, Vector3.zero);
            // outstretched arms and splayed legs
            for (int side = -1; side <= 1; side += 2)
            {
                // The yaw of 10 to 110 degrees is mirrored by side. With pivotBack the shoulder
                // end stays at x = ±0.32 while the hand swings outward.
                float out_ = R(10f, 110f) * side;
                Part(root, PrimitiveType.Cube, flesh, new Vector3(side * 0.32f, 0.08f, 0.25f), new Vector3(0.13f, 0.12f, 0.6f), new Vector3(0f, out_, 0f), pivotBack: true);
                float spread = R(-25f, 25f);
                // A yaw of 180 degrees plus up to ±25 makes pivotBack anchor each leg at the hip
                // (z = -0.36), so the leg runs off toward -z, away from the head.
                Part(root, PrimitiveType.Cube, cloth, new Vector3(side * 0.13f, 0.09f, -0.36f), new Vector3(0.17f, 0.15f, 0.8f), new Vector3(0f, 180f + spread, 0f), pivotBack: true);
            }
            if (Random.value < 0.4f) // sometimes bones visible through a tear
            {
                // The strips sit at z 0.15, 0.03 and -0.09 and at y 0.26. That is just above the
                // cloak's top face at 0.25 (centre 0.13 plus half of 0.24), so they show on the
                // chest.
                for (int i = 0; i < 3; i++)
                {
                    Part(root, PrimitiveType.Cube, Bone,
                        new Vector3(0f, 0.26f, 0.15f - i * 0.12f), new Vector3(0.42f, 0.03f, 0.04f), Vector3.zero);
                }
            }
            // BodyPile passes false here because it lays one large pool under the whole heap
            // instead.
            if (bloodPool) BloodPool(root, Vector3.zero, R(1.2f, 2.2f));
            return root;
        }

        /// <summary>
        /// A fallen skeleton: skull, ribcage of bone strips, spine,
        /// pelvis, long-bone limbs.
        /// </summary>
        public static Transform Skeleton(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "Skeleton", pos, yaw);
            Part(root, PrimitiveType.Sphere, Bone, new Vector3(0f, 0.12f, 0.55f), new Vector3(0.24f, 0.22f, 0.28f), Vector3.zero);
            Part(root, PrimitiveType.Cube, Bone, new Vector3(0f, 0.05f, 0.05f), new Vector3(0.05f, 0.05f, 0.8f), Vector3.zero); // spine
            // ribs
            for (int i = 0; i < 5; i++)
            {
                // The five ribs run from z 0.35 down to 0.03 and narrow from 0.38 to 0.26 wide,
                // each with a small random roll.
                Part(root, PrimitiveType.Cube, Bone, new Vector3(0f, 0.08f, 0.35f - i * 0.08f),
                    new Vector3(0.38f - i * 0.03f, 0.04f, 0.035f), new Vector3(0f, 0f, R(-5f, 5f)));
            }
            Part(root, PrimitiveType.Cube, Bone, new Vector3(0f, 0.06f, -0.38f), new Vector3(0.3f, 0.08f, 0.12f), Vector3.zero); // pelvis
            for (int side = -1; side <= 1; side += 2) // long bones
            {
                // As in Corpse, the arms pivot at the shoulders, here swinging 10 to 60 degrees
                // outward, and the legs pivot at the hips and point toward -z.
                Part(root, PrimitiveType.Cube, Bone, new Vector3(side * 0.25f, 0.04f, 0.2f), new Vector3(0.04f, 0.04f, 0.55f), new Vector3(0f, R(10f, 60f) * side, 0f), pivotBack: true);
                Part(root, PrimitiveType.Cube, Bone, new Vector3(side * 0.1f, 0.04f, -0.42f), new Vector3(0.05f, 0.05f, 0.85f), new Vector3(0f, 180f + R(-20f, 20f), 0f), pivotBack: true);
            }
            return root;
        }

        /// <summary>
        /// A skull still-life: bone ball and a dark jaw line.
        /// </summary>
        public static void Skull(Transform parent, Vector3 localPos, float scale = 1f)
        {
            // Skull makes no root. It adds the sphere and jaw straight onto parent at a local
            // position. scale multiplies both their sizes and the jaw's offset. The sphere gets a
            // random tilt and yaw, while the jaw block keeps zero rotation.
            Part(parent, PrimitiveType.Sphere, Bone, localPos, new Vector3(0.24f, 0.22f, 0.27f) * scale, new Vector3(R(-20f, 20f), R(0f, 360f), R(-20f, 20f)));
            // jaw seam + teeth hint
            Part(parent, PrimitiveType.Cube, new Color(0f, 0f, 0f), localPos + new Vector3(0f, 0f, 0.12f) * scale, new Vector3(0.14f, 0.05f, 0.04f) * scale, Vector3.zero);
        }

        /// <summary>
        /// Heap of bodies and skulls on a mound of flesh, in a pool of blood.
        /// </summary>
        public static Transform BodyPile(Transform parent, Vector3 pos, float radius, int bodies)
        {
            var root = Root(parent, "Pile of Bodies", pos, R(0f, 360f));
            // a raised mound of meat/bone beneath it
            var mound = Part(root, PrimitiveType.Sphere, FleshDark, new Vector3(0f, -radius * 0.15f, 0f), new Vector3(radius * 2f, radius * 0.9f, radius * 2f), Vector3.zero);
            // The sphere is centred 0.15·radius below the root and is 0.9·radius tall, so its top
            // reaches 0.3·radius. The MeshCollider follows that squashed shape.
            mound.AddComponent<MeshCollider>();
            // At 3.2·radius across, the pool is wider than the mound's 2·radius footprint, so
            // blood shows past the edge of the heap.
            BloodPool(root, Vector3.zero, radius * 3.2f);

            for (int i = 0; i < bodies; i++)
            {
                // With bodies = 0 the loop never runs, so this division never sees a zero divisor.
                float t = i / (float)bodies; // later bodies lie higher and closer to the middle
                // Example for radius 2 and 4 bodies: i = 3 gives t = 0.75, a ring radius of
                // 2·0.4·(0.6 to 1) = 0.48 to 0.8, and a height of 0.5 + 0.675 = 1.175. By
                // contrast, i = 0 lies 1.2 to 2 out at height 0.5.
                float ringR = radius * (1f - t * 0.8f) * R(0.6f, 1f);
                float angle = Random.Range(0, Mathf.PI * 2f);
                Vector3 local = new Vector3(Mathf.Cos(angle) * ringR, radius * 0.25f + t * radius * 0.45f, Mathf.Sin(angle) * ringR);
                // Corpse wants a world position, so the local ring point goes through
                // TransformPoint first.
                Transform body = Corpse(root, root.TransformPoint(local), R(0f, 360f), false);
                // Root already set the yaw. This multiplies in an extra pitch and roll of up to 35
                // degrees so the bodies lie at odd angles.
                body.localRotation *= Quaternion.Euler(R(-35f, 35f), 0f, R(-35f, 35f));
            }
            // loose skulls across the top
            for (int i = 0; i < bodies / 2 + 2; i++)
            {
                // The loop makes bodies / 2 + 2 skulls, using integer division: 5 bodies give 4
                // skulls, and 0 bodies still give 2. Skull takes a local position, so no
                // TransformPoint is needed.
                float a = R(0f, Mathf.PI * 2f);
                Skull(root, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * R(0.3f, radius * 1.1f) + Vector3.up * R(0.1f, radius * 0.5f), 1f);
            }
            return root;
        }

        /// <summary>
        /// Impaled body: upright pole with a body hung from it, or just a
        /// skull on top on roughly half.
        /// </summary>
        public static Transform Impaled(Transform parent, Vector3 pos)
        {
            var root = Root(parent, "Impaled", pos, R(0f, 360f));
            float h = R(3f, 4.5f);
            // The added pitch and roll of up to 8 degrees tilt the pole, smear and body together,
            // since all of them are children of root.
            root.localRotation *= Quaternion.Euler(R(-8f, 8f), 0f, R(-8f, 8f));

            // The pole is h tall and centred at h/2, so it stands on the root and its top is at h.
            Part(root, PrimitiveType.Cube, DarkWood, new Vector3(0f, h * 0.5f, 0f), new Vector3(0.14f, h, 0.14f), Vector3.zero, collider: true);
            // At 0.16 against the pole's 0.14, the smear encloses the pole. Centred at 0.75h and
            // 0.5h tall, it covers the upper half.
            Part(root, PrimitiveType.Cube, Blood, new Vector3(0f, h * 0.75f, 0f), new Vector3(0.16f, h * 0.5f, 0.16f), Vector3.zero); // smear

            if (Random.value < 0.5f)
            {
                Skull(root, new Vector3(0f, h + 0.1f, 0f), 1.3f);
            }
            else
            {
                // The body gets its own transform 0.6 below the pole top. Its parts are laid out
                // around that point and then pitched 20 to 50 degrees as one unit.
                Transform body = new GameObject("Body").transform;
                body.SetParent(root, false);
                body.localPosition = new Vector3(0f, h - 0.6f, 0f);
                body.localRotation = Quaternion.Euler(R(20f, 50f), 0f, R(-15f, 15f));
                // AnyFlesh is read again for each part here, so the torso, head and arms may each
                // get a different tone.
                Part(body, PrimitiveType.Cube, AnyFlesh, Vector3.zero, new Vector3(0.45f, 0.65f, 0.25f), Vector3.zero); // torso
                Part(body, PrimitiveType.Sphere, AnyFlesh, new Vector3(0f, 0.45f, 0.1f), Vector3.one * 0.27f, Vector3.zero);
                for (int side = -1; side <= 1; side += 2)
                {
                    Part(body, PrimitiveType.Cube, AnyFlesh, new Vector3(side * 0.3f, -0.1f, 0f), new Vector3(0.12f, 0.6f, 0.12f), new Vector3(0f, 0f, side * R(5f, 25f)));
                    Part(body, PrimitiveType.Cube, Rags, new Vector3(side * 0.12f, -0.65f, 0.05f), new Vector3(0.15f, 0.7f, 0.15f), new Vector3(R(-20f, 10f), 0f, 0f));
                }
            }
            return root;
        }

        /// <summary>
        /// Two-post gallows with bodies hanging from heavy ropes.
        /// </summary>
        public static Transform Gallows(Transform parent, Vector3 pos, float yaw, int hanged)
        {
            var root = Root(parent, "Gallows", pos, yaw);
            // This value is used as a horizontal span: it sets the platform width and the post
            // spacing, growing 1.4 per hanged body. For hanged = 2 it is 4.8.
            float height = 2f + hanged * 1.4f;
            // platform
            Part(root, PrimitiveType.Cube, OldWood, new Vector3(0f, 0.6f, 0f), new Vector3(height + 1f, 1.2f, 3f), Vector3.zero, collider: true);
            // steps
            for (int i = 0; i < 3; i++) Part(root, PrimitiveType.Cube, OldWood, new Vector3(0f, 0.2f + i * 0.4f, -2.5f + i * 0.3f), new Vector3(1.6f, 0.4f, 0.6f), Vector3.zero, collider: true);
            // posts
            for (int side = -1; side <= 1; side += 2)
            {
                // Each post is 4.6 tall and centred at 3.4, so it runs from 1.1 to 5.7 and rises
                // out of the 1.2-tall platform.
                Part(root, PrimitiveType.Cube, DarkWood, new Vector3(side * height * 0.5f, 3.4f, 0.8f), new Vector3(0.3f, 4.6f, 0.3f), Vector3.zero, collider: true);
            }
            // The crossbeam's centre is at 5.6 and it is 0.3 thick, so its underside is at 5.45,
            // the height of each hanging pivot.
            Part(root, PrimitiveType.Cube, DarkWood, new Vector3(0f, 5.6f, 0.8f), new Vector3(height + 0.6f, 0.3f, 0.3f), Vector3.zero);

            for (int i = 0; i < hanged; i++)
            {
                // For hanged = 2 (span 4.8), the bodies land at x = -1.2 and 0.2, 1.4 apart.
                float x = -height * 0.5f + 1f + i * 1.4f + 0.2f;
                Transform hang = new GameObject("Hanged").transform;
                hang.SetParent(root, false);
                hang.localPosition = new Vector3(x, 5.45f, 0.8f);
                // Rope and body are both children of this pivot, so whatever Sway does to it moves
                // them together about the beam point.
                var sway = hang.gameObject.AddComponent<Sway>();
                sway.amplitude = R(3f, 8f);
                // rope
                Part(hang, PrimitiveType.Cube, new Color(0.35f, 0.3f, 0.2f), new Vector3(0f, -0.5f, 0f), new Vector3(0.04f, 1f, 0.04f), Vector3.zero);
                // The rope is 1 long and centred at -0.5, so it spans 0 to -1, and the neck is
                // attached at its lower end.
                HangingBody(hang, new Vector3(0f, -1f, 0f));
            }
            return root;
        }

        /// <summary>
        /// Lays the figure out below neck in parent's local space. The torso spans about -0.28 to
        /// -0.93 below the neck and the legs about -0.9 to -1.7. One flesh tone is shared by the
        /// head and arms.
        /// </summary>
        static void HangingBody(Transform parent, Vector3 neck)
        {
            Color flesh = AnyFlesh;
            Part(parent, PrimitiveType.Sphere, flesh, neck + new Vector3(0f, -0.1f, 0.05f), Vector3.one * 0.27f, new Vector3(R(20f, 40f), 0f, R(-20f, 20f)));
            Part(parent, PrimitiveType.Cube, Rags, neck + new Vector3(0f, -0.6f, 0f), new Vector3(0.42f, 0.65f, 0.24f), Vector3.zero);
            for (int side = -1; side <= 1; side += 2)
            {
                Part(parent, PrimitiveType.Cube, flesh, neck + new Vector3(side * 0.28f, -0.6f, 0f), new Vector3(0.11f, 0.6f, 0.11f), Vector3.zero);
                Part(parent, PrimitiveType.Cube, Rags, neck + new Vector3(side * 0.11f, -1.3f, 0f), new Vector3(0.14f, 0.8f, 0.14f), Vector3.zero); // legs dangle downward
            }
        }

        /// <summary>
        /// Cage hanging from a chain, swaying, with bones inside.
        /// </summary>
        public static Transform HangingCage(Transform parent, Vector3 hookPos)
        {
            var root = Root(parent, "Hanging Cage", hookPos, R(0f, 360f));
            // Sway goes on the root itself, so the chain, cage and contents move as one about
            // hookPos.
            var sway = root.gameObject.AddComponent<Sway>();
            sway.amplitude = 4f;
            // chain
            Part(root, PrimitiveType.Cube, Iron, new Vector3(0f, -0.75f, 0f), new Vector3(0.05f, 1.5f, 0.05f), Vector3.zero);
            // barrel cage
            float cageY = -1.5f;
            // The cage runs from cageY = -1.5, the chain's lower end, down to -3.5. A cylinder
            // primitive is 2 tall, so a y scale of 0.03 makes each ring 0.06 thick and 1.1 across.
            float h = 2f, r = 0.55f;
            Part(root, PrimitiveType.Cylinder, Iron, new Vector3(0f, cageY, 0f), new Vector3(r * 2f, 0.03f, r * 2f), Vector3.zero);         // top ring
            Part(root, PrimitiveType.Cylinder, Iron, new Vector3(0f, cageY - h, 0f), new Vector3(r * 2f, 0.03f, r * 2f), Vector3.zero);     // bottom ring
            for (int i = 0; i < 8; i++)
            {
                // This gives eight bars at π/4 (45-degree) steps, each centred halfway between the
                // rings.
                float a = i * Mathf.PI / 4f;
                Part(root, PrimitiveType.Cube, Iron, new Vector3(Mathf.Cos(a) * r, cageY - h * 0.5f, Mathf.Sin(a) * r), new Vector3(0.04f, h, 0.04f), Vector3.zero);
            }
            // something inside
            Skull(root, new Vector3(0.1f, cageY - 0.9f, 0f), 1f);
            // The skull and bones sit between y -2.4 and -3.4, inside the cage and above the
            // bottom ring at -3.5.
            Part(root, PrimitiveType.Cube, Bone, new Vector3(0f, cageY - 1.3f, 0f), new Vector3(0.05f, 0.6f, 0.05f), new Vector3(0f, 0f, 25f));
            Part(root, PrimitiveType.Cube, Bone, new Vector3(0f, cageY - 1.9f, 0f), new Vector3(0.6f, 0.05f, 0.05f), new Vector3(0f, 40f, 0f));
            return root;
        }

        /// <summary>
        /// Big bloodstain: a squashed, glossy disc.
        /// </summary>
        public static void BloodPool(Transform parent, Vector3 localPos, float size)
        {
            // A cylinder is 2 units tall, so the 0.01 y scale makes the disc 0.02 thick. Lifted
            // 0.015, its underside sits 0.005 above localPos. Its depth is 60 to 100% of size,
            // which gives an oval.
            var pool = Part(parent, PrimitiveType.Cylinder, Blood, localPos + Vector3.up * 0.015f,
                new Vector3(size, 0.01f, size * R(0.6f, 1f)), new Vector3(0f, R(0f, 360f), 0f));
            // This overrides the material from Prims.Make with the one shared glossy instance, so
            // every pool uses the same material.
            pool.GetComponent<Renderer>().sharedMaterial = BloodMat;
        }

        static Material bloodMat;
        static Material BloodMat
        {
            get
            {
                // The material is built on first use and then reused for the rest of the run.
                if (bloodMat != null) return bloodMat;
                bloodMat = new Material(Prims.Mat(Blood)) { name = "Blood (wet)" };
                // The smoothness is only set if the shader has a _Smoothness property. Otherwise
                // the material stays as built from Prims.Mat(Blood).
                if (bloodMat.HasProperty("_Smoothness")) bloodMat.SetFloat("_Smoothness", 0.85f);
                return bloodMat;
            }
        }

        /// <summary>
        /// Wooden warning sign on two posts with the message painted on it
        /// in blood as mesh text; the board is sized around the message.
        /// </summary>
        public static Transform WarningSign(Transform parent, Vector3 pos, float yaw, string message)
        {
            // Line breaks become spaces in the object name. message must be non-null, since
            // Replace is called on it directly.
            var root = Root(parent, "Sign: " + message.Replace('\n', ' '), pos, yaw);
            // The crooked tilt multiplies onto the yaw Root set, so the posts, board and text all
            // lean together.
            root.localRotation *= Quaternion.Euler(R(-6f, 6f), 0f, R(-10f, 10f)); // crooked

            // measure the text to size the board around it
            Mesh text = Shapes.PaintedText(message);
            // One mesh serves twice: its bounds size the board here, and the same mesh is placed
            // on the board below.
            float w = text.bounds.size.x, h = text.bounds.size.y;
            // fit the text within 2.6 x 1.2 units
            float scale = Mathf.Min(2.6f / w, 1.2f / h);
            // Example: text bounds of 5 by 1 give scale min(0.52, 1.2) = 0.52. The board is then
            // 3.1 wide and 0.97 tall, which leaves 0.25 of margin at each side.
            float boardW = w * scale + 0.5f, boardH = h * scale + 0.45f;
            // The board's lower edge stays 1.4 above the root at any size. The posts are derived
            // from it: for the board above they run from about -0.14 to 2.43, just past the board
            // top at 2.37.
            float boardY = 1.4f + boardH * 0.5f;

            // two posts
            for (int side = -1; side <= 1; side += 2)
                Part(root, PrimitiveType.Cube, DarkWood,
                    new Vector3(side * (boardW * 0.5f - 0.2f), boardY * 0.5f + 0.2f, 0.06f),
                    new Vector3(0.14f, boardY + boardH * 0.5f + 0.2f, 0.14f), Vector3.zero, collider: true);

            // the board: horizontal planks
            int planks = Mathf.Max(2, Mathf.RoundToInt(boardH / 0.32f));
            // The plank count is boardH / 0.32 rounded, with a minimum of 2. The 0.97-tall example
            // gets 3 planks.
            for (int i = 0; i < planks; i++)
            {
                // Each plank is centred in an equal slice of the board and is 0.02 thinner than
                // the slice, so seams show between planks.
                float y = boardY - boardH * 0.5f + (i + 0.5f) * (boardH / planks);
                Part(root, PrimitiveType.Cube, i % 2 == 0 ? OldWood : Color.Lerp(OldWood, DarkWood, 0.4f),
                    new Vector3(R(-0.06f, 0.06f), y, 0f),
                    new Vector3(boardW + R(-0.1f, 0.15f), boardH / planks - 0.02f, 0.06f),
                    new Vector3(0f, 0f, R(-2f, 2f)));
            }

            // the message itself: blood, mesh text, on the front of the board
            var tm = Shapes.Make(text, BloodPaint, root, "Painted Text");
            // The planks are 0.06 deep, so their front face is at -0.03. Putting the text at -0.04
            // places it just in front, on the board's -z side.
            tm.transform.localPosition = new Vector3(0f, boardY, -0.04f);
            tm.transform.localScale = Vector3.one * scale;

            // sometimes a skull on top
            if (Random.value < 0.35f) Skull(root, new Vector3(0f, boardY + boardH * 0.5f + 0.15f, 0f), 1f);
            return root;
        }

        /// <summary>
        /// Message painted in blood on a wall: a single mesh scaled to the
        /// given height.
        /// </summary>
        public static void WallMessage(Transform parent, Vector3 pos, float yaw, string message, float height)
        {
            // WallMessage makes no root. pos and yaw are world-space values set directly on the
            // text object.
            Mesh m = Shapes.PaintedText(message);
            var obj = Shapes.Make(m, BloodPaint, parent, "Wall Message: " + message.Replace('\n', ' '));
            obj.transform.position = pos;
            obj.transform.rotation = Quaternion.Euler(0f, yaw, R(-4f, 4f));
            // This makes the mesh exactly height tall. For example, a 0.5-tall mesh with height 2
            // gets scale 4, and the width follows in proportion.
            obj.transform.localScale = Vector3.one * (height / m.bounds.size.y);
        }

        // ------------------------------------------------------------------
        // Graves, nature and gothic man-made structures: houses, towers
        // with lit windows, spires.
        // ------------------------------------------------------------------

        /// <summary>
        /// A grave marker: headstone, cross or coffin-shaped slab, over a
        /// dirt mound, or now and then an open grave with a skull in it.
        /// </summary>
        public static Transform Grave(Transform parent, Vector3 pos, float yaw)
        {
            var root = Root(parent, "Grave", pos, yaw);
            root.localRotation *= Quaternion.Euler(R(-12f, 12f), 0f, R(-12f, 12f));
            // The integer overload of Random.Range excludes its upper bound, so kind is 0, 1 or 2
            // with equal chance.
            int kind = Random.Range(0, 3);
            Color stone = Color.Lerp(Stone, Moss, R(0f, 0.5f));
            if (kind == 0) // headstone
            {
                Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 0.55f, 0f), new Vector3(0.8f, 1.1f, 0.18f), Vector3.zero, collider: true);
                // A cylinder turned 90 degrees about x shows its round face along z. Centred on
                // the slab's top edge at 1.1, its upper half forms the rounded top.
                Part(root, PrimitiveType.Cylinder, stone, new Vector3(0f, 1.1f, 0f), new Vector3(0.8f, 0.09f, 0.8f), new Vector3(90f, 0f, 0f)); // rounded top
            }
            else if (kind == 1) // cross
            {
                Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 0.8f, 0f), new Vector3(0.18f, 1.6f, 0.18f), Vector3.zero, collider: true);
                Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 1.15f, 0f), new Vector3(0.8f, 0.18f, 0.18f), Vector3.zero);
            }
            else // coffin slab
            {
                Part(root, PrimitiveType.Cube, stone, new Vector3(0f, 0.35f, 0f), new Vector3(1f, 0.7f, 0.3f), Vector3.zero, collider: true);
            }
            // The plot lies about 1.2 to 1.3 toward -z from the marker. In the open case, the dug
            // earth is heaped to the side at x 0.9 and the skull lies on the dark patch.
            if (Random.value < 0.3f) // open grave: plot dirt + skull in it
            {
                Part(root, PrimitiveType.Cube, new Color(0.05f, 0.04f, 0.03f), new Vector3(0f, 0.005f, -1.3f), new Vector3(1f, 0.01f, 2f), Vector3.zero);
                Part(root, PrimitiveType.Sphere, new Color(0.17f, 0.13f, 0.1f), new Vector3(0.9f, 0f, -1.3f), new Vector3(0.9f, 0.6f, 2f), Vector3.zero);
                Skull(root, new Vector3(0f, 0.08f, -0.8f), 1f);
            }
            else
            {
                Part(root, PrimitiveType.Sphere, new Color(0.17f, 0.13f, 0.1f), new Vector3(0f, -0.05f, -1.2f), new Vector3(1f, 0.35f, 2f), Vector3.zero);
            }
            return root;
        }

        /// <summary>
        /// Leafless tree: trunk leaning a little, limbs forking off
        /// recursively.
        /// </summary>
        public static Transform DeadTree(Transform parent, Vector3 pos, float height)
        {
            var root = Root(parent, "Dead Tree", pos, R(0f, 360f));
            Color bark = Color.Lerp(DarkWood, Iron, R(0f, 0.5f));
            float lean = R(-10f, 10f);
            // A y scale of height/2 on a 2-unit cylinder gives a trunk height tall. Centred at
            // height/2, it stands on the root and leans about its own centre.
            var trunk = Part(root, PrimitiveType.Cylinder, bark, new Vector3(0f, height * 0.5f, 0f), new Vector3(0.5f, height * 0.5f, 0.5f), new Vector3(lean, 0f, 0f));
            // The collider size is in the unscaled mesh's units, so a y size of 2 covers the whole
            // trunk and 0.9 is just under its width of 1.
            trunk.AddComponent<BoxCollider>().size = new Vector3(0.9f, 2f, 0.9f);
            // branches from the trunk tip, recursively forking upward
            Vector3 tip = Vector3.up * height * 0.5f + Quaternion.Euler(lean, 0f, 0f) * Vector3.up * height * 0.45f;
            // The tip lies 0.45·height up the leaned axis from the centre, a little short of the
            // top end. Branches start there with two levels of forking.
            Branches(root, tip, Quaternion.Euler(lean, 0f, 0f), height * 0.45f, 0.22f, bark, 2);
            return root;
        }

        /// <summary>
        /// At depth 2 this makes 3 or 4 branches. At depth 1 it always makes 2, because Range(2, 3)
        /// can only return 2. That gives 3 to 4 limbs and 6 to 8 twigs in all, with start and dir
        /// in root's local space.
        /// </summary>
        static void Branches(Transform root, Vector3 start, Quaternion dir, float length, float thickness, Color bark, int depth)
        {
            int count = depth == 2 ? Random.Range(3, 5) : Random.Range(2, 3);
            for (int i = 0; i < count; i++)
            {
                // Each branch tilts 25 to 65 degrees off its parent's direction. The branches are
                // spread evenly around that direction, for example 90 degrees apart for 4, with up
                // to 25 degrees of jitter.
                Quaternion d = dir * Quaternion.Euler(R(25f, 65f), i * 360f / count + R(-25f, 25f), 0f);
                Vector3 seg = d * Vector3.up;
                float len = length * R(0.6f, 1f);
                // Prims.Make is used directly because placement is computed in root's frame and
                // then assigned in world space.
                var arm = Prims.Make(PrimitiveType.Cube, bark, root, "Branch");
                // A cube is 1 unit long, so centring it half a length along seg makes it run from
                // start to start + seg·len. The child branches begin at that far end.
                arm.transform.position = root.TransformPoint(start + seg * len * 0.5f);
                arm.transform.rotation = root.rotation * d;
                arm.transform.localScale = new Vector3(thickness, len, thickness);
                // Children are 60% of this branch's drawn length and thickness, and recursion
                // stops once depth reaches 1.
                if (depth > 1) Branches(root, start + seg * len, d, len * 0.6f, thickness * 0.6f, bark, depth - 1);
            }
        }

        /// <summary>Rough boulder, weathered and mossy.</summary>
        public static GameObject Rock(Transform parent, Vector3 pos, Vector3 size)
        {
            // The final true sits in the slot Part uses for its collider flag. Position, rotation
            // and size are all world values.
            var go = Prims.Make(PrimitiveType.Cube, Color.Lerp(DarkStone, Moss, R(0f, 0.3f)), parent, "Rock", true);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(R(-15f, 15f), R(0f, 360f), R(-15f, 15f));
            go.transform.localScale = size;
            return go;
        }

        /// <summary>
        /// size is the full extent on each axis, since a sphere primitive is 1 unit across. The
        /// MeshCollider follows the scaled shape.
        /// </summary>
        public static GameObject Mound(Transform parent, Vector3 pos, Vector3 size, Color color)
        {
            var go = Prims.Make(PrimitiveType.Sphere, color, parent, "Mound");
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, R(0f, 360f), 0f);
            go.transform.localScale = size;
            go.AddComponent<MeshCollider>();
            return go;
        }

        public static void Candles(Transform parent, Vector3 pos, int count)
        {
            // The root has yaw 0. Each candle stands at a random spot in a 1.2 by 1.2 square, and
            // count 0 leaves the root empty.
            var root = Root(parent, "Candles", pos, 0f);
            for (int i = 0; i < count; i++)
            {
                Vector3 o = new Vector3(R(-0.6f, 0.6f), 0f, R(-0.6f, 0.6f));
                float h = R(0.15f, 0.45f);
                // A y scale of h/2 on a 2-unit cylinder makes the wax h tall. Centred at h/2, it
                // stands on the root.
                Part(root, PrimitiveType.Cylinder, new Color(0.85f, 0.8f, 0.68f), o + Vector3.up * h * 0.5f, new Vector3(0.08f, h * 0.5f, 0.08f), Vector3.zero);
                // The 0.09-tall flame is centred 0.04 above the wax top, so it just overlaps the
                // candle.
                Part(root, PrimitiveType.Sphere, Candle, o + Vector3.up * (h + 0.04f), new Vector3(0.05f, 0.09f, 0.05f), Vector3.zero, glow: true);
            }
        }

        public static Transform Fire(Transform parent, Vector3 pos, float size, bool withLight = true)
        {
            var root = Root(parent, "Fire", pos, R(0f, 360f));
            // The four 1-long logs at 45-degree steps cross at the centre, forming an
            // eight-pointed star scaled by size.
            for (int i = 0; i < 4; i++)
                Part(root, PrimitiveType.Cube, DarkWood, new Vector3(0f, 0.1f * size, 0f), new Vector3(0.15f, 0.15f, 1f) * size, new Vector3(0f, i * 45f, 0f));
            for (int i = 0; i < 5; i++)
            {
                // The flames alternate between FireGlow and Ember. The extra sqrt(size) factor
                // means a size-4 fire has flames 0.6 thick, not 1.2.
                float h = R(0.4f, 1.1f) * size;
                Part(root, PrimitiveType.Cube, i % 2 == 0 ? FireGlow : Ember,
                    new Vector3(R(-0.25f, 0.25f), h * 0.5f, R(-0.25f, 0.25f)), new Vector3(0.3f, h, 0.3f) * Mathf.Sqrt(size),
                    new Vector3(R(-10f, 10f), R(0f, 90f), R(-10f, 10f)), glow: true);
            }
            if (withLight)
            {
                var light = new GameObject("Fire Light").AddComponent<Light>();
                light.transform.SetParent(root, false);
                // For the size 1.6 that House uses, the light sits 2.6 up with a range of 16.
                light.transform.localPosition = Vector3.up * (1f + size);
                light.type = LightType.Point;
                light.color = new Color(1f, 0.5f, 0.2f);
                light.range = 8f + size * 5f;
                light.intensity = 2.5f;
                light.gameObject.AddComponent<Flicker>();
            }
            // rising embers
            Particles.Embers(root, Vector3.up * size * 0.6f, size);
            return root;
        }

        /// <summary>Stone house with timber framing, dark (or burning) windows, open door; roofless when ruined.</summary>
        public static Transform House(Transform parent, Vector3 pos, float yaw, Vector3 size, bool burning, bool ruined)
        {
            // Timber frames and windows go on the two walls facing ±z, and the doorway goes on the
            // -z wall.
            var root = Root(parent, "House", pos, yaw);
            Color wall = Color.Lerp(new Color(0.42f, 0.36f, 0.28f), DarkStone, R(0f, 0.5f));
            Color timber = DarkWood;
            float h = size.y;
            // walls
            Part(root, PrimitiveType.Cube, wall, new Vector3(0f, h * 0.5f, 0f), size, Vector3.zero, collider: true);
            // plinth
            Part(root, PrimitiveType.Cube, DarkStone, new Vector3(0f, 0.5f, 0f), new Vector3(size.x + 0.1f, 1f, size.z + 0.1f), Vector3.zero);
            // timber frames on long walls
            for (int side = -1; side <= 1; side += 2)
            {
                // The frames sit 0.03 out from each wall face, and the windows 0.01 further out
                // still, so each layer shows over the one behind it.
                float z = side * (size.z * 0.5f + 0.03f);
                // Posts are placed every third of the width, from corner to corner. For example,
                // size.x 6 gives x = -3, -1, 1, 3. The 0.01 allowance keeps floating-point drift
                // from dropping the last post.
                for (float tx = -size.x * 0.5f; tx <= size.x * 0.5f + 0.01f; tx += size.x / 3f)
                    Part(root, PrimitiveType.Cube, timber, new Vector3(tx, h * 0.5f, z), new Vector3(0.2f, h, 0.06f), Vector3.zero);
                Part(root, PrimitiveType.Cube, timber, new Vector3(0f, h * 0.55f, z), new Vector3(size.x, 0.2f, 0.06f), Vector3.zero);
                // diagonal brace
                Part(root, PrimitiveType.Cube, timber, new Vector3(-size.x * 0.25f, h * 0.28f, z), new Vector3(0.15f, h * 0.6f, 0.06f), new Vector3(0f, 0f, 35f));
                // windows: dark holes in the walls (or fire behind them)
                for (int side2 = -1; side2 <= 1; side2 += 2)
                    Part(root, PrimitiveType.Cube, burning ? FireGlow : new Color(0.02f, 0.02f, 0.02f),
                        new Vector3(side2 * size.x * 0.25f, h * 0.75f, z + side * 0.01f), new Vector3(0.8f, 1f, 0.05f), Vector3.zero, glow: burning);
            }
            // doorway on the back wall (open, gaping)
            Part(root, PrimitiveType.Cube, Color.Lerp(DarkWood, Color.black, 0.5f),
                new Vector3(size.x * 0.15f, 1.1f, -size.z * 0.5f - 0.05f), new Vector3(1.1f, 2.2f, 0.08f), Vector3.zero);

            // A ruined house gets no roof, chimney or smoke, only three black beams poking up at
            // random spots and angles.
            if (!ruined)
            {
                // pitched roof: a ridged prism over the hall
                var roof = Shapes.Make(Shapes.Wedge, Color.Lerp(new Color(0.25f, 0.12f, 0.1f), DarkStone, R(0f, 0.6f)), root, "Roof");
                roof.transform.localPosition = new Vector3(0f, h, 0f);
                // The wedge sits on the wall top at h and overhangs by 0.4 on x and 0.3 on z per
                // side. Its rise is 60 to 85% of the width.
                roof.transform.localScale = new Vector3(size.x + 0.8f, size.x * R(0.6f, 0.85f), size.z + 0.6f);
                // chimney with smoke
                Vector3 chimney = new Vector3(size.x * 0.25f, h + size.x * 0.4f, size.z * 0.2f);
                // The chimney is 0.6·size.x tall and centred 0.4·size.x above the wall top. The
                // smoke starts 0.3·size.x higher, at the chimney's top, and is heavier when the
                // house is burning.
                Part(root, PrimitiveType.Cube, DarkStone, chimney, new Vector3(0.7f, size.x * 0.6f, 0.7f), Vector3.zero);
                Particles.Smoke(root, chimney + Vector3.up * size.x * 0.3f, burning ? 1.5f : 0.6f);
            }
            else
            {
                // collapsed roof: fallen beams projecting from the void
                for (int i = 0; i < 3; i++)
                {
                    var beam = Part(root, PrimitiveType.Cube, Color.black,
                        new Vector3(R(-size.x * 0.4f, size.x * 0.4f), h + 0.8f, R(-size.z * 0.4f, size.z * 0.4f)),
                        new Vector3(0.2f, 2f, 0.2f), new Vector3(R(-30f, 30f), 0f, R(-30f, 30f)));
                }
            }
            if (burning)
                Fire(root, root.TransformPoint(new Vector3(R(-1f, 1f), h + 0.2f, 0f)), 1.6f, withLight: true);
            return root;
        }

        /// <summary>Round gothic tower with bands, candlelit windows, conical roof.</summary>
        public static Transform GothicTower(Transform parent, Vector3 pos, float radius, float height, bool withCollider = true)
        {
            var root = Root(parent, "Gothic Tower", pos, R(0f, 360f));
            // A y scale of height/2 on a 2-unit cylinder gives a shaft height tall and 2·radius
            // across, standing on the root.
            var shaft = Part(root, PrimitiveType.Cylinder, Stone, new Vector3(0f, height * 0.5f, 0f), new Vector3(radius * 2f, height * 0.5f, radius * 2f), Vector3.zero);
            // In mesh units this box covers the full shaft height and 85% of its width. With
            // withCollider false it is not added.
            if (withCollider) shaft.AddComponent<BoxCollider>().size = new Vector3(0.85f, 2f, 0.85f);
            // banding + slit windows with candles behind (about one floor
            // every 6 units, at least two)
            int floors = Mathf.Max(2, Mathf.RoundToInt(height / 6f));
            for (int i = 1; i <= floors; i++)
            {
                // Bands are spaced height/(floors + 0.5) apart, so the top band stays below the
                // cap. Height 30 gives 5 floors, with bands at about 5.45, 10.9, 16.4, 21.8 and
                // 27.3.
                float y = i * height / (floors + 0.5f);
                Part(root, PrimitiveType.Cylinder, DarkStone, new Vector3(0f, y, 0f), new Vector3(radius * 2.15f, 0.25f, radius * 2.15f), Vector3.zero);
                for (int s = 0; s < 6; s++)
                {
                    // Six windows per floor sit 60 degrees apart. The extra 0.4 radians per floor
                    // staggers them from floor to floor.
                    float a = s * Mathf.PI / 3f + i * 0.4f;
                    Vector3 wp = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius + 0.02f) + Vector3.up * (y + 1.4f);
                    // 60% of the windows are candle-coloured and the rest black, and all are built
                    // with glow on. LookRotation turns each slab to face outward, replacing the
                    // zero rotation Part set.
                    Part(root, PrimitiveType.Cube, Random.value < 0.6f ? Candle : Color.black, wp,
                        new Vector3(0.6f, 1.6f, 0.1f), Vector3.zero, glow: true).transform.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                }
            }
            // cap ring
            Part(root, PrimitiveType.Cylinder, DarkStone, new Vector3(0f, height + 0.4f, 0f), new Vector3(radius * 2.4f, 0.4f, radius * 2.4f), Vector3.zero);
            // The cap ring is centred 0.4 above the shaft top and is 0.8 thick, so the spire
            // starts on its top at +0.8. At 2.3·radius wide, the spire is slightly narrower than
            // the 2.4·radius ring.
            Spire(root, new Vector3(0f, height + 0.8f, 0f), radius * 2.3f, radius * 3.5f, DarkStone);
            return root;
        }

        /// <summary>Cone spire.</summary>
        public static GameObject Spire(Transform parent, Vector3 localPos, float baseWidth, float height, Color color)
        {
            // Spire makes no root. localPos is in parent's space, and baseWidth scales the cone
            // mesh on x and z.
            var go = Shapes.Make(Shapes.Cone, color, parent, "Spire");
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(baseWidth, height, baseWidth);
            return go;
        }

        // ------------------------------------------------------------------
        // Builder helpers
        // ------------------------------------------------------------------

        public static Transform Root(Transform parent, string name, Vector3 worldPos, float yaw)
        {
            var t = new GameObject(name).transform;
            // With worldPositionStays false, then world position and rotation assigned, pos and
            // yaw are world values whatever the parent's transform. Later tilts by callers
            // multiply onto localRotation.
            t.SetParent(parent, false);
            t.position = worldPos;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        /// <summary>
        /// A primitive child, scaled and rotated as specified. If pivotBack,
        /// localPos marks its -z end instead of its center, so it rotates
        /// about a joint - used for limbs attached at shoulders/hips.
        /// </summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Color color, Vector3 localPos, Vector3 scale,
            Vector3 euler, bool collider = false, bool glow = false, bool pivotBack = false)
        {
            // The name passed is null, and the object is renamed after its primitive type on the
            // next line. The collider and glow flags pass through unchanged.
            var go = Prims.Make(type, color, parent, null, collider, glow);
            go.name = type.ToString();
            Quaternion rot = Quaternion.Euler(euler);
            // Rotation and scale are set before position because the pivotBack offset depends on
            // both.
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            // primitive pivots are centered; offset hinge-style so rotation happens at an end
            go.transform.localPosition = pivotBack ? localPos + rot * Vector3.forward * scale.z * 0.5f : localPos;
            return go;
        }

        // palette
        public static readonly Color FleshRot = new Color(0.42f, 0.42f, 0.33f);
        public static readonly Color FleshPale = new Color(0.56f, 0.5f, 0.45f);
        public static readonly Color FleshDark = new Color(0.30f, 0.27f, 0.22f);
        public static readonly Color Rags = new Color(0.24f, 0.19f, 0.15f);
        public static readonly Color Bone = new Color(0.80f, 0.76f, 0.64f);
        public static readonly Color Blood = new Color(0.32f, 0.02f, 0.02f);
        public static readonly Color BloodPaint = new Color(0.55f, 0.03f, 0.03f);
        public static readonly Color DarkWood = new Color(0.17f, 0.12f, 0.08f);
        public static readonly Color OldWood = new Color(0.30f, 0.23f, 0.16f);
        public static readonly Color Iron = new Color(0.16f, 0.16f, 0.18f);
        public static readonly Color Stone = new Color(0.36f, 0.34f, 0.33f);
        public static readonly Color DarkStone = new Color(0.22f, 0.21f, 0.21f);
        public static readonly Color Moss = new Color(0.20f, 0.24f, 0.16f);
        public static readonly Color FireGlow = new Color(1f, 0.45f, 0.1f);
        public static readonly Color Ember = new Color(1f, 0.3f, 0.05f);
        public static readonly Color Candle = new Color(1f, 0.75f, 0.40f);

        /// <summary>
        /// There are three named tones plus one unnamed mid tone, and AnyFlesh picks one uniformly.
        /// </summary>
        static readonly Color[] FleshTones = { FleshRot, FleshPale, FleshDark, new Color(0.38f, 0.36f, 0.30f) };
        /// <summary>
        /// The float overload of Random.Range can return either bound.
        /// </summary>
        static float R(float min, float max) => Random.Range(min, max);
        /// <summary>
        /// Each read draws anew. Callers that want matching parts store one tone in a local first,
        /// as Corpse and HangingBody do.
        /// </summary>
        static Color AnyFlesh => FleshTones[Random.Range(0, FleshTones.Length)];
    }
}
