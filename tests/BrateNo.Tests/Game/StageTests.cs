using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>Stage 1 built once, as GameBootstrap.BuildRun builds it, with the navigation its director makes on Start.</summary>
    public sealed class StageOne : IDisposable
    {
        /// <summary>
        /// Built once and shared by every test in StageTests, so a test that adds torches, camps or
        /// components must remove them itself.
        /// </summary>
        public readonly Transform Root;
        public readonly StageDirector Director;
        public readonly CampaignNavigation Navigation;
        public readonly List<string> Faults = new List<string>();
        public readonly double BuildSeconds;

        public StageOne()
        {
            Root = new GameObject("World (runtime)").transform;
            World.Root = Root;
            // Only errors and exceptions are kept as faults; warnings pass.
            Application.LogCallback log = (message, trace, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error) lock (Faults) Faults.Add(type + ": " + message);
            };
            // Listening starts before the build so anything it logs is caught.
            Application.logMessageReceived += log;
            try
            {
                var watch = Stopwatch.StartNew();
                Director = StageBuilder.Build(Root, 1);
                // This times StageBuilder.Build alone; the navigation is built after the stopwatch
                // is read.
                BuildSeconds = watch.Elapsed.TotalSeconds;
                Navigation = Director.gameObject.AddComponent<CampaignNavigation>();
                Navigation.Build(Director);
            }
            finally { Application.logMessageReceived -= log; }
        }

        public void Dispose()
        {
            UnityEngine.Object.DestroyImmediate(Root.gameObject);
            // Cleared only if still this stage's root, in case another test has set its own since.
            if (World.Root == Root) World.Root = null;
        }
    }

    /// <summary>StageBuilder.Build, the lands beyond and the demi-boss camps it takes.</summary>
    [Collection(PlayerLoopCollection.Name)]
    public class StageTests : IClassFixture<StageOne>
    {
        readonly StageOne stage;

        public StageTests(StageOne stage) { this.stage = stage; }

        [Fact]
        public void StageOne_GivesTheOpenDirectorItsZonesAndThreeSeals_AndGroundUnderTheSpawn()
        {
            // Checked first, so a build that logged errors fails here before any structural
            // assert.
            Assert.Empty(stage.Faults);
            var dir = Assert.IsType<OpenStageDirector>(stage.Director);
            Assert.Same(dir, StageDirector.Current);
            Assert.Equal(1, dir.stage);

            // The areas: each named once, the ones the map matches by volume listed once each.
            Assert.True(dir.zones.Count >= 10, dir.zones.Count + " zones");
            Assert.All(dir.zones, z => Assert.False(string.IsNullOrEmpty(z.name)));
            Assert.Equal(dir.zones.Count, dir.zones.Select(z => z.name).Distinct().Count());
            Assert.Equal(dir.zoneOrder.Length, dir.zoneOrder.Distinct().Count());
            Assert.All(dir.zoneOrder, i => Assert.InRange(i, 0, dir.zones.Count - 1));
            // The default zone is never in zoneOrder, and the boss zone always is.
            Assert.DoesNotContain(dir.defaultZone, dir.zoneOrder);
            Assert.Contains(dir.bossZone, dir.zoneOrder);
            foreach (int i in dir.zoneOrder)
            {
                StageDirector.Zone z = dir.zones[i];
                Assert.True(z.volumes != null && z.volumes.Length > 0, z.name + " covers nothing");
            }

            // The three seals, each in the area of its encounter, quota as the campaign sets it.
            EncounterDefinition[] encounters = CampaignDefinition.ForStage(1).encounters;
            Assert.Equal(3, dir.seals.Count);
            for (int i = 0; i < 3; i++)
            {
                OpenStageDirector.Seal seal = dir.seals[i];
                Assert.Equal(i, seal.encounter);
                Assert.Equal(encounters[i].quota, seal.quota);
                Assert.True(seal.quota > 0);
                Assert.True(seal.gate != null && seal.lamp != null && seal.evt != null, seal.name + " lacks its gate, lamp or event");
                Assert.Equal(seal.encounter, dir.zones[seal.zone].encounter);
                Assert.True(dir.ZoneIndexAt(seal.point) == seal.zone,
                    seal.name + " at " + seal.point + " is in " + dir.zones[dir.ZoneIndexAt(seal.point)].name + ", not " + dir.zones[seal.zone].name);
                Assert.False(seal.broken);
            }
            Assert.Equal(3, dir.SealsRemaining);
            // The catacombs' seal is worked at its bone anchors: each stands on a floor inside the
            // event's arena, a walk from where the seal is woken, so it can be worked without lapsing.
            foreach (var sever in dir.seals.Select(s => s.evt).OfType<SeverEvent>())
            {
                int[] fromSeal = stage.Navigation.NewField();
                // Fill floods walkable floor from the wake point; a negative FieldDistance below
                // means the anchor was never reached.
                Assert.True(stage.Navigation.Fill(sever.wakePoint + Vector3.up, fromSeal));
                foreach (SeverEvent.Anchor anchor in sever.anchors)
                {
                    Vector3 at = anchor.point + Vector3.up;
                    Assert.True(stage.Navigation.FieldDistance(fromSeal, at) >= 0, "the anchor " + anchor.name + " can't be walked to from the seal");
                    Assert.True(sever.InArena(at, dir.ZoneIndexAt(at)), "the anchor " + anchor.name + " at " + anchor.point + " stands outside its arena");
                    // The mask ~4 leaves out layer 2, Unity's Ignore Raycast layer, and triggers
                    // are ignored, so only solid colliders count as floor.
                    Assert.True(Physics.Raycast(at, Vector3.down, 2f, ~4, QueryTriggerInteraction.Ignore), "no floor under the anchor " + anchor.name);
                }
            }
            // The three seals lie in three different zones.
            Assert.Equal(3, dir.seals.Select(s => s.zone).Distinct().Count());

            // The boss waits in its own area, behind the last gate, with the portal home.
            Assert.Equal(dir.bossZone, dir.ZoneIndexAt(dir.bossPoint));
            Assert.NotNull(dir.portal);
            Assert.NotNull(dir.finalBarrier);
            // The boss point is behind the last gate, so it is not accessible at the start.
            Assert.False(dir.IsAccessible(dir.bossPoint));

            // The player starts on the baked ground, in an open area.
            Vector3 start = dir.playerStart;
            Assert.True(Physics.Raycast(start + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f), "no ground under the spawn " + start);
            // The spawn stands from 5 cm below to 2.5 m above the ground hit; a normal y above 0.7
            // means a slope under about 45.6 degrees.
            Assert.InRange(start.y - hit.point.y, -0.05f, 2.5f);
            Assert.True(hit.normal.y > 0.7f);
            Assert.True(dir.IsAccessible(start));
            Assert.NotEqual(dir.bossZone, dir.ZoneIndexAt(start));
            Assert.True(Physics.Raycast(dir.merchant + Vector3.up * 2f, Vector3.down, 10f), "no ground under the merchant");

            // The land runs to the map's front edge, as it does to its sides: no open strip lies
            // between the south wall and the bounds the director keeps, for a player to fall through.
            var open = new List<float>();
            // Samples every 2 m across the width, 1 m in from each side, 0.5 m inside the front
            // edge, casting from 30 m up down to -10 m.
            for (float x = dir.area.xMin + 1f; x < dir.area.xMax - 1f; x += 2f)
                if (!Physics.Raycast(new Vector3(x, 30f, dir.area.yMin + 0.5f), Vector3.down, 40f, ~4, QueryTriggerInteraction.Ignore)) open.Add(x);
            Assert.Empty(open);
        }

        [Fact]
        public void TheLandsBeyond_MeshTheirTreesAndRootsUnderTheGivenGroups()
        {
            Transform level = stage.Director.transform;
            Transform beyond = level.Find("The Lands Beyond");
            Assert.NotNull(beyond);
            Transform near = beyond.Find("Near");
            Assert.NotNull(near);
            var rect = ((OpenStageDirector)stage.Director).area;
            Material beam = VoxelMaterials.Mat((byte)Block.Beam);
            int trees = 0;
            foreach (Transform group in beyond)
            {
                Transform t = group.Find("Trees");
                if (t == null) continue;
                trees++;
                Assert.Same(group, t.parent);
                Mesh mesh = t.GetComponent<MeshFilter>().sharedMesh;
                Assert.True(mesh.vertexCount > 0);
                Assert.Equal(mesh.subMeshCount, t.GetComponent<MeshRenderer>().sharedMaterials.Length);
                // Trunks and roots are beams, in whole 1 m cells, out past the map's walls.
                Assert.Contains(beam, t.GetComponent<MeshRenderer>().sharedMaterials);
                // Only the first 4000 vertices are checked, to bound the cost on large meshes.
                foreach (Vector3 v in mesh.vertices.Take(4000))
                    Assert.True(Mathf.Abs(v.x - Mathf.Round(v.x)) < 1e-3f && Mathf.Abs(v.z - Mathf.Round(v.z)) < 1e-3f, "a tree vertex off the 1 m cells: " + v);
                Bounds b = mesh.bounds;
                // Fails only when both corners of the mesh's bounds lie inside the map's
                // rectangle.
                Assert.False(rect.Contains(new Vector2(b.min.x, b.min.z)) && rect.Contains(new Vector2(b.max.x, b.max.z)),
                    "the trees beyond lie all inside the map");
            }
            Assert.True(trees >= 1);
            Assert.NotNull(near.Find("Trees"));
            Assert.NotNull(near.Find("Roots"));
        }

        [Fact]
        public void StageOne_ScattersItsChargeTorchesClearOfTheShortcuts_AndALitOneCountsForTheContract()
        {
            var dir = stage.Director;
            var pool = new List<Vector3>();
            stage.Navigation.ConnectedFloors(dir.playerStart, pool);
            // Cleared first, since the shared stage may already hold torches from before.
            EnemyTests.ResetStatics(typeof(ChargeTorch));
            var contracts = new GameObject("Contracts").AddComponent<RunContracts>();
            try
            {
                // Scatter returns how many torches it placed, which must be the full PerMap.
                Assert.Equal(ChargeTorch.PerMap, ChargeTorch.Scatter(dir, stage.Navigation, pool, new List<Vector3>(), new System.Random(7)));
                Assert.Equal(ChargeTorch.PerMap, ChargeTorch.All.Count);
                foreach (ShortcutDoor door in ((OpenStageDirector)dir).doors)
                    Assert.All(ChargeTorch.All, t => Assert.True(door.footprint.SqrDistance(t.transform.position) > ChargeTorch.Radius * ChargeTorch.Radius));

                ChargeTorch.All[0].FastForwardLight();
                Assert.Equal(1, ChargeTorch.LitCount);
                var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
                object torches = typeof(RunContracts).GetMethod("Make", flags).Invoke(null, new object[] { ContractKind.Torches });
                // The boxed result is compared as a long, so 1L must stay a long; an int 1 would
                // not equal it.
                Assert.Equal(1L, typeof(RunContracts).GetMethod("Measure", flags).Invoke(contracts, new[] { torches, null, null }));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(contracts.gameObject);
                foreach (ChargeTorch torch in ChargeTorch.All.ToList()) UnityEngine.Object.DestroyImmediate(torch.gameObject);
                // The director outlives this test, so its TorchHud is removed here.
                UnityEngine.Object.DestroyImmediate(dir.GetComponent<TorchHud>());
                EnemyTests.ResetStatics(typeof(ChargeTorch));
            }
        }

        [Fact]
        public void Scatter_PlacesCampsOnlyOnFreePoolPoints_AwayFromReservedOnesAndEachOther()
        {
            var dir = stage.Director;
            var nav = stage.Navigation;
            Assert.True(nav.MapWidth > 0);
            var pool = new List<Vector3>();
            nav.ConnectedFloors(dir.playerStart, pool);
            Assert.True(pool.Count > 100, pool.Count + " floors");
            Vector3 start = dir.playerStart;
            // Distance on the ground plane only; heights are ignored.
            float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }
            // Spots already taken (torches, a shrine): the first free floors past the start's clearing,
            // where the camps would go first were they not taken.
            var taken = new List<Vector3>();
            foreach (Vector3 p in pool)
                if (Flat(p, start) > 52f && taken.All(t => Flat(t, p) > 30f) && taken.Count < 3) taken.Add(p);
            Assert.Equal(3, taken.Count);
            var reserved = new List<Vector3>(taken);

            EnemyTests.ResetStatics(typeof(DemiBossCamp));
            try
            {
                int placed = DemiBossCamp.Scatter(dir, nav, pool, reserved, new System.Random(7));
                Assert.True(placed >= 3, placed + " camps");
                List<DemiBossCamp> camps = DemiBossCamp.All.ToList();
                Assert.Equal(placed, camps.Count);
                // Scatter appends each camp's center to reserved, so it grows by exactly the
                // number placed.
                Assert.Equal(taken.Count + placed, reserved.Count);
                for (int i = 0; i < camps.Count; i++)
                {
                    DemiBossCamp camp = camps[i];
                    Assert.Contains(camp.Center, pool);
                    Assert.Contains(camp.Center, reserved);
                    Assert.Same(dir.transform, camp.transform.parent);
                    Assert.NotNull(camp.Boss);
                    Assert.False(camp.Slain || camp.Discovered);
                    // Camps keep 50 m from the start, 30 m from reserved spots and 50 m from each
                    // other.
                    Assert.True(Flat(camp.Center, start) >= 50f, "a camp " + Flat(camp.Center, start) + " m from the start");
                    foreach (Vector3 r in taken)
                        Assert.True(Flat(camp.Center, r) >= 30f, "a camp " + Flat(camp.Center, r) + " m from a reserved spot");
                    for (int j = 0; j < i; j++)
                        Assert.True(Flat(camp.Center, camps[j].Center) >= 50f, "two camps " + Flat(camp.Center, camps[j].Center) + " m apart");
                }
                // No two camps share a boss name.
                Assert.Equal(placed, camps.Select(c => c.Boss.name).Distinct().Count());
            }
            finally
            {
                foreach (DemiBossCamp camp in DemiBossCamp.All.ToList()) UnityEngine.Object.DestroyImmediate(camp.gameObject);
                EnemyTests.ResetStatics(typeof(DemiBossCamp));
            }
        }
    }
}
