/*
 * Holds the shared numbers for the damage-over-time and buff statuses, a display colour for each
 * StatusKind, and the models that count as undead for the blessed bonus. All of it is static and
 * fixed at compile time, so changing a value here changes it for every user.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Tunables for the VFX-pass statuses.</summary>
    public static class StatusTuning
    {
        public const float TickInterval = 0.5f;                     // seconds between DoT hits
        public const float BossScale = 0.5f;
        /// <summary>
        /// With TickInterval 0.5, a 3-second burn spans 6 tick intervals and a 4-second bleed spans
        /// 8.
        /// </summary>
        public const float BurnSeconds = 3f;
        public const float BurnDpsShare = 0.2f;
        public const float BurnSpreadChance = 0.1f;
        public const float BurnSpreadRange = 1.5f;
        public const float ChargedSeconds = 4f;
        public const float ChargedArcShare = 0.4f;
        public const float ChargedArcRange = 4f;
        public const float BleedSeconds = 4f;
        public const int MaxBleedStacks = 5;
        public const float BleedPerMeterShare = 0.04f;
        public const float MaxBleedSpeed = 8f;
        public const float BlessedSeconds = 4f;
        public const float BlessedBonus = 0.2f;
        public const float BlessedUndeadBonus = 0.25f;
        public const float WetSeconds = 4f;
        public const float SlimedSeconds = 4f;
        /// <summary>
        /// These caps limit how many status emitters exist, how far away they show and how many arc
        /// effects are spawned per frame.
        /// </summary>
        public const int MaxStatusEmitters = 40;
        public const float EmitterRange = 40f;
        public const int MaxArcFxPerFrame = 6;

        /// <summary>
        /// Any kind that has no case of its own falls through to the default and gets SlimeColor.
        /// </summary>
        public static Color ColorOf ( StatusKind s )
        {
            switch ( s )
            {
                case StatusKind.Burning: return BurnColor;
                case StatusKind.Charged: return ShockColor;
                case StatusKind.Bleeding: return BleedColor;
                case StatusKind.Blessed: return HolyColor;
                case StatusKind.Wet: return WetColor;
                default: return SlimeColor;
            }
        }

        /// <summary>
        /// These are static readonly rather than const because Color is a struct, and C# allows
        /// const only for built-in types.
        /// </summary>
        public static readonly Color BurnColor = new Color ( 1f, 0.5f, 0.12f );
        public static readonly Color ShockColor = new Color ( 0.6f, 0.85f, 1f );        // sky blue
        public static readonly Color BleedColor = new Color ( 0.75f, 0.06f, 0.08f );
        public static readonly Color HolyColor = new Color ( 1f, 0.92f, 0.55f );        // gold
        public static readonly Color WetColor = new Color ( 0.45f, 0.7f, 1f );
        public static readonly Color SlimeColor = new Color ( 0.55f, 0.75f, 0.25f );

        /// <summary>What counts as undead for blessed.</summary>
        public static readonly EnemyModel[] Undead =
            { EnemyModel.TowerArcher, EnemyModel.Wailer, EnemyModel.ChoirWailer, EnemyModel.AshDeacon, EnemyModel.HollowSaint, EnemyModel.GallowsHound, EnemyModel.Chainbound };
    }
}
