/*
 * Spawns enemies the way the game's spawner does, through a ComponentPool of Enemy.Create followed
 * by Spawn. Its tests check the XP gem a kill drops and how gems merge, what each
 * EnemyRegistry.Query option keeps or drops, that a remote hit on an anchored enemy gets no
 * knockback, and that EquipmentId constants match the catalog. The constructor and Dispose clear
 * the registry, reset XpGem's statics, and create or destroy a World.Root and a Managers object,
 * so each test starts from empty shared state. Being in the PlayerLoop collection, the class runs
 * serially with the other classes that share that state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>
    /// Enemies spawned as the game's spawner does (a ComponentPool of Enemy.Create, then Spawn): the XP a kill
    /// drops through PickupSpawner and EnemyRegistry.Query's options.
    /// </summary>
    [Collection(PlayerLoopCollection.Name)]
    public class EnemyTests : IDisposable
    {
        readonly GameObject managers;

        public EnemyTests()
        {
            EnemyRegistry.Clear();
            ResetStatics(typeof(XpGem));
            // The spawned enemies and dropped gems are given this root. Dispose destroys it and
            // sets World.Root back to null.
            World.Root = new GameObject("World (test)").transform;
            managers = new GameObject("Managers");
        }

        /// <summary>
        /// Undoes the constructor in reverse order: the registry and the Managers object first,
        /// then the world root, then XpGem's statics, so no gem counts leak into the next test.
        /// </summary>
        public void Dispose()
        {
            EnemyRegistry.Clear();
            UnityEngine.Object.DestroyImmediate(managers);
            UnityEngine.Object.DestroyImmediate(World.Root.gameObject);
            World.Root = null;
            ResetStatics(typeof(XpGem));
        }

        /// <summary>
        /// GetMethod looks for a method named ResetStatics, public or not, and Invoke runs it with
        /// no instance and no arguments. A type without that method gives null, and Invoke then
        /// throws a NullReferenceException.
        /// </summary>
        internal static void ResetStatics(Type type)
        {
            type.GetMethod("ResetStatics", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, null);
        }

        /// <summary>
        /// Each call builds its own pool, so each enemy comes from a fresh Enemy.Create. Passing
        /// pool.Release as the callback gives the enemy its way back to that pool. The values 1f,
        /// 1f and false are passed to Spawn as they stand.
        /// </summary>
        internal static Enemy Spawn(EnemyDefinition def, Vector3 ground, bool boss = false, bool puppet = false)
        {
            var pool = new ComponentPool<Enemy>(() => Enemy.Create(def));
            Enemy e = pool.Get();
            e.Spawn(def, ground, 1f, 1f, false, boss, pool.Release, puppet: puppet);
            return e;
        }

        [Fact]
        public void AKill_DropsAGemWorthTheEnemysXp_OrAddsItToANearGemOnCrowdedGround()
        {
            PickupSpawner pickups = managers.AddComponent<PickupSpawner>();
            // Adding the component is enough to make it PickupSpawner.Instance, which the kill's
            // drop goes through.
            Assert.Same(pickups, PickupSpawner.Instance);
            var def = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 20f, damage = 1f, speed = 1f, xp = 7f };

            Enemy first = Spawn(def, new Vector3(40f, 2f, 40f));
            Assert.True(first.IsAlive);
            first.TakeDamage(1000f);
            Assert.False(first.IsAlive);
            XpGem gem = Assert.Single(XpGem.Active);
            Assert.Equal(1, XpGem.Dropped);
            Assert.Equal(7f, XpGem.XpDropped);
            Assert.True(gem.gameObject.activeSelf);
            // The gem lies 0.65 above the enemy's ground point: y 2 becomes 2.65, with x and z
            // unchanged.
            VoxelKitTests.Near(new Vector3(40f, 2.65f, 40f), gem.transform.position);

            // Past MergeAbove gems on the ground, the next kill's XP joins the gem lying near it.
            int mergeAbove = PickupSpawner.MergeAbove;
            // With MergeAbove lowered to 1, the one gem already lying is enough for the next kill
            // to merge. The finally block restores the old value for other tests.
            PickupSpawner.MergeAbove = 1;
            try
            {
                // (42, 41) is about 2.24 from the first gem on the ground plane (√(2²+1²)), so its
                // 7 XP joins that gem: Dropped counts 2, XpDropped 7 + 7 = 14, and one gem stays
                // active.
                Enemy second = Spawn(def, new Vector3(42f, 2f, 41f));
                second.TakeDamage(1000f);
                Assert.Same(gem, Assert.Single(XpGem.Active));
                Assert.Equal(2, XpGem.Dropped);
                Assert.Equal(14f, XpGem.XpDropped);
                // Far from every gem, it is a gem of its own.
                Enemy third = Spawn(def, new Vector3(80f, 2f, 80f));
                third.TakeDamage(1000f);
                Assert.Equal(2, XpGem.Active.Count);
                Assert.Equal(21f, XpGem.XpDropped);
            }
            finally { PickupSpawner.MergeAbove = mergeAbove; }
        }

        [Fact]
        public void Query_EachOptionKeepsOrDropsWhatItSays()
        {
            var def = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 20f, damage = 1f, speed = 1f, xp = 1f };
            // Centred far from the other tests' positions. Each placement below is an offset from
            // this point.
            var c = new Vector3(500f, 0f, 500f);
            const float radius = 5f;

            Enemy near = Spawn(def, c + new Vector3(3f, 0f, 0f));
            // Body radius and half height are read from a live enemy, so the rim and ledge cases
            // scale with the model's real size.
            float r = near.Radius, hh = near.HalfHeight;
            Assert.True(r > 0f && hh > 0f);
            Enemy boss = Spawn(def, c + new Vector3(-3f, 0f, 0f), boss: true);
            Enemy sleeper = Spawn(def, c + new Vector3(0f, 0f, 3f));
            sleeper.Asleep = true;
            Enemy puppet = Spawn(def, c + new Vector3(0f, 0f, -3f), puppet: true);
            // Its body reaches into the circle, its centre does not.
            Enemy rim = Spawn(def, c + new Vector3(-(radius + r * 0.5f), -hh, 0f));
            // Straight over the circle, far above it.
            Enemy high = Spawn(def, c + new Vector3(1f, 6f, 1f));
            // In reach on the ground plane and within a step of height, but out of the sphere.
            Enemy ledge = Spawn(def, c + new Vector3(radius + r * 0.5f, 1.9f, 0f));
            // Guards the case's premise: the ledge body must lie wholly outside the sphere of
            // radius + r, so only the soft option can take it in.
            Assert.True((ledge.Position - c).magnitude > radius + r, "the ledge test needs a body out of the sphere");
            // Out of reach altogether.
            Enemy far = Spawn(def, c + new Vector3(0f, 0f, 12f));
            // Inside the circle at about 1.41 from c, yet it is in no expected set, because dead
            // enemies are never returned.
            Enemy dead = Spawn(def, c + new Vector3(1f, 0f, -1f));
            dead.TakeDamage(1000f);
            Assert.False(dead.IsAlive);
            Assert.True(boss.IsBoss && puppet.IsPuppet && sleeper.Asleep);

            var got = new List<Enemy>();
            // Compares as sets, so the order in which Query fills got does not matter, and got is
            // refilled before each check.
            void Expect(string what, params Enemy[] expected)
            {
                var want = new HashSet<Enemy>(expected);
                Assert.True(want.SetEquals(got), what + ": got " + got.Count + " of " + expected.Length + " expected");
            }

            EnemyRegistry.Query(c, radius, got);
            // By default, bosses, sleepers, puppets and body-overlapping rims are kept. The high,
            // ledge, far and dead enemies are dropped.
            Expect("default", near, boss, sleeper, puppet, rim);
            EnemyRegistry.Query(c, radius, got, includeBosses: false);
            Expect("includeBosses: false", near, sleeper, puppet, rim);
            EnemyRegistry.Query(c, radius, got, skipSleeping: true);
            Expect("skipSleeping", near, boss, puppet, rim);
            EnemyRegistry.Query(c, radius, got, includePuppets: false);
            Expect("includePuppets: false", near, boss, sleeper, rim);
            EnemyRegistry.Query(c, radius, got, exactCircle: true);
            Expect("exactCircle", near, boss, sleeper, puppet, high);
            EnemyRegistry.Query(c, radius, got, soft: true);
            Expect("soft", near, boss, sleeper, puppet, rim, ledge);
            EnemyRegistry.Query(c, radius, got, skipSleeping: true, includeBosses: false, includePuppets: false);
            Expect("all three", near, rim);
            // far is registered, so its absence from every result is caused by distance, not by a
            // missing registration.
            Assert.Contains(far, EnemyRegistry.All);
        }

        [Fact]
        public void ARemoteHitOnAnAnchoredEnemy_LeavesItUnpushed()
        {
            var def = new EnemyDefinition { name = "Test Smiler", model = EnemyModel.Smiler, health = 200f, damage = 1f, speed = 1f, xp = 1f };
            Enemy e = Spawn(def, new Vector3(60f, 0f, 60f));
            e.Anchored = true;
            float before = e.Health;
            // ApplyNetDamage is private and is called by reflection with 5 damage, false, an (8,
            // 0, 0) push and 0. At 200 health the enemy survives, so its health can be compared.
            typeof(Enemy).GetMethod("ApplyNetDamage", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(e, new object[] { 5f, false, new Vector3(8f, 0f, 0f), 0 });
            Assert.Equal(before - 5f, e.Health);
            // The private knockback field stays zero because Anchored is set, even though the hit
            // carried an 8-unit push along x.
            var knockback = (Vector3)typeof(Enemy).GetField("knockback", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e);
            Assert.Equal(Vector3.zero, knockback);
        }

        /// <summary>The callers' ids, with what each caller does with its item.</summary>
        static readonly (string name, int id, string effect)[] CallersIds =
        {
            ("Whistle Lanyard", EquipmentId.WhistleLanyard, "magnetizes existing XP"),           // RightOfWayWeapon: pulls gems in its radius
            ("Repossession Receipt", EquipmentId.RepossessionReceipt, "retains its outgoing bonus for 3s"), // RepoManKit: waits 3 s a stack
            ("Loud Tie", EquipmentId.LoudTie, "within 8m"),                                     // Enemy: within 8 m of the player
            ("Furniture Sliders", EquipmentId.FurnitureSliders, "hurled enemies travel 25% farther"), // Enemy: hurl time +25% a stack
            ("Wall Inspection Hammer", EquipmentId.WallInspectionHammer, "take 24 bonus damage"),    // Enemy: 24 damage a stack on a wall slam
            ("Medical Tape", EquipmentId.MedicalTape, "Excess healing (not regen) becomes a shield"), // SigilEffects: overheal left to the tape
            ("Chum Tin", EquipmentId.ChumTin, "2s cooldown"),                                   // FishingLure: Trigger(ChumTin, 2f) on a lure kill
            ("Glass Lunch Tray", EquipmentId.GlassLunchTray, "max HP -20%"),                    // PlayerStats: max health x0.8 a stack
            ("Rusty Spikes", EquipmentId.RustySpikes, "Passive HP regeneration stops"),          // PlayerStats: no regen
            ("Bent Carabiner", EquipmentId.BentCarabiner, "adds an extra snare stack"),          // RopeBoyKit: one more snare a stack
        };

        [Fact]
        public void EachEquipmentIdTheCallersName_IsTheCatalogItemWhoseEffectTheyApply()
        {
            // Each table entry must name its catalog item by exact id and name, and the
            // description must contain the effect text its caller applies.
            foreach (var (name, id, effect) in CallersIds)
            {
                EquipmentDefinition item = EquipmentCatalog.Get(id);
                Assert.True(item != null, name + ": id " + id + " is not in the catalog");
                Assert.Equal(id, item.Id);
                Assert.Equal(name, item.Name);
                Assert.Contains(effect, item.Description);
            }
            // Every name in the table is the catalog item of that name.
            foreach (FieldInfo f in typeof(EquipmentId).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Reads every public static field of EquipmentId and casts its value to int. Each
                // one must resolve to a catalog item.
                EquipmentDefinition item = EquipmentCatalog.Get((int)f.GetValue(null));
                Assert.True(item != null, f.Name + " is not in the catalog");
                string letters = "";
                // Keeps only letters and digits, so "Wall Inspection Hammer" becomes
                // "WallInspectionHammer". That string is compared with the field name, ignoring
                // case.
                foreach (char ch in item.Name) if (char.IsLetterOrDigit(ch)) letters += ch;
                Assert.Equal(f.Name, letters, ignoreCase: true);
            }
        }
    }
}
