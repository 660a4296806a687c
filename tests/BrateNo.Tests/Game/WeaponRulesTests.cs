/*
 * Tests that weapons follow their rules, driven by hand with no running game loop. Each test gets
 * a fresh world root and a hero carrying a PlayerStats, with an empty enemy registry. Weapons are
 * equipped as children of that hero, and enemies come from EnemyTests.Spawn. Private members such
 * as TryFire and Update are reached by reflection, and time moves only when a test calls Frame.
 * Results are read back from the objects that firing leaves under World.Root. Since the registry
 * and the world root are static, the shared collection keeps these tests from running alongside
 * others that use them.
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
    /// Weapons doing what their texts say: the Lunch Lady's spray drops and the
    /// Photographer's fire photos. A hero's weapon sits under a PlayerStats, as the game equips it.
    /// </summary>
    [Collection(PlayerLoopCollection.Name)]
    public class WeaponRulesTests : IDisposable
    {
        /// <summary>
        /// Parent of every equipped weapon; it is destroyed in Dispose together with its weapons.
        /// </summary>
        readonly GameObject hero;

        public WeaponRulesTests()
        {
            // Clearing the registry first keeps enemies from an earlier test out of targeting.
            EnemyRegistry.Clear();
            // Set before anything spawns, because the tests find globs, photos and hooks by
            // searching under this root.
            World.Root = new GameObject("World (test)").transform;
            hero = new GameObject("Player");
            hero.AddComponent<PlayerStats>();
        }

        public void Dispose()
        {
            EnemyRegistry.Clear();
            UnityEngine.Object.DestroyImmediate(hero);
            UnityEngine.Object.DestroyImmediate(World.Root.gameObject);
            // Nulled after destruction so that no later code reaches a destroyed transform.
            World.Root = null;
        }

        T Equip<T>() where T : Weapon
        {
            var go = new GameObject(typeof(T).Name);
            // With false, the weapon takes a zero local offset and so sits exactly at the hero.
            go.transform.SetParent(hero.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// At 1000 health the enemy survives the hits, so its Health can be compared with MaxHealth
        /// afterwards.
        /// </summary>
        static readonly EnemyDefinition Smiler = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 1000f, damage = 1f, speed = 1f, xp = 1f };

        static Enemy Spawn(Vector3 ground) => EnemyTests.Spawn(Smiler, ground);

        /// <summary>
        /// Looks up only non-public instance methods; if the name is missing, GetMethod returns
        /// null and Invoke throws.
        /// </summary>
        static object Call(object on, string method, params object[] args)
            => on.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(on, args);

        // The stand-in's loop steps time at the start of each frame; a test steps it the same way.
        internal static void Frame(float dt)
            => typeof(Time).GetMethod("Advance", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { dt });

        [Fact]
        public void ALunchLadyVolley_ThrowsDropsHalfTheSizeOfItsServing()
        {
            var ladle = Equip<DailySpecialWeapon>();
            Spawn(new Vector3(6f, 0f, 0f));
            // An enemy at x 6 is in place, and TryFire is expected to report that it fired.
            Assert.True((bool)Call(ladle, "TryFire"));

            // No banked servings: one serving at 0.85 of the volley, and beside it four drops at half that.
            SlopGlob[] globs = World.Root.GetComponentsInChildren<SlopGlob>();
            SlopGlob serving = Assert.Single(globs, g => !g.Spatter);
            // Each drop should be half the serving: 0.85 × 0.5 = 0.425, compared to 4 decimal
            // places.
            Assert.Equal(0.85f, serving.Size, 4);
            Assert.Equal(4, globs.Count(g => g.Spatter));
            Assert.All(globs.Where(g => g.Spatter), d => Assert.Equal(0.425f, d.Size, 4));
        }

        [Fact]
        public void AFirePhoto_BurnsAwayAtEitherEndOfItsFlight()
        {
            var camera = Equip<SayCheeseWeapon>();
            camera.FireLevel = 1;
            Enemy subject = Spawn(new Vector3(0f, 0f, 40f));

            // Out of time: its 1.1 s of flight run out in the open.
            Silhouette spent = Silhouette.Take(subject);
            spent.Release(camera, new Vector3(0f, 1f, 0f), Vector3.left);
            // Twelve frames of 0.1 s make 1.2 s, which is past the 1.1 s flight; the loop stops as
            // soon as the photo is no longer Flying.
            for (int i = 0; i < 12 && spent.Flying; i++) { Frame(0.1f); Call(spent, "Update"); }
            Assert.True(spent.transform.Find("Burn") != null, "an expired fire photo did not burn away");

            // Out of pierce: it flies through as many enemies as it pierces.
            Silhouette through = Silhouette.Take(subject);
            through.Release(camera, new Vector3(0f, 1f, 0f), Vector3.forward);
            // This adds GhostPierce − 1 enemies behind the one at z 3, so the photo's path holds
            // exactly GhostPierce enemies; with a pierce of 3 they stand at 3, 3.3 and 3.6.
            for (int k = 1; k < camera.GhostPierce; k++) Spawn(new Vector3(0f, 0f, 3f + k * 0.3f));
            Spawn(new Vector3(0f, 0f, 3f));
            for (int i = 0; i < 12 && through.Flying; i++) { Frame(0.05f); Call(through, "Update"); }
            Assert.True(through.transform.Find("Burn") != null, "a fire photo out of pierce did not burn away");
        }

        [Fact]
        public void ANeonSignShatter_StrikesEveryEnemyItsCritBottlesMarked()
        {
            var bottle = Equip<BottleWeapon>();
            var host = hero.AddComponent<FusionHost>();
            typeof(FusionHost).GetProperty("Zap").SetValue(host, Equip<LightningWeapon>());
            typeof(FusionHost).GetProperty("Signature").SetValue(host, bottle);
            Interaction neon = FusionCatalog.Create("drunkunc").Single(i => i.Name == "Neon Sign");
            typeof(Interaction).GetMethod("Bind", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(neon, new object[] { host });
            // Stage 1 is set directly, so the test does not depend on any levelling.
            typeof(Interaction).GetProperty("Stage").SetValue(neon, 1);
            try
            {
                // The two marks are 40 apart, one on each side of a shatter at the origin, so
                // striking both depends on their marks.
                Enemy a = Spawn(new Vector3(20f, 0f, 0f)), b = Spawn(new Vector3(-20f, 0f, 0f));
                neon.OnWeaponHit(bottle, a, 1f, true);
                neon.OnWeaponHit(bottle, b, 1f, true);
                Call(neon, "OnShatter", Vector3.zero, 1f, 1f, false);
                Assert.True(a.Health < a.MaxHealth, "the first mark was not struck");
                Assert.True(b.Health < b.MaxHealth, "the second mark was not struck");
            }
            finally { neon.OnUnbind(); }
        }

        [Fact]
        public void AFinalNoticePlainHookLandingFirst_LeavesTheBrandToTheLitHook()
        {
            var chain = Equip<FinalNoticeWeapon>();
            // Four level-ups take the chain from level 1 to level 5.
            for (int i = 1; i < 5; i++) chain.LevelUp(); // two hooks from level 5
            bool lit = false;
            // The assignment inside the expression sets lit on the first call, so only that call
            // returns true and only one hook is lit.
            chain.LightFuse = () => !lit && (lit = true);
            Enemy branded = null;
            int brands = 0;
            chain.Branded += e => { branded = e; brands++; };
            // Biggest first: the lit hook goes to the far one, the plain hook lands first on the near one.
            Enemy far = EnemyTests.Spawn(new EnemyDefinition { name = "Test Big", model = EnemyModel.Smiler, health = 5000f, damage = 1f, speed = 1f, xp = 1f }, new Vector3(12f, 0f, 0f));
            Enemy near = Spawn(new Vector3(3f, 0f, 0f));

            Assert.True((bool)Call(chain, "TryFire"));
            RepoHook[] hooks = World.Root.GetComponentsInChildren<RepoHook>();
            Assert.Equal(2, hooks.Length);
            // Twenty frames of 0.05 s make 1 s; only hooks that are still active get an Update.
            for (int i = 0; i < 20; i++) { Frame(0.05f); foreach (var h in hooks) if (h.gameObject.activeSelf) Call(h, "Update"); }

            Assert.True(far.Health < far.MaxHealth && near.Health < near.MaxHealth, "both hooks did not land");
            // Only the lit hook brands, so exactly one brand, on the far enemy, even though the
            // plain hook lands first.
            Assert.Equal(1, brands);
            Assert.Same(far, branded);
        }
    }
}
