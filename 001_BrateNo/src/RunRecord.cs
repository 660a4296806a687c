using System;
using UnityEngine;

namespace BrateNo
{
    /// <summary>One finished run, kept for the high scores table.</summary>
    [Serializable]
    public class RunRecord
    {
        public string Id;
        public string CharacterId;
        public string CharacterName;
        public float Seconds;
        public int Kills;
        public long Gold;
        public int Level;
        public int Stage;
        public string Region;
        public int Difficulty;
        public int Ending;
        public bool Won;
        public long When;
        public int Players;
        public string Crew;
        public bool Revived;
        public int Heat;
        public string Daily;
        public int Medals;
        /// <summary>
        /// Not serialized, so a record saved locally always loads with no Player and counts as
        /// offline.
        /// </summary>
        [NonSerialized] public string Player;    // who set it, when pulled from the server
        /// <summary>Optional loadout snapshot. Older records omit it and stay displayable/importable.</summary>
        public RunLoadout Loadout;

        /// <summary>
        /// Records without a loadout or with no stats read as having none, so older records still
        /// display.
        /// </summary>
        public bool HasLoadout => Loadout != null && Loadout.Stats != null && Loadout.Stats.Count > 0;
        public bool Online => Player != null;

        public RunEnding Outcome => (RunEnding)Ending;
        public bool Coop => Players > 1;

        /// <summary>The board's number for this run: larger is always better.</summary>
        public double Value(ScoreBoard board)
        {
            switch (board)
            {
                case ScoreBoard.Kills: return Kills;
                case ScoreBoard.Gold: return Gold;
                case ScoreBoard.Level: return Level;
                default: return Seconds;
            }
        }
    }
}
