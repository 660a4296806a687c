using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// What a comic panel's words can say about its shot: the hero, the place, the hero's health
    /// and the enemies in frame (how many, and the most common kind).
    /// </summary>
    public class ComicScene
    {
        static readonly string[] Numbers = { "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };

        public string Hero;
        public string Zone;
        public float Health;
        public int Count;
        public string Kind;
        public int KindCount;

        public int HealthPercent => Mathf.RoundToInt(Mathf.Clamp01(Health) * 100f);

        /// <summary>
        /// The enemies in frame as a phrase, or null when there are none: "a grave rat",
        /// "three grave rats", or "fifteen monsters" when the kinds are mixed.
        /// </summary>
        public string Crowd
        {
            get
            {
                if (Count <= 0) return null;
                if (Count == 1) return ComicMoments.Article(Kind);
                string n = Count < Numbers.Length ? Numbers[Count] : Count.ToString();
                return n + " " + (KindCount == Count ? ComicMoments.Plural(Kind) : "monsters");
            }
        }

        /// <summary>The verb that agrees with the crowd: one enemy takes the singular.</summary>
        public string Verb(string singular, string plural)
        {
            return Count == 1 ? singular : plural;
        }
    }
}
