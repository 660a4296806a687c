/*
 * Checks that Collectibles keeps a card binder in collection.json under persistentDataPath and
 * that what it reports survives a reset of its statics. Each Restart calls the class's static
 * ResetStatics hook, so every assert after one shows only what outlives a reset. One Collect call,
 * then a second of the same card and finish, then two pack rolls are checked for count, best
 * finish, first-pulled date, unseen flags and packs opened. The file is deleted before and after
 * the test, so it starts from an empty binder and leaves none behind.
 */
using System;
using System.IO;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>The collector-card binder across restarts: a restart is the game's own ResetStatics hook.</summary>
    [Collection(PlayerLoopCollection.Name)]
    public class CollectiblesTests
    {
        /// <summary>
        /// Borrows EnemyTests.ResetStatics, which finds a static method named ResetStatics on the
        /// type by reflection and calls it with no arguments.
        /// </summary>
        static void Restart() => EnemyTests.ResetStatics(typeof(Collectibles));

        [Fact]
        public void PullsAreSavedAndReadBack_WithFinishAndFirstPulledDate_AndMarkSeenClearsUnseen()
        {
            // The binder lives in persistentDataPath, which the stand-in fixes on first use: a folder of
            // the tests' own unless something earlier in this process fixed one.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "brateno-game-tests-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Application.persistentDataPath);
            string file = Path.Combine(Application.persistentDataPath, "collection.json");
            // A binder left by an earlier run would break the zero counts asserted below, so it is
            // removed before the first reset.
            if (File.Exists(file)) File.Delete(file);
            Restart();
            Assert.True(Progression.Tracking);
            try
            {
                Collectible card = Collectibles.All[3], other = Collectibles.All[5];
                Assert.Equal(0, Collectibles.UniqueOwned);

                // The one-second margin on each side of the Collect call sets the window the saved
                // first-pulled time must fall in.
                DateTime before = DateTime.Now.AddSeconds(-1);
                Collectibles.Pull pull = Collectibles.Collect(new Collectibles.Pull { Card = card, Finish = CardFinish.Shiny });
                DateTime after = DateTime.Now.AddSeconds(1);
                Assert.True(pull.IsNew);
                Assert.Equal(1, pull.Count);
                Assert.True(File.Exists(file));

                Restart();
                Assert.Equal(1, Collectibles.Owned(card, CardFinish.Shiny));
                Assert.Equal(0, Collectibles.Owned(card, CardFinish.Common));
                // BestOwned gives the finish as its int value, and -1 for a card with no copy at
                // all, as the next line shows.
                Assert.Equal((int)CardFinish.Shiny, Collectibles.BestOwned(card));
                Assert.Equal(-1, Collectibles.BestOwned(other));
                Assert.Equal(1, Collectibles.UniqueOwned);
                Assert.Equal(1, Collectibles.SubjectsOwned);
                // Hits counts copies pulled, not distinct cards: 1 here, 2 after the second Shiny
                // pull, while UniqueOwned stays 1.
                Assert.Equal(1, Collectibles.Hits);
                DateTime? first = Collectibles.FirstPulled(card, CardFinish.Shiny);
                Assert.True(first.HasValue);
                Assert.InRange(first.Value, before, after);
                Assert.Null(Collectibles.FirstPulled(card, CardFinish.Mythic));

                // New until seen, and seen for good once marked.
                Assert.True(Collectibles.IsUnseen(card, CardFinish.Shiny));
                Assert.True(Collectibles.AnyUnseen(card));
                Assert.False(Collectibles.AnyUnseen(other));
                Assert.Equal(1, Collectibles.UnseenCount);
                // After MarkSeen, UnseenCount drops from 1 to 0, and the next reset shows the seen
                // mark was saved.
                Collectibles.MarkSeen(card, CardFinish.Shiny);
                Assert.False(Collectibles.IsUnseen(card, CardFinish.Shiny));
                Assert.Equal(0, Collectibles.UnseenCount);
                Restart();
                Assert.False(Collectibles.AnyUnseen(card));
                Assert.Equal(0, Collectibles.UnseenCount);

                // A second copy counts up, keeps its first date and is new to the eye again.
                Collectibles.Pull again = Collectibles.Collect(new Collectibles.Pull { Card = card, Finish = CardFinish.Shiny });
                Assert.False(again.IsNew);
                Assert.Equal(2, again.Count);
                Restart();
                Assert.Equal(2, Collectibles.Owned(card, CardFinish.Shiny));
                Assert.Equal(first, Collectibles.FirstPulled(card, CardFinish.Shiny));
                Assert.True(Collectibles.IsUnseen(card, CardFinish.Shiny));
                Assert.Equal(1, Collectibles.UniqueOwned);
                Assert.Equal(2, Collectibles.Hits);

                // Packs opened are counted whether or not they hold a card.
                int packs = Collectibles.PacksOpened;
                // A roll of 0f is made twice and the out card is discarded: each roll raises
                // PacksOpened by one, whatever it yields.
                Collectibles.RollPack(0f, out _);
                Collectibles.RollPack(0f, out _);
                Restart();
                Assert.Equal(packs + 2, Collectibles.PacksOpened);
            }
            finally
            {
                // The binder is removed and the statics are reset again, so later tests in the
                // collection see no cards from this one.
                if (File.Exists(file)) File.Delete(file);
                Restart();
            }
        }
    }
}
