using UnityEngine;

namespace BrateNo
{
    /// <summary>Enemy model identifiers for AI to reference.</summary>
    public enum EnemyModel
    {
        Smiler,
        Crawler,
        Wailer,
        Skinwalker,
        Bloomjaw,
        Stalker,
        Mother,
        GraveRat,
        GallowsHound,
        Falseborn,
        Cagebearer,
        Hollowback,
        Chainbound,
        AshDeacon,
        BelfryFiend,
        MothersHand,
        StarvedSeraph,
        HollowSaint,
        OrbitingEyes,
        ChoirWailer,
        AntleredPursuer,
        SplitBloomjaw,
        VeiledStalker,
        TowerArcher,
        RatKing,
        Gatehound,
        Gaoler,
        Procession,
        UnbornSky,
        Bat,
        Housefly,
    }

    /// <summary>
    /// No-alloc monster context. Enemies build this on the stack each frame.
    /// </summary>
    public struct MonsterInput
    {
        /// <summary>
        /// Frame delta in seconds.
        /// </summary>
        public float Dt;
        public float Time;

        public Vector3 Velocity;
        public float Speed;

        /// <summary>
        /// Vector from this enemy to what it chases; Distance is its length, kept so each frame
        /// does not recompute it.
        /// </summary>
        public Vector3 ToTarget;
        public float Distance;

        /// <summary>
        /// Attack, Spawn and Death are progress values the body poses from.
        /// </summary>
        public float Attack;
        public float Spawn;
        public float Death;
        public bool Hurled;
        public bool Melee;

        /// <summary>World position of the acting body.</summary>
        public Vector3 Target;

        /// <summary>Floor height at this enemy's foot, for legs to plant against.</summary>
        public float GroundY;

        /// <summary>How far it is holding pose because it has climbed onto something, 0..1.</summary>
        public float Climb;

        /// <summary>Where in its walk cycle, at the moment it grabbed.</summary>
        public float ClimbPhase;
    }
}
