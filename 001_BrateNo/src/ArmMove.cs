using UnityEngine;

namespace BrateNo
{
    // One arm's pose: lifted, pushed out, swung across the body, bent at the elbow.
    public struct ArmKey
    {
        public float Pitch, Out, Across, Elbow;
        public ArmKey(float pitch, float @out, float across, float elbow) { Pitch = pitch; Out = @out; Across = across; Elbow = elbow; }
    }

    // A pose the body is brought to at time T: both arms, plus whole-body twist, forward lean and
    // a crouch.
    public struct MoveKey
    {
        public float T;
        public ArmKey Lead, Off;
        public float Twist, Lean, Drop;
        public MoveKey(float t, ArmKey lead, ArmKey off, float twist, float lean, float drop)
        { T = t; Lead = lead; Off = off; Twist = twist; Lean = lean; Drop = drop; }
    }

    // A named move: its keyed poses, the moment of release, its pivot, and how it fades in and out.
    public sealed class ArmMove
    {
        public readonly string Name;
        public readonly MoveKey[] Keys;
        public readonly float Release;
        public readonly bool KeysOff;
        public readonly float Pivot;
        public readonly float FadeIn, FadeOut;
        public ArmMove(string name, float release, bool keysOff, float pivot, params MoveKey[] keys)
        {
            Name = name; Release = release; KeysOff = keysOff; Pivot = pivot; Keys = keys;
            // FadeOut is capped at 40% of the move so short moves still fade: a 0.2 s move gets
            // 0.08 s, anything from 0.35 s on gets 0.14 s.
            FadeIn = 0.04f; FadeOut = Mathf.Min(0.14f, Length * 0.4f);
        }
        /// <summary>
        /// Assumes at least one key in ascending T order; an empty key list throws here, and the
        /// constructor calls it for FadeOut.
        /// </summary>
        public float Length => Keys[Keys.Length - 1].T;
    }
}
