using System.Collections.Generic;
using BrateNo;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>The comic of a run: which panels its pages keep, and what a scene's words say.</summary>
    public class ComicTests
    {
        static ComicPanel Panel(int seq, float score, float runTime = 400f) => new ComicPanel { Seq = seq, Score = score, RunTime = runTime };

        [Fact]
        public void Pages_KeepTheOpeningTheFinalAndTheStrongest_InTheOrderTheyHappened()
        {
            var panels = new List<ComicPanel>();
            var opening = Panel(1, 5f); opening.Opening = true;
            panels.Add(opening);
            var byScore = new Dictionary<float, ComicPanel>();
            for (int i = 0; i < 16; i++) { var p = Panel(2 + i, 10f + i * 2f); panels.Add(p); byScore[p.Score] = p; }
            var top = new[] { Panel(30, 90f), Panel(20, 80f), Panel(25, 70f) };
            panels.AddRange(top);
            // Two equal moments: the older one has aged out of its place.
            var old50 = Panel(19, 50f, 100f);
            var new50 = Panel(28, 50f, 390f);
            panels.Add(old50); panels.Add(new50);
            // A shot that failed is no panel, however strong.
            var failed = Panel(29, 99f); failed.Failed = true;
            panels.Add(failed);
            var final = Panel(40, 1f); final.Final = true;
            panels.Add(final);

            // A short run: one page of six.
            Assert.Equal(1, ComicStory.PageCount(panels, 400f));
            List<List<ComicPanel>> pages = ComicStory.Pages(panels, 400f);
            List<ComicPanel> page = Assert.Single(pages);
            Assert.Equal(new[] { opening, top[1], top[2], new50, top[0], final }, page);

            // A long run earns pages, three here, evenly filled; still in run order, first to last.
            Assert.Equal(3, ComicStory.PageCount(panels, 1000f));
            pages = ComicStory.Pages(panels, 1000f);
            Assert.Equal(3, pages.Count);
            var all = new List<ComicPanel>();
            foreach (var p in pages) { Assert.Equal(ComicStory.PerPage, p.Count); all.AddRange(p); }
            Assert.Same(opening, all[0]);
            Assert.Same(final, all[all.Count - 1]);
            for (int i = 1; i < all.Count; i++) Assert.True(all[i - 1].Seq < all[i].Seq);
            Assert.DoesNotContain(failed, all);
            // 16 of the 21 unpinned usable panels: by strength at 1000 s, the oldest and weakest drop.
            foreach (var t in top) Assert.Contains(t, all);
            Assert.DoesNotContain(byScore[10f], all);
            Assert.DoesNotContain(byScore[12f], all);

            // The panel to cull when more are held than kept: the weakest, never a pinned one.
            Assert.Same(byScore[10f], ComicStory.Weakest(panels, 400f, 20));
            Assert.Null(ComicStory.Weakest(panels, 400f, 22));
            var pinnedOnly = new List<ComicPanel> { opening, final };
            Assert.Null(ComicStory.Weakest(pinnedOnly, 400f, 0));
            Assert.Equal(0, ComicStory.PageCount(new List<ComicPanel> { failed }, 400f));
            Assert.Empty(ComicStory.Pages(new List<ComicPanel>(), 400f));
        }

        [Fact]
        public void ASceneReadsItsHeroZoneHealthAndCrowd()
        {
            var scene = new ComicScene { Hero = "Rope Boy", Zone = "the Bailey", Health = 0.456f };
            Assert.Equal(46, scene.HealthPercent);
            Assert.Null(scene.Crowd);

            scene.Count = 1; scene.Kind = "grave rat"; scene.KindCount = 1;
            Assert.Equal("a grave rat", scene.Crowd);
            Assert.Equal("swallows", scene.Verb("swallows", "swallow"));

            scene.Count = 3; scene.KindCount = 3;
            Assert.Equal("three grave rats", scene.Crowd);
            Assert.Equal("swallow", scene.Verb("swallows", "swallow"));

            scene.Count = 12; scene.KindCount = 7;
            Assert.Equal("twelve monsters", scene.Crowd);
            scene.Count = 15;
            Assert.Equal("15 monsters", scene.Crowd);

            scene.Health = 1.7f;
            Assert.Equal(100, scene.HealthPercent);
        }
    }
}
