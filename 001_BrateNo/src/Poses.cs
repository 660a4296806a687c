/*
 * Holds plain pose and event data as mutable value-type structs with public fields and no methods:
 * a dragon pose of floats and four foot vectors, a leg specification, a two-arm move sample and a
 * pack event. Being structs, each is copied on assignment, so changing a copy leaves the original
 * untouched.
 */
using UnityEngine;

namespace BrateNo
{
    public struct DragonPose
    {
        public float Flap;
        public float FlapAmp;
        public float Spread;
        public float Stance;
        public Vector3 FootHindLeft;
        public Vector3 FootHindRight;
        public Vector3 FootForeLeft;
        public Vector3 FootForeRight;
        public Vector3 Look;
        public float LookWeight;
        public float NeckRaise;
        public float Jaw;
        public float Roar;
        public float Charge;
        public float Snap;
        public float TailSwing;
        public float TailDown;
        public float Turn;
        public float Climb;
        public float Stoop;
        public float Airspeed;
        public float Reach;
        public float Bob;
        public float Snort;
    }

    public struct LegSpec
    {
        public int Upper;
        public int Lower;
        public int End;
        public Vector3 Neutral;
        public float PhaseOffset;
        public float Yaw;
        public float Bend;
        public float UpperLen;
        public float LowerLen;
        public float Sole;
        public float StrideScale;
        public float LiftScale;
        public bool FlatFoot;
    }

    public struct MoveSample
    {
        public ArmKey Lead;
        public ArmKey Off;
        public float Twist;
        public float Lean;
        public float Drop;
        public float Weight;
    }

    /// <summary>
    /// A default PackEvent has Kind = Land, since Land is the zero member, so a zeroed event reads
    /// as a landing rather than as no event.
    /// </summary>
    public struct PackEvent
    {
        public PackEventKind Kind;
        public int Card;
        public int Flair;
    }
}
