using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Picks the panels a run's comic keeps and lays them out as pages: the opening and the final
    /// panel always, then the strongest moments, told in the order they happened. A page holds at
    /// most six panels (the most HUD's page layout has), and a longer run earns more pages.
    /// </summary>
    public static class ComicStory
    {
        public const int PerPage = 6;
        const int MaxPages = 4;
        /// <summary>Run time that earns each further page.</summary>
        const float PageSeconds = 420f;
        /// <summary>Score a panel loses per second of age when two are otherwise close.</summary>
        const float AgeCost = 0.02f;

        public static int PageCount(List<ComicPanel> panels, float runTime)
        {
            int usable = 0;
            foreach (ComicPanel p in panels) if (Usable(p)) usable++;
            if (usable == 0) return 0;
            int pages = Mathf.Clamp(Mathf.CeilToInt(runTime / PageSeconds), 1, MaxPages);
            // A page is never left with fewer than three panels just because the run was long.
            return Mathf.Clamp(Mathf.Min(pages, Mathf.CeilToInt(usable / 3f)), 1, MaxPages);
        }

        public static List<List<ComicPanel>> Pages(List<ComicPanel> panels, float runTime)
        {
            var pages = new List<List<ComicPanel>>();
            int count = PageCount(panels, runTime);
            if (count == 0) return pages;

            var chosen = new List<ComicPanel>();
            var rest = new List<ComicPanel>();
            foreach (ComicPanel p in panels)
            {
                if (!Usable(p)) continue;
                if (p.Pinned) chosen.Add(p); else rest.Add(p);
            }
            rest.Sort((a, b) => Strength(b, runTime).CompareTo(Strength(a, runTime)));
            for (int i = 0; i < rest.Count && chosen.Count < count * PerPage; i++) chosen.Add(rest[i]);
            chosen.Sort((a, b) => a.Seq.CompareTo(b.Seq));

            // Spread evenly: 13 panels over 3 pages gives 5, 4, 4.
            int at = 0;
            for (int page = 0; page < count; page++)
            {
                int take = (chosen.Count - at) / (count - page) + ((chosen.Count - at) % (count - page) > 0 ? 1 : 0);
                pages.Add(chosen.GetRange(at, Mathf.Min(take, PerPage)));
                at += take;
            }
            return pages;
        }

        /// <summary>
        /// The panel to drop when more than <paramref name="kept"/> unpinned panels are held: the
        /// lowest score, older panels losing a little, never the opening or the final one.
        /// </summary>
        public static ComicPanel Weakest(List<ComicPanel> panels, float runTime, int kept)
        {
            ComicPanel weakest = null;
            float low = float.MaxValue;
            int loose = 0;
            foreach (ComicPanel p in panels)
            {
                if (p.Pinned) continue;
                loose++;
                float s = Strength(p, runTime);
                if (s < low) { low = s; weakest = p; }
            }
            return loose > kept ? weakest : null;
        }

        static bool Usable(ComicPanel p) => p != null && (!p.Failed || p.Pinned);

        static float Strength(ComicPanel p, float runTime) => p.Score - Mathf.Max(0f, runTime - p.RunTime) * AgeCost;
    }
}
