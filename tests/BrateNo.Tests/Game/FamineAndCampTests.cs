/*
 * Checks that the Famine curse halves the hearts that elite bonus drops produce. It also checks
 * that a demi-boss camp, once the player steps into it and its fighter is hurt below half health,
 * applies its Enraged trait. Setup clears the enemy registry, resets curses and Pickup's statics
 * and makes a World.Root. Dispose undoes the same and also destroys the player and the Managers
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>
    /// The Curse of Famine's cost on the hearts kills drop, and a roused demi-boss camp's fighter. The charge
    /// torches a built stage scatters are checked in StageTests.
    /// </summary>
    [Collection(PlayerLoopCollection.Name)]
    public class FamineAndCampTests : System.IDisposable
    {
        readonly GameObject managers = new GameObject("Managers");
        GameObject player;

        public FamineAndCampTests()
        {
            EnemyRegistry.Clear();
            Curses.Reset();
            EnemyTests.ResetStatics(typeof(Pickup));
            World.Root = new GameObject("World (test)").transform;
        }

        public void Dispose()
        {
            EnemyRegistry.Clear();
            Curses.Reset();
            if (player != null) Object.DestroyImmediate(player);
            Object.DestroyImmediate(managers);
            Object.DestroyImmediate(World.Root.gameObject);
            World.Root = null;
            EnemyTests.ResetStatics(typeof(Pickup));
        }

        [Fact]
        public void UnderFamine_KillsDropHalfTheHearts()
        {
            PickupSpawner pickups = managers.AddComponent<PickupSpawner>();
            int Hearts()
            {
                // Both batches reseed UnityEngine.Random with 34 and draw the same sequence, so
                // the gap between them comes from the curse, not from chance.
                Random.InitState(34);
                // Counted against a baseline, because the first batch's hearts are still active
                // when the second batch runs.
                int before = Pickup.Active.Count(p => p.Kind == PickupKind.Health);
                for (int i = 0; i < 1000; i++) pickups.BonusDrop(new Vector3(0f, 0f, i * 0.01f), elite: true);
                return Pickup.Active.Count(p => p.Kind == PickupKind.Health) - before;
            }

            int plain = Hearts();
            Curses.Take(CurseKind.Famine);
            int famine = Hearts();
            // About one elite drop in five gives a heart without the curse (150 to 250 of 1000).
            // Under Famine the share must fall to between 0.4 and 0.6 of that.
            Assert.InRange(plain, 150, 250);
            Assert.InRange(famine / (float)plain, 0.4f, 0.6f);
        }

        [Fact]
        public void ARousedCampsDemiBoss_RunsItsMoves()
        {
            managers.AddComponent<EnemySpawner>();
            player = new GameObject("Player", typeof(CharacterController), typeof(PlayerStats), typeof(PlayerHealth),
                typeof(PlayerController), typeof(Player));
            DemiBoss boss = DemiBoss.Generate(1, new System.Random(3), new HashSet<EnemyModel>(), new HashSet<string>(), 0,
                given: new[] { DemiTrait.Enraged });
            // Only Enraged is left among the traits, so the damage change checked below comes from
            // that trait alone.
            boss.traits.RemoveAll(t => t != DemiTrait.Enraged);
            // Create is non-public and is reached by reflection. It takes the world root, the camp
            // position at the origin, the boss, 1 and (0, 0, 60).
            var camp = (DemiBossCamp)typeof(DemiBossCamp).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { World.Root, Vector3.zero, boss, 1, new Vector3(0f, 0f, 60f) });
            MethodInfo update = typeof(DemiBossCamp).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

            // Stepping into the ring raises and rouses it; hurt below half, its fighter runs its traits:
            // Enraged hits harder.
            player.transform.position = new Vector3(0f, 0f, 3f);
            // The player stands 3 from the camp's centre, and one Update call is enough to rouse
            // it.
            update.Invoke(camp, null);
            Assert.True(camp.Roused);
            Enemy body = camp.Enemy;
            // 60% of max health is taken, leaving 40%, which is below the half mark the traits
            // wait for.
            body.TakeDamage(body.MaxHealth * 0.6f);
            Assert.True(body.Health < body.MaxHealth * 0.5f);
            float damage = body.Damage;
            update.Invoke(camp, null);
            // One more Update applies Enraged: damage rises by a factor of 1.3, compared to 3
            // decimal places.
            Assert.Equal(damage * 1.3f, body.Damage, 3);
        }
    }
}
