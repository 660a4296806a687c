/*
 * Holds the shared palette, polygon outlines and drawing helpers for UpgradeArt pictures, plus the
 * Kits table that BuildKits fills when the class is initialized. A Scene collects
 * EmblemPainter.Art layers in the order Layer is called, and each layer is drawn through a Pen
 * that pairs its Art with an Xf posture. Pen.At composes a new posture onto the current one
 * through Xf.Then. Solid, Flat and Ink wrap a shape function so it is sampled in the pen's local
 * coordinates before it reaches the Art. Kit groups the delegates that draw into a Pen or a whole
 * Scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateNo
{
    public static partial class UpgradeArt
    {
        /// <summary>
        /// The three-argument Unity Color constructor leaves alpha at 1, so every palette entry
        /// here is opaque; see-through effects come from a layer's Alpha or an Ink alpha instead.
        /// </summary>
        static readonly Color DustTan = new Color(0.82f, 0.76f, 0.66f);
        static readonly Color SmokeGrey = new Color(0.74f, 0.74f, 0.78f);
        static readonly Color Asphalt = new Color(0.27f, 0.27f, 0.31f);
        static readonly Color Moss = new Color(0.4f, 0.62f, 0.3f);
        static readonly Color Bellows = new Color(0.56f, 0.32f, 0.2f);
        static readonly Color Foam = new Color(0.96f, 0.98f, 1f);

        // Outlines by the same renderer as the Ball sprites.
        static readonly Vector2[] PillarShape = new[]
        {
            EmblemPainter.V(-0.24f, -0.82f), EmblemPainter.V(0.24f, -0.82f), EmblemPainter.V(0.24f, 0.6f),
            EmblemPainter.V(0.15f, 0.7f), EmblemPainter.V(0.07f, 0.58f), EmblemPainter.V(-0.03f, 0.78f),
            EmblemPainter.V(-0.13f, 0.64f), EmblemPainter.V(-0.24f, 0.7f)
        };
        /// <summary>
        /// A slanted quadrilateral: the bottom edge spans -0.62 to 0.58 and the top edge -0.52 to
        /// 0.68, so the top sits 0.1 further right.
        /// </summary>
        static readonly Vector2[] TrayTop = new[]
        {
            EmblemPainter.V(-0.62f, -0.06f), EmblemPainter.V(0.58f, -0.06f),
            EmblemPainter.V(0.68f, 0.16f), EmblemPainter.V(-0.52f, 0.16f)
        };
        static readonly Vector2[] CartonTop = new[]
        {
            EmblemPainter.V(-0.5f, 0.32f), EmblemPainter.V(-0.34f, 0.32f), EmblemPainter.V(-0.42f, 0.42f)
        };
        static readonly Color BalloonGreen = new Color(0.45f, 0.88f, 0.4f);
        static readonly Color BalloonOrange = new Color(1f, 0.58f, 0.2f);
        /// <summary>
        /// Four-point wedge kept entirely left of x -0.24, widening outward from 0.38 tall at its
        /// inner edge.
        /// </summary>
        static readonly Vector2[] BellowsWedge = new[]
        {
            EmblemPainter.V(-0.24f, 0.12f), EmblemPainter.V(-0.24f, -0.26f),
            EmblemPainter.V(-0.44f, -0.34f), EmblemPainter.V(-0.4f, 0.22f)
        };
        /// <summary>
        /// A trapezoid that narrows from 0.48 wide at y 0.24 to 0.2 wide at y 0.42.
        /// </summary>
        static readonly Vector2[] SmokerLid = new[]
        {
            EmblemPainter.V(-0.24f, 0.24f), EmblemPainter.V(0.24f, 0.24f), EmblemPainter.V(0.1f, 0.42f), EmblemPainter.V(-0.1f, 0.42f)
        };

        /// <summary>
        /// C# runs static initializers in textual order within a file, and the order across partial
        /// files is not fixed, so any field that BuildKits reads during this call, rather than
        /// inside the delegates it stores, must already be set by then.
        /// </summary>
        static readonly Dictionary<string, Kit> Kits = BuildKits();

        /// <summary>
        /// A posture: a point is mirrored in x when Flip is set, then scaled by S, turned by Deg
        /// through EmblemPainter.Rot, and finally offset by At, in that order.
        /// </summary>
        readonly struct Xf
        {
            public readonly Vector2 At;
            public readonly float S;
            public readonly float Deg;
            public readonly bool Flip;
            public Xf(Vector2 at, float s, float deg, bool flip) { At = at; S = s; Deg = deg; Flip = flip; }
            /// <summary>
            /// Field values that Pen.Wrap checks in order to skip wrapping altogether.
            /// </summary>
            public static readonly Xf Id = new Xf(Vector2.zero, 1f, 0f, false);
            /// <summary>
            /// Example: with At (0.5,0), S 2, Deg 0 and Flip true, the local point (0.1,0) is
            /// mirrored to (-0.1,0), scaled to (-0.2,0) and lands at (0.3,0).
            /// </summary>
            public Vector2 P(Vector2 local)
            {
                if (Flip) local.x = -local.x;
                return At + EmblemPainter.Rot(local * S, Deg);
            }
            /// <summary>
            /// Undoes P in reverse order: subtract At, apply Rot with -Deg, divide by S, then
            /// unmirror; S must be nonzero.
            /// </summary>
            public Vector2 Local(Vector2 p)
            {
                Vector2 v = EmblemPainter.Rot(p - At, -Deg) / S;
                if (Flip) v.x = -v.x;
                return v;
            }
            /// <summary>
            /// The child's origin is this posture's P of at, scales multiply, and under a mirror
            /// the child's turn runs the other way, so deg is subtracted; two mirrors cancel
            /// through the XOR. Example: parent At (0.5,0), S 2, Deg 0, Flip true with at (0.1,0),
            /// s 0.5, deg 30 gives At (0.3,0), S 1, Deg -30, Flip true.
            /// </summary>
            public Xf Then(Vector2 at, float s, float deg, bool flip)
            {
                return new Xf(P(at), S * s, Deg + (Flip ? -deg : deg), Flip ^ flip);
            }
        }

        // A hand with a posture, so one kit can be built out of several bonk
        // faces and one upgrade can show them fused.
        sealed class Pen
        {
            /// <summary>
            /// Pens made from one another share this Art, so drawing through any of them writes
            /// into the same layer; only the posture differs.
            /// </summary>
            public readonly EmblemPainter.Art A;
            public readonly Xf X;
            public Pen(EmblemPainter.Art a, Xf x) { A = a; X = x; }
            /// <summary>
            /// Returns a new pen instead of changing this one, so a single pen can serve as the
            /// base for several postures; x, y and the angle are in this pen's local frame.
            /// </summary>
            public Pen At(float x, float y, float s = 1f, float deg = 0f, bool mirror = false)
            {
                return new Pen(A, X.Then(EmblemPainter.V(x, y), s, deg, mirror));
            }
            // Same seat, so a layer written in one pen's numbers lands where it
            // would have as its own picture.
            public Pen At(Vector2 p, float s = 1f, float deg = 0f, bool mirror = false)
            {
                return new Pen(A, X.Then(p, s, deg, mirror));
            }
            /// <summary>
            /// Maps a point given in this pen's frame to the Art's own coordinates.
            /// </summary>
            public Vector2 P(Vector2 local) { return X.P(local); }
            // Composed onto the view, so a posture scales and turns the shape it
            // does not know about without any renderer changing.
            Func<Vector2, float> Wrap(Func<Vector2, float> d)
            {
                // Copied into a local so the lambda captures this posture's value.
                Xf x = X;
                // At the identity posture the shape function is handed over unchanged, which
                // avoids a transform on every sample.
                if (x.S == 1f && x.Deg == 0f && !x.Flip && x.At == Vector2.zero) return d;
                // The query point is mapped back into local units, and the result is multiplied by
                // S so a length measured locally comes back in view units: at S 0.5, a local value
                // of 0.2 reads as 0.1.
                return q => d(x.Local(q)) * x.S;
            }
            public void Solid(Color c, Func<Vector2, float> d) { A.Solid(c, Wrap(d)); }
            /// <summary>
            /// Softness is a length as well, so it scales with S the same way; Ink's alpha is not a
            /// length and passes through unchanged.
            /// </summary>
            public void Flat(Color c, Func<Vector2, float> d, float soft = 0f) { A.Flat(c, Wrap(d), soft * X.S); }
            public void Ink(Func<Vector2, float> d, float alpha = 1f) { A.Ink(Wrap(d), alpha); }
        }

        // A picture inside the entity's square, built from its own layers with
        // their own ink weight.
        sealed class Scene
        {
            /// <summary>
            /// Layers in the order Layer created them.
            /// </summary>
            public readonly List<EmblemPainter.Art> Arts = new List<EmblemPainter.Art>();
            public Pen Layer(float alpha = 1f)
            {
                // Each layer takes its own alpha, but every layer made here gets PictureInk as its
                // ink weight.
                var a = new EmblemPainter.Art { Alpha = alpha, InkWeight = PictureInk };
                Arts.Add(a);
                // The pen starts at the identity posture, so anything drawn through it lands in
                // the scene's own coordinates.
                return new Pen(a, Xf.Id);
            }
        }

        /// <summary>
        /// The tint and drawing delegates for one entry of Kits. Main, Skin and Shot draw through a
        /// pen, Signature and Ability draw into a whole scene, and Perk and Fusion take a scene and
        /// a string and return a bool.
        /// </summary>
        sealed class Kit
        {
            public Action<Pen> Main, Skin, Shot;
            public Color Tint;
            public Func<Scene, string, bool> Perk, Fusion;
            public Action<Scene> Signature, Ability;
        }

        // ----- the hand ------------------------------------------------------
        static readonly Color RopeTan     = new Color(0.86f, 0.7f, 0.42f);
        /// <summary>
        /// Three tones for the same metal pieces: a face, a shadow and a brass trim.
        /// </summary>
        static readonly Color WeightSteel = new Color(0.64f, 0.67f, 0.7f);
        static readonly Color WeightDark  = new Color(0.36f, 0.38f, 0.42f);
        static readonly Color WeightBrass = new Color(0.79f, 0.63f, 0.23f);
        /// <summary>
        /// Body, decal and trim colours used together for one object.
        /// </summary>
        static readonly Color SawOrange = new Color(1f, 0.47f, 0.08f);
        static readonly Color SawDecal  = new Color(0.95f, 0.93f, 0.86f);
        static readonly Color SawBlack  = new Color(0.2f, 0.2f, 0.23f);
        static readonly Color SawGraphite = new Color(0.2f, 0.21f, 0.23f);
        static readonly Color SawMuffler  = new Color(0.55f, 0.56f, 0.58f);
        static readonly Color SawBar = new Color(0.7f, 0.72f, 0.76f);
        static readonly Color SawChain = new Color(0.25f, 0.26f, 0.28f);
        static readonly Color SawCutter = new Color(0.9f, 0.92f, 0.95f);
        /// <summary>
        /// A trapezoid 0.76 wide at its base, narrowing to 0.54 at the top.
        /// </summary>
        static readonly Vector2[] WeightBlock = new[]
        {
            EmblemPainter.V(-0.38f, -0.28f), EmblemPainter.V(0.38f, -0.28f),
            EmblemPainter.V(0.27f, 0.12f), EmblemPainter.V(-0.27f, 0.12f)
        };
        /// <summary>
        /// A small triangle set above and right of centre.
        /// </summary>
        static readonly Vector2[] HookBarb = new[]
        {
            EmblemPainter.V(0.2f, 0.4f), EmblemPainter.V(0.06f, 0.33f), EmblemPainter.V(0.15f, 0.32f)
        };

        static readonly Color BottleBrown = new Color(0.6f, 0.34f, 0.12f);
        static readonly Color BottleGlass = new Color(0.36f, 0.66f, 0.34f);
        static readonly Color LabelCream = new Color(0.97f, 0.9f, 0.66f);
        static readonly Color Beer = new Color(1f, 0.74f, 0.22f);
        static readonly Color Froth = new Color(1f, 0.97f, 0.88f);

        /// <summary>
        /// A bar standing on y -0.9, with a zigzag top whose three peaks reach 0.4, 0.46 and 0.42.
        /// </summary>
        static readonly Vector2[] JaggedTop = new[]
        {
            EmblemPainter.V(-0.3f, -0.9f), EmblemPainter.V(0.3f, -0.9f), EmblemPainter.V(0.3f, 0.2f),
            EmblemPainter.V(0.2f, 0.4f), EmblemPainter.V(0.12f, 0.22f), EmblemPainter.V(0.04f, 0.46f),
            EmblemPainter.V(-0.06f, 0.24f), EmblemPainter.V(-0.15f, 0.42f), EmblemPainter.V(-0.3f, 0.18f)
        };
        static readonly Color Gunmetal = new Color(0.36f, 0.38f, 0.43f);
        static readonly Color GunDark = new Color(0.22f, 0.23f, 0.27f);
        static readonly Color MajorCyan = new Color(0.35f, 0.85f, 1f);
        static readonly Color Brass = new Color(0.92f, 0.7f, 0.3f);
        static readonly Color Copper = new Color(0.86f, 0.48f, 0.26f);
        static readonly Color Olive = new Color(0.36f, 0.4f, 0.22f);
        static readonly Color HotRed = new Color(1f, 0.3f, 0.12f);
        /// <summary>
        /// A quadrilateral pinned to the left edge between x -0.95 and about -0.5.
        /// </summary>
        static readonly Vector2[] Stock = new[]
        {
            EmblemPainter.V(-0.95f, 0f), EmblemPainter.V(-0.52f, 0.08f),
            EmblemPainter.V(-0.5f, -0.12f), EmblemPainter.V(-0.95f, -0.26f)
        };
        static readonly Color CanTin = new Color(0.72f, 0.74f, 0.78f);
        static readonly Color CanLabel = new Color(0.36f, 0.72f, 0.3f);
        static readonly Color Magic = new Color(0.55f, 1f, 0.4f);
        static readonly Color TrashGrey = new Color(0.5f, 0.53f, 0.55f);
        static readonly Color BagBlack = new Color(0.2f, 0.2f, 0.25f);
        static readonly Color Peel = new Color(1f, 0.88f, 0.3f);
        static readonly Color Rust = new Color(0.66f, 0.42f, 0.24f);
        /// <summary>
        /// A ragged lid whose top edge rises unevenly, up to 0.7 near the centre.
        /// </summary>
        static readonly Vector2[] CanLid = new[]
        {
            EmblemPainter.V(-0.22f, 0.36f), EmblemPainter.V(0.2f, 0.36f),
            EmblemPainter.V(0.32f, 0.66f), EmblemPainter.V(0.12f, 0.6f), EmblemPainter.V(-0.06f, 0.7f)
        };
        /// <summary>
        /// A bow with tips at (-0.16,0.36) and (0.16,0.36) and a notch dipping to (0,0.28) between
        /// them.
        /// </summary>
        static readonly Vector2[] BagTie = new[]
        {
            EmblemPainter.V(-0.1f, 0.16f), EmblemPainter.V(0.1f, 0.16f), EmblemPainter.V(0.16f, 0.36f),
            EmblemPainter.V(0f, 0.28f), EmblemPainter.V(-0.16f, 0.36f)
        };
        static readonly Color Slop = new Color(0.96f, 0.56f, 0.18f);
        static readonly Color Meat = new Color(0.56f, 0.3f, 0.17f);
        static readonly Color Sauce = new Color(0.86f, 0.24f, 0.14f);
        static readonly Color MopYellow = new Color(0.98f, 0.82f, 0.2f);
        static readonly Color MopHead = new Color(0.86f, 0.86f, 0.8f);
        static readonly Color Water = new Color(0.45f, 0.75f, 1f);
        /// <summary>
        /// A trapezoid 0.6 wide at y -0.55 that narrows to 0.32 wide at y 0.5.
        /// </summary>
        static readonly Vector2[] SignBoard = new[]
        {
            EmblemPainter.V(-0.3f, -0.55f), EmblemPainter.V(0.3f, -0.55f),
            EmblemPainter.V(0.16f, 0.5f), EmblemPainter.V(-0.16f, 0.5f)
        };
        /// <summary>
        /// A triangle with its apex up at (0,0.32) on a base at y -0.06.
        /// </summary>
        static readonly Vector2[] Warning = new[]
        {
            EmblemPainter.V(0f, 0.32f), EmblemPainter.V(0.18f, -0.06f), EmblemPainter.V(-0.18f, -0.06f)
        };
        static readonly Color Spectral = new Color(0.45f, 1f, 0.85f);
        static readonly Color Leather = new Color(0.45f, 0.28f, 0.16f);
        static readonly Color RepoPurple = new Color(0.62f, 0.36f, 0.95f);
        /// <summary>
        /// A small triangle right of centre with its tip at (0.4,0.14).
        /// </summary>
        static readonly Vector2[] HookPoint = new[]
        {
            EmblemPainter.V(0.33f, -0.04f), EmblemPainter.V(0.47f, -0.04f), EmblemPainter.V(0.4f, 0.14f)
        };
        static readonly Color PillowWhite = new Color(0.94f, 0.94f, 1f);
        static readonly Color PillowLav = new Color(0.78f, 0.76f, 0.98f);
        static readonly Color Dream = new Color(0.62f, 0.45f, 1f);
        static readonly Color TankRed = new Color(0.85f, 0.2f, 0.16f);
        static readonly Color Pesticide = new Color(0.62f, 0.95f, 0.35f);
        static readonly Color Shell = new Color(0.32f, 0.36f, 0.2f);
        static readonly Color BalloonPink = new Color(1f, 0.38f, 0.68f);
        static readonly Color BalloonBlue = new Color(0.38f, 0.65f, 1f);
        static readonly Color BalloonYellow = new Color(1f, 0.85f, 0.3f);
        /// <summary>
        /// A triangle whose base sits at y -0.3 and whose tip rises to -0.2, under the centre.
        /// </summary>
        static readonly Vector2[] BalloonKnot = new[]
        {
            EmblemPainter.V(-0.07f, -0.3f), EmblemPainter.V(0.07f, -0.3f), EmblemPainter.V(0f, -0.2f)
        };
        static readonly Color Line = new Color(0.9f, 0.95f, 1f);
        static readonly Color Bob = new Color(0.92f, 0.2f, 0.18f);
        static readonly Vector2[] FishBarb = new[]
        {
            EmblemPainter.V(0.27f, -0.08f), EmblemPainter.V(0.38f, -0.08f), EmblemPainter.V(0.32f, 0.08f)
        };
        static readonly Color Sharky = new Color(0.45f, 0.95f, 0.85f);
        /// <summary>
        /// Both fin points lie left of the centre line, reaching out to x -0.72.
        /// </summary>
        static readonly Vector2[] SharkFin = new[]
        {
            EmblemPainter.V(-0.3f, -0.1f), EmblemPainter.V(-0.72f, 0.02f), EmblemPainter.V(-0.24f, 0.14f)
        };
        /// <summary>
        /// A triangle whose lowest point is at (-0.68,-0.92), below and left of the body.
        /// </summary>
        static readonly Vector2[] SharkTail = new[]
        {
            EmblemPainter.V(-0.36f, -0.66f), EmblemPainter.V(-0.68f, -0.92f), EmblemPainter.V(-0.12f, -0.9f)
        };
        // Jaws opening from the nose, and one tooth in each row.
        static readonly Vector2[] Mouth = new[]
        {
            EmblemPainter.V(0.10f, 0.36f), EmblemPainter.V(0.42f, 0.60f),
            EmblemPainter.V(0.46f, 0.34f), EmblemPainter.V(0.16f, 0.22f)
        };
        /// <summary>
        /// The tip points down, to y -0.06, from a base at y 0.02.
        /// </summary>
        static readonly Vector2[] UpperTooth = new[]
        {
            EmblemPainter.V(-0.025f, 0.02f), EmblemPainter.V(0.03f, 0.02f), EmblemPainter.V(0.012f, -0.06f)
        };
        /// <summary>
        /// The mirror of UpperTooth: the tip points up, to y 0.065, from a base at y -0.01.
        /// </summary>
        static readonly Vector2[] LowerTooth = new[]
        {
            EmblemPainter.V(-0.025f, -0.01f), EmblemPainter.V(0.03f, -0.01f), EmblemPainter.V(0f, 0.065f)
        };
        static readonly Color SignRed = new Color(0.9f, 0.16f, 0.14f);
        static readonly Color GoGreen = new Color(0.22f, 0.82f, 0.36f);
        static readonly Color Pole = new Color(0.6f, 0.62f, 0.66f);
        static readonly Color GhostOrange = new Color(1f, 0.6f, 0.25f);
        /// <summary>
        /// Both are computed once during type initialization; the inner one comes from the smaller
        /// argument, 0.34 against 0.4.
        /// </summary>
        static readonly Vector2[] OctOuter = Octagon(0.4f), OctInner = Octagon(0.34f);
        static readonly Color BeeYellow = new Color(1f, 0.8f, 0.15f);
        static readonly Color Honey = new Color(1f, 0.68f, 0.12f);
        static readonly Color Wing = new Color(0.86f, 0.95f, 1f);
        /// <summary>
        /// A thin triangle pointing right, its tip at (0.52,0).
        /// </summary>
        static readonly Vector2[] BeeSting = new[]
        {
            EmblemPainter.V(0.32f, 0.05f), EmblemPainter.V(0.52f, 0f), EmblemPainter.V(0.32f, -0.05f)
        };
        /// <summary>
        /// Seven points forming three spikes that reach y 0.34, 0.38 and 0.34 above a base at y
        /// 0.16, all left of centre.
        /// </summary>
        static readonly Vector2[] Crown = new[]
        {
            EmblemPainter.V(-0.42f, 0.16f), EmblemPainter.V(-0.2f, 0.16f), EmblemPainter.V(-0.18f, 0.34f),
            EmblemPainter.V(-0.24f, 0.26f), EmblemPainter.V(-0.31f, 0.38f), EmblemPainter.V(-0.37f, 0.26f),
            EmblemPainter.V(-0.44f, 0.34f)
        };
        static readonly Color CameraBody = new Color(0.22f, 0.22f, 0.26f);
        static readonly Color Chrome = new Color(0.82f, 0.84f, 0.88f);
        static readonly Color Lens = new Color(0.2f, 0.3f, 0.55f);
        static readonly Color Exposure = new Color(0.75f, 0.95f, 1f);
        static readonly Color Dirt = new Color(0.45f, 0.3f, 0.18f);
        static readonly Color Stone = new Color(0.6f, 0.62f, 0.66f);
        static readonly Color Pit = new Color(0.1f, 0.07f, 0.08f);
        static readonly Color MascotBlue = new Color(0.38f, 0.66f, 1f);
        static readonly Color Creature = new Color(0.22f, 0.16f, 0.3f);
        static readonly Color Stuffing = new Color(0.98f, 0.96f, 0.9f);
        /// <summary>
        /// An irregular six-point outline lying mostly below the centre, down to y -0.45.
        /// </summary>
        static readonly Vector2[] Tear = new[]
        {
            EmblemPainter.V(-0.2f, -0.2f), EmblemPainter.V(0.1f, 0.05f), EmblemPainter.V(0.02f, -0.2f),
            EmblemPainter.V(0.3f, -0.1f), EmblemPainter.V(0.05f, -0.45f), EmblemPainter.V(-0.12f, -0.32f)
        };

        static readonly Color RatFur = new Color(0.45f, 0.41f, 0.5f);
        static readonly Color RatBelly = new Color(0.68f, 0.62f, 0.7f);
        static readonly Color RatPink = new Color(0.94f, 0.6f, 0.66f);
        static readonly Color RatEye = new Color(1f, 0.22f, 0.16f);

        static readonly Color PowYellow = new Color(1f, 0.84f, 0.22f);
        static readonly Color PowRed = new Color(0.95f, 0.28f, 0.18f);
        static readonly Color TapeYellow = new Color(1f, 0.8f, 0.15f);
        static readonly Color Glass = new Color(0.72f, 0.9f, 1f);
        static readonly Color Sand = new Color(0.98f, 0.78f, 0.35f);
        /// <summary>
        /// Three flame shades that run from dark red to pale yellow.
        /// </summary>
        static readonly Color Flame1 = new Color(0.95f, 0.3f, 0.12f), Flame2 = new Color(1f, 0.6f, 0.15f), Flame3 = new Color(1f, 0.9f, 0.45f);
        static readonly Color Spark = new Color(1f, 0.97f, 0.7f);
        static readonly Color Holy = new Color(1f, 0.85f, 0.4f);
        static readonly Color Toxic = new Color(0.55f, 0.95f, 0.2f);
        static readonly Color Heart = new Color(0.92f, 0.2f, 0.3f);
        /// <summary>
        /// A downward triangle 0.96 wide at y 0.1 that narrows to a point at (0,-0.56).
        /// </summary>
        static readonly Vector2[] HeartTip = new[]
        {
            EmblemPainter.V(-0.48f, 0.1f), EmblemPainter.V(0.48f, 0.1f), EmblemPainter.V(0f, -0.56f)
        };
    }
}
