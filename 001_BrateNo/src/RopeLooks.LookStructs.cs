/*
 * Holds four look presets for rope visuals as value-type structs: a base look plus separate fire,
 * holy and shock variants, each made of Color tints and float tuning values. They carry no
 * behaviour, and as structs they are copied whole on assignment, so editing one copy leaves the
 * others alone.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// RopeLook carries no Name, unlike the three variants, and uses ints for Strands and Spikes
    /// where the variants mostly use floats for amounts.
    /// </summary>
    public struct RopeLook
    {
        /// <summary>
        /// An unset Color defaults to (0,0,0,0), fully transparent black, so every tint in a
        /// default RopeLook is transparent.
        /// </summary>
        public Color Weight;
        public Color Rope;
        public Color Glow;
        public Color Tail;
        public float Scale;
        public bool Round;
        public float RopeWidth;
        public int Strands;
        public int Spikes;
        public float SpikeLength;
        public float Core;
        public float TrailTime;
        public float TrailWidth;
        public float TrailAlpha;
        public float Halo;
        public float Sparks;
        public float Crackle;
        public bool Shock;
    }

    public struct FireRopeLook
    {
        /// <summary>
        /// A default FireRopeLook has a null Name.
        /// </summary>
        public string Name;
        public float Height;
        public float Reach;
        public float Char;
        public float Cracks;
        public Color Crack;
        public Color Outer;
        public Color OuterTip;
        public Color Core;
        public Color CoreTip;
        public float CoreShow;
        public float Ball;
        public float Trail;
        public float Glow;
        public Color GlowColor;
        public float Embers;
        public float Smoke;
        public Color SmokeColor;
        public float Flicker;
        public float Burst;
    }

    public struct HolyRopeLook
    {
        public string Name;
        public Color Thread;
        public float ThreadShow;
        public Color Gild;
        public float GildShow;
        public Color Core;
        public float CoreShow;
        public float CoreWidth;
        public float Pulse;
        public float PulseSpeed;
        public float PulseGap;
        public Color Sheath;
        public float SheathShow;
        public float SheathWidth;
        public float Halo;
        public float Rays;
        public bool Wings;
        public float BallGlow;
        public float Motes;
        public float Sparkles;
        public float Feathers;
        public bool Column;
        public float Burst;
    }

    public struct ShockRopeLook
    {
        public string Name;
        public Color Arc;
        public Color ArcHot;
        public Color Core;
        public Color Glow;
        public float CoreShow;
        public float CoreWidth;
        public float GlowShow;
        public float GlowWidth;
        /// <summary>
        /// Arcs and Corona are whole counts stored as int, while Leaps and Sparks are floats.
        /// </summary>
        public int Arcs;
        public float Stray;
        public float Duty;
        public float ArcWidth;
        public float Jolt;
        public float Forks;
        public float Pulse;
        public float PulseSpeed;
        public float PulseGap;
        public float Leaps;
        public float LeapReach;
        public int Corona;
        public float CoronaReach;
        public float BallGlow;
        public bool Orbit;
        public float Sparks;
        public float Burst;
    }
}
