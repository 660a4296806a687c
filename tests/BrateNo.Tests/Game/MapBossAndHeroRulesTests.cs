/*
 * Drives private game methods through reflection on a bare player and scene that each test builds
 * for itself. The constructor clears the enemy registry and makes a fresh world root, and Dispose
 * destroys the player, the managers object and that root, so no scene leaks from one test into the
 * next. Each test adds only what its rule needs: a level map read from a temp file, a spawner or
 * sigil effects on the managers object, a weapon under a Weapons child, or boxes under the world
 * root. Time-based tests advance time with WeaponRulesTests.Frame and then call the component's
 * private Update-style method directly, once per frame. The xUnit collection keeps these tests
 * from running in parallel with others in the same player-loop collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>
    /// What the player is told, kept by the game: the map's region names on their
    /// floor, the Mother's first choir wave, Twin Rifles' first burst in each firing mode, a Wildcard
    /// dodge's loaded dice, a Crossing Guard's stop-signal beads climbing from the aura's ring and a gust
    /// pressing the player to a wall.
    /// The dragon's swoop and orbit need a whole flight and are not tested here.
    /// </summary>
    [Collection(PlayerLoopCollection.Name)]
    public class MapBossAndHeroRulesTests : IDisposable
    {
        /// <summary>
        /// Holds manager components such as the enemy spawner and sigil effects; it is created with
        /// each test instance and destroyed in Dispose.
        /// </summary>
        readonly GameObject managers = new GameObject("Managers");
        /// <summary>
        /// Set by Player(); it stays null in tests that never build a player, which is why Dispose
        /// checks it before destroying.
        /// </summary>
        GameObject player;

        public MapBossAndHeroRulesTests()
        {
            // Clearing first makes tallies such as the wailer count start from zero instead of
            // including enemies left by an earlier test.
            EnemyRegistry.Clear();
            // Box parents its colliders here, so a single destroy in Dispose removes them all.
            World.Root = new GameObject("World (test)").transform;
        }

        public void Dispose()
        {
            EnemyRegistry.Clear();
            if (player != null) UnityEngine.Object.DestroyImmediate(player);
            UnityEngine.Object.DestroyImmediate(managers);
            UnityEngine.Object.DestroyImmediate(World.Root.gameObject);
            // Reset after the destroy so the static does not keep pointing at a destroyed
            // transform.
            World.Root = null;
        }

        /// <summary>
        /// Looks up a non-public instance method by name on the object's runtime type and invokes
        /// it; results come back boxed, so callers cast them, and an overloaded name would make
        /// GetMethod throw AmbiguousMatchException.
        /// </summary>
        static object Call(object on, string method, params object[] args)
            => on.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(on, args);

        /// <summary>A player with stats, health and a controller, and the given components on it.</summary>
        GameObject Player(params Type[] more)
        {
            // Any extra component types are added after the five base components, in the order
            // they are given.
            player = new GameObject("Player", new[] { typeof(CharacterController), typeof(PlayerStats), typeof(PlayerHealth),
                typeof(PlayerController), typeof(Player) }.Concat(more).ToArray());
            return player;
        }

        /// <summary>A box collider under the test's world root, which Dispose takes away.</summary>
        static GameObject Box(string name, Vector3 at, Vector3 size)
        {
            // localScale sets the box's extent, because the BoxCollider keeps its default unit
            // size; the floor at y = -0.5 with height 1 therefore has its top at y = 0.
            var box = new GameObject(name, typeof(BoxCollider));
            box.transform.SetParent(World.Root, false);
            box.transform.position = at;
            box.transform.localScale = size;
            return box;
        }

        // --- the map -------------------------------------------------------------------------------------------

        [Fact]
        public void ARegionNameBelowTheGround_IsShownOnTheFloorTheLevelMapPutsItsDepthOn()
        {
            // A 1 m square map with ground, crypts and a deep, loaded as the game loads a saved one.
            string file = Path.GetTempFileName();
            try
            {
                // The using block closes the writer before Load opens the same file.
                using (var w = new BinaryWriter(File.Create(file)))
                {
                    w.Write(0x4E504C42);                                  // "BLPN": a map with a deep
                    w.Write(0f); w.Write(0f); w.Write(1f); w.Write(1f);
                    w.Write(new byte[3 * 4]);                             // surface, crypt and deep blocks
                    foreach (short top in new short[] { 3, 3, 3, 3, -10, -10, -10, -10, -40, -40, -40, -40 }) w.Write(top);
                    w.Write(0);                                           // no marks
                }
                // Read from a path, the same way a saved map is loaded; HasDeep confirms that the
                // deep layer was parsed.
                LevelMap level = LevelMap.Load(file);
                Assert.True(level.HasDeep);
                var map = new WorldMap();
                // Reset hands the level map to the WorldMap so that LabelLevel can consult it.
                Call(map, "Reset", level);

                // Over the map's ground the level map answers; off it (no ground above) the label falls back
                // to the depth alone, and must name the same floor.
                foreach (float y in new[] { -2f, -10f, -20f })
                    Assert.Equal(level.LevelOf(new Vector3(0.5f, y, 0.5f)), (int)Call(map, "LabelLevel", new Vector3(50f, y, 50f)));
                // At (50, 50) the point lies outside the 1 m map, so these checks pin the
                // depth-only fallback: -10 m reads as the crypts and -20 m as the deep.
                Assert.Equal(LevelMap.Crypts, (int)Call(map, "LabelLevel", new Vector3(50f, -10f, 50f)));
                Assert.Equal(LevelMap.Deep, (int)Call(map, "LabelLevel", new Vector3(50f, -20f, 50f)));
                // Skipped if an assertion above throws, while the finally block still deletes the
                // temp file.
                map.Dispose();
            }
            finally { File.Delete(file); }
        }

        // --- the Mother ----------------------------------------------------------------------------------------

        [Fact]
        public void TheMothersFirstChoirWave_BringsTwoWailers_ThenOneAWave_NeverPastThree()
        {
            // The brood update is given a spawner on the managers object to create its wailers
            // through.
            managers.AddComponent<EnemySpawner>();
            var mother = new MotherFight();
            // Counts only living enemies whose definition is named Choir Wailer, so no other spawn
            // changes the tally.
            int Wailers() => EnemyRegistry.All.Count(e => e.IsAlive && e.Definition.name == "Choir Wailer");

            // A short first step yields the opening two. One 20 s step adds a third, and a second
            // 20 s step leaves the count at three.
            Call(mother, "UpdateBrood", 0.1f);
            Assert.Equal(2, Wailers());
            Call(mother, "UpdateBrood", 20f);
            Assert.Equal(3, Wailers());
            Call(mother, "UpdateBrood", 20f);
            Assert.Equal(3, Wailers());
        }

        // --- Twin Rifles ---------------------------------------------------------------------------------------

        [Theory]
        [InlineData(RifleMode.Standard)]
        [InlineData(RifleMode.Rotary)]
        [InlineData(RifleMode.Grenade)]
        public void TwinRiflesFirstPull_FiresAFullBurstBeforeItEnds(RifleMode mode)
        {
            var hands = new GameObject("Weapons");
            hands.transform.SetParent(Player().transform, false);
            var rifles = hands.AddComponent<TwinRiflesWeapon>();
            // The mode goes into the private field before any update, and it also chooses which
            // Update<mode> method the loop calls.
            typeof(TwinRiflesWeapon).GetField("mode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rifles, mode);
            // Expected shots per burst are three times BurstSize for Rotary, 2 for Grenade and
            // BurstSize for Standard; with a BurstSize of 4 that gives 12, 2 and 4.
            int size = mode == RifleMode.Rotary ? 3 * rifles.BurstSize : mode == RifleMode.Grenade ? 2 : rifles.BurstSize;
            var def = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 1e6f, damage = 1f, speed = 1f, xp = 1f };
            // A million health keeps the target alive through every shot, so it stays valid for
            // both bursts.
            Enemy target = EnemyTests.Spawn(def, new Vector3(8f, 0f, 0f));

            int shots = 0, ended = 0;
            var burstShots = new System.Collections.Generic.List<int>();
            rifles.Fired += _ => shots++;
            // Each end records the running shot total, so the list holds cumulative counts, not
            // per-burst counts.
            rifles.BurstEnded += _ => { ended++; burstShots.Add(shots); };
            // The loop stops after two bursts end or after 40 calls. The method name is built from
            // the enum value, so every RifleMode needs a matching private method.
            for (int i = 0; i < 40 && ended < 2; i++) Call(rifles, "Update" + mode, target);

            // Totals of size and then 2 * size show that the first burst fired as many shots as
            // the second did.
            Assert.Equal(new[] { size, 2 * size }, burstShots);
        }

        // --- the Drunk Uncle ----------------------------------------------------------------------------------

        [Fact]
        public void AWildcardRollsDodge_LoadsTheDiceWithoutEmpowering_AndTheMeterSaysSo()
        {
            var unc = Player(typeof(DrunkUncKit)).GetComponent<DrunkUncKit>();
            unc.ApplyForm("drunkunc.b");
            // WantedMode's result is passed straight to SwitchMode, which applies the mode that
            // the drunkunc.b form asks for.
            Call(unc, "SwitchMode", Call(unc, "WantedMode"));      // what Update does on a rework change
            Assert.Equal(UncMode.WildCard, unc.Mode);

            // The roll must start for the damage taken right after it to count as a dodge.
            Assert.True((bool)Call(unc, "TryActivate"));
            player.GetComponent<PlayerHealth>().TakeDamage(5f);

            Assert.Equal(3, unc.LoadedDice);
            Assert.False(unc.Empowered);
            // Compared against the exact text, so any change to the meter's wording fails this
            // check.
            Assert.Equal("LOADED DICE: 3", unc.MeterText);
            // A second dodge in the same roll empowers the next bottle instead.
            player.GetComponent<PlayerHealth>().TakeDamage(5f);
            Assert.True(unc.Empowered);
            Assert.Equal(3, unc.LoadedDice);
        }

        // --- the Crossing Guard --------------------------------------------------------------------------------

        [Fact]
        public void AStopSignalBeadAfterAWait_ClimbsFromTheAuraRing()
        {
            var kit = Player(typeof(CrossingGuardKit)).GetComponent<CrossingGuardKit>();
            player.transform.position = new Vector3(20f, 0f, 20f);     // off the world origin
            var hands = new GameObject("Weapons");
            hands.transform.SetParent(player.transform, false);
            var aura = hands.AddComponent<AuraWeapon>();
            // Assigns the aura to a new FusionHost on the player through the public Aura property.
            typeof(FusionHost).GetProperty("Aura").SetValue(player.AddComponent<FusionHost>(), aura);
            kit.Light = CrossingGuardKit.Signal.Stop;
            kit.HolyLevel = aura.Level;                               // as the Green Light Halo's tick
            // The arrays are fetched once and reread each frame, so the checks see whatever the
            // kit writes into them; a negative t marks a stream that is not running.
            var t = (float[])typeof(CrossingGuardKit).GetField("streamT", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kit);
            var from = (Vector3[])typeof(CrossingGuardKit).GetField("streamFrom", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kit);

            // A fixed seed makes the 120 frames produce the same stream starts on every run.
            UnityEngine.Random.InitState(7);
            for (int f = 0; f < 120; f++)
            {
                WeaponRulesTests.Frame(1f / 60f);
                Call(kit, "Streams", 1f / 60f, 5);                    // tier 5: all six streams
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i] < 0f) continue;
                    Vector3 d = from[i] - aura.Center;
                    // A stream must start on the aura's ring: its horizontal distance from the
                    // centre equals the current radius and it sits 0.6 m below the centre, each
                    // within 0.001.
                    Assert.True(Mathf.Abs(new Vector2(d.x, d.z).magnitude - aura.CurrentRadius) < 1e-3f && Mathf.Abs(d.y + 0.6f) < 1e-3f,
                        $"frame {f}: stream {i} climbs from {from[i]}, not the ring around {aura.Center} at {aura.CurrentRadius}");
                }
            }
        }

        // --- gas clouds ----------------------------------------------------------------------------------------

        [Fact]
        public void RepeatedGasMerges_StopAtTwiceTheSpawnRadius_AndACloudLitAsItFadesStillBursts()
        {
            // GasCloud keeps static state, including the Active list, so it is reset both before
            // the test and in the finally block.
            EnemyTests.ResetStatics(typeof(GasCloud));
            var sigils = managers.AddComponent<SigilEffects>();
            ((int[])typeof(SigilEffects).GetField("stacks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sigils))[(int)StatType.Area] = 6;
            int bursts = 0;
            Action<Vector3, float, Element> burst = (_, _, _) => bursts++;
            GasCloud.Exploded += burst;
            try
            {
                // Six spawns at one point end as a single cloud. Even with six Area stacks, its
                // radius stops at 8, twice the 4 m spawn radius.
                for (int i = 0; i < 6; i++) GasCloud.Spawn(Vector3.zero, 4f, 10f, 0f);
                GasCloud cloud = Assert.Single(GasCloud.Active);
                Assert.Equal(8f, cloud.Radius, 3);

                // A backdraft reaches it with less life left than the chain's delay.
                typeof(GasCloud).GetField("life", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cloud, 0.05f);
                cloud.Light(Element.Fire, GasCloud.ChainDelay);
                // At most 20 frames of 1/60 s, about 0.33 s, stopping as soon as the cloud leaves
                // Active.
                for (int i = 0; i < 20 && GasCloud.Active.Contains(cloud); i++)
                {
                    WeaponRulesTests.Frame(1f / 60f);
                    Call(cloud, "Update");
                }
                // Exactly one burst: the fading cloud neither skipped its burst nor burst twice.
                Assert.Equal(1, bursts);
            }
            finally
            {
                // Unhooking the static event keeps this counter from firing in later tests.
                GasCloud.Exploded -= burst;
                EnemyTests.ResetStatics(typeof(GasCloud));
            }
        }

        // --- the player's movement -----------------------------------------------------------------------

        [Fact]
        public void AGustPressingThePlayerToAWall_DoesNotBuildUpItsOwnSpeed()
        {
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            // The wall spans x from 0.5 to 1.5 and stands 4 m tall on the floor, whose top is at y
            // = 0.
            Box("Wall", new Vector3(1f, 2f, 0f), new Vector3(1f, 4f, 40f));
            Player().transform.position = new Vector3(-0.1f, 1.1f, 0f);
            var ctrl = player.GetComponent<PlayerController>();
            // The magnitude is sqrt(9 + 4), about 3.61, so the bound checked below is about 7.21.
            var drift = new Vector3(3f, 0f, 2f);                    // into the wall, at a slant
            ctrl.ExternalDrift = drift;
            for (int i = 0; i < 40; i++)
            {
                WeaponRulesTests.Frame(1f / 60f);
                Call(ctrl, "Update");
                // Checked every frame, so speed that builds past the bound at any of the 40 frames
                // fails with that frame's number.
                Assert.True(ctrl.Speed < 2f * drift.magnitude, $"frame {i}: own speed {ctrl.Speed}");
            }
        }

        [Fact]
        public void AJumpDuringAGrappleThatIgnoresGravity_KeepsItsLift()
        {
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Player().transform.position = new Vector3(0f, 1.1f, 0f);
            var ctrl = player.GetComponent<PlayerController>();
            // Ten frames let the controller settle onto the floor before the grapple begins.
            for (int i = 0; i < 10; i++) { WeaponRulesTests.Frame(1f / 60f); Call(ctrl, "Update"); }
            Assert.True(ctrl.IsGrounded);

            ctrl.Dash(new Vector3(20f, 2f, 0f), 0.5f, 1.5f, true, 0.7f);   // as the rope's grapple
            WeaponRulesTests.Frame(1f / 60f);
            // Setting the last jump press to the current Time.time, after Frame has advanced it,
            // makes a jump read as pressed on this frame.
            typeof(PlayerController).GetField("lastJumpPressTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ctrl, Time.time);
            Call(ctrl, "Update");
            Assert.False(ctrl.IsDashing);
            // The jump must end the dash and keep more than 5 m/s of upward velocity.
            Assert.True(ctrl.Velocity.y > 5f, $"vertical {ctrl.Velocity.y}");
        }
    }
}
