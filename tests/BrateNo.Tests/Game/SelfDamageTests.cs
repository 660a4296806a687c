/*
 * Builds a bare player at (300, 1, 300) with stats, health, experience and 100 max health. Each
 * test fires one self-damage source directly and compares the health lost with that source's
 * public share. The enemy registry, the world root and the statics of gas clouds, wet patches,
 * status zones and lures are reset in both the constructor and Dispose, so a leftover cloud or
 * zone cannot reach the next player. Because Lost is max minus current health, a 0.02 share reads
 * as 2 points lost.
 */
using System;
using System.Linq;
using System.Reflection;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>
    /// The self-damage the cards and tips tell the player of, the clown's mines among it, and the nuke's slice off
    /// a boss, on a bare player of 100 max health and no armor.
    /// </summary>
    [Collection(PlayerLoopCollection.Name)]
    public class SelfDamageTests : IDisposable
    {
        /// <summary>
        /// Types whose static state is reset at both setup and teardown.
        /// </summary>
        static readonly Type[] Statics = { typeof(GasCloud), typeof(WetPatch), typeof(StatusZone), typeof(Lure) };
        readonly Player player;

        public SelfDamageTests()
        {
            EnemyRegistry.Clear();
            foreach (Type t in Statics) EnemyTests.ResetStatics(t);
            World.Root = new GameObject("World (test)").transform;
            var go = new GameObject("Player");
            go.transform.position = new Vector3(300f, 1f, 300f);
            go.AddComponent<PlayerStats>();
            go.AddComponent<PlayerHealth>();
            go.AddComponent<PlayerExperience>();
            player = go.AddComponent<Player>();
            // Confirms the 100 max health that every expected share below is scaled by.
            Assert.Equal(100f, player.Health.Current);
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(player.gameObject);
            EnemyRegistry.Clear();
            UnityEngine.Object.DestroyImmediate(World.Root.gameObject);
            World.Root = null;
            foreach (Type t in Statics) EnemyTests.ResetStatics(t);
        }

        /// <summary>
        /// One unit below the player's position; the tests place their sources relative to this
        /// point.
        /// </summary>
        Vector3 Feet => player.Position + Vector3.down;
        float Lost => player.Health.Max - player.Health.Current;

        /// <summary>
        /// Invokes a parameterless non-public instance method on the object's runtime type.
        /// </summary>
        static object Call(object on, string method) =>
            on.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(on, null);

        static readonly EnemyDefinition Smiler = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 200f, damage = 1f, speed = 1f, xp = 1f };

        // ---- 1. Interaction.HurtPlayer ----

        [Fact]
        public void AFusionsSelfHit_TakesItsShareOfMaxHealth()
        {
            // Coming Apart at the Seams + Lightning: a decoy bursting within 4 m of the player costs them 2%.
            var host = player.gameObject.AddComponent<FusionHost>();
            // Single throws unless the mascot catalogue yields exactly one seams:zap interaction.
            Interaction seams = FusionCatalog.Create("mascot").Single(i => i.Id == "seams:zap");
            typeof(Interaction).GetMethod("Bind", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(seams, new object[] { host });
            // Bind attaches the interaction to the host, and Stage is then set to 1, both through
            // reflection.
            typeof(Interaction).GetProperty("Stage").SetValue(seams, 1);
            try
            {
                SeamDecoy.Spawn(null, Feet + Vector3.right, SeamDecoy.Piece.Belly);
                Lure.Active.OfType<SeamDecoy>().Single().TakeHit(1000f);
                // The decoy bursts one unit to the side, inside the 4 m reach, and 2 points lost
                // out of 100 is the 2% share.
                Assert.Equal(2f, Lost, 3);
            }
            finally { seams.OnUnbind(); }
        }

        // ---- 2. Self-damage switched on by cells ----

        [Fact]
        public void AGasBurst_HurtsThePlayerInReach_WhenACellSaysSo()
        {
            GasCloud.HurtsPlayer = true;
            GasCloud.Spawn(Feet, 3f, 10f, 0f);
            GasCloud cloud = GasCloud.Active.Single();
            // Lit with no delay, then burst directly through the private method instead of waiting
            // on Update.
            cloud.Light(Element.Fire, 0f);
            Call(cloud, "Burst");
            Assert.Equal(100f * GasCloud.SelfShare, Lost, 3);
        }

        [Fact]
        public void TheJanitorsCircuit_HurtsThePlayerInALivePool_WhenACellSaysSo()
        {
            var kit = player.gameObject.AddComponent<NightJanitorKit>();
            kit.CircuitHurtsPlayer = true;
            WetPatch puddle = WetPatch.Create();
            puddle.Init(kit, Feet, 2f, 5f, false, null);
            puddle.gameObject.SetActive(true);
            // A node in reach makes the puddle under the player live.
            kit.CircuitNodes.Add(Feet + Vector3.right * 2f);
            Call(kit, "RunCircuit");
            Assert.Equal(100f * NightJanitorKit.CircuitSelfShare, Lost, 3);
        }

        [Fact]
        public void AnElectrocute_FindsAWetPlayerInItsRange()
        {
            Enemy e = EnemyTests.Spawn(Smiler, Feet + Vector3.right * 2f);
            // A steam zone at the player's feet, 2 m from the enemy that the electrocute is run
            // from.
            StatusZone.Spawn(StatusZone.Kind.Steam, Feet, 2f, 5f);
            StatusReactions.RunJump(e, ReactionId.Electrocute, 10f);
            Assert.Equal(100f * StatusReactions.ElectrocuteSelfShare, Lost, 3);
        }

        [Fact]
        public void AClownsMine_BurnsThePlayerInItsBlast_WhenACellSaysSo()
        {
            // Hydrogen Hindenburg at stage 2: a mine popping at the player's side takes the card's 2.5%.
            var kit = player.gameObject.AddComponent<BirthdayClownKit>();
            kit.MinesHurtPlayer = true;
            // Half a metre from the feet, well inside the blast.
            kit.DropMine(Feet + Vector3.right * 0.5f);
            kit.Mines.Single().Pop(1f);
            Assert.Equal(100f * BirthdayClownKit.MineSelfShare, Lost, 3);
        }

        // ---- 3. NukeBlast.Detonate ----

        [Fact]
        public void ANuke_WipesTheHorde_AndTakesATenthOffABoss()
        {
            Vector3 ground = new Vector3(-300f, 0f, -300f);
            Enemy boss = EnemyTests.Spawn(Smiler, ground + Vector3.right * 5f, boss: true);
            Enemy grunt = EnemyTests.Spawn(Smiler, ground + Vector3.left * 5f);
            Assert.Equal(1, NukeBlast.Detonate(ground));
            Assert.False(grunt.IsAlive);
            Assert.True(boss.IsAlive);
            // The boss keeps 1 - BossShare of its max; with a tenth taken, a 200 max drops to 180.
            Assert.Equal(boss.MaxHealth * (1f - NukeBlast.BossShare), boss.Health, 2);
        }
    }
}
