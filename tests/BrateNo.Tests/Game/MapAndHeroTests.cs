using System;
using System.Linq;
using System.Reflection;
using BrateNo;
using BrateNo.Tests.Online;
using UnityEngine;
using Xunit;

namespace BrateNo.Tests.Game
{
    /// <summary>The in-run map's fog, and the starting heroes' models.</summary>
    [Collection(PlayerLoopCollection.Name)]
    public class MapAndHeroTests
    {
        static object Call(WorldMap map, string method, params object[] args)
            => typeof(WorldMap).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(map, args);

        static float Explored(WorldMap map, float x, float z, int level = 0) => (float)Call(map, "Explored", new Vector3(x, 0f, z), level);

        [Fact]
        public void AHeadingWalkedThroughTheMap_RevealsTheCellsAroundItAndNotBeyond()
        {
            var map = new WorldMap();
            Call(map, "Reset", new LevelMap(new Rect(-100f, -100f, 200f, 200f)));
            Assert.Equal(0f, Explored(map, 0f, 0f));

            // Walking east along z = 0 from x = -60 to x = 20, revealed five times a second at 10 m/s.
            for (float x = -60f; x <= 20f; x += 2f) Call(map, "Reveal", new Vector3(x, 0f, 0f));

            for (float x = -60f; x <= 20f; x += 5f)
            {
                Assert.Equal(1f, Explored(map, x, 0f));
                Assert.Equal(1f, Explored(map, x, 21f));    // well inside the 30 m reveal
                Assert.Equal(1f, Explored(map, x, -21f));
                Assert.Equal(0f, Explored(map, x, 33f));    // past it
                Assert.Equal(0f, Explored(map, x, -33f));
            }
            // The soft edge: partly seen between 24 m and 30 m out.
            float edge = Explored(map, -20f, 27f);
            Assert.InRange(edge, 0.05f, 0.95f);
            // Nothing ahead of the walk or behind its start.
            Assert.Equal(0f, Explored(map, 55f, 0f));
            Assert.Equal(0f, Explored(map, -95f, 0f));
            // The crypts of a map without them stay unseen; off the map nothing is seen.
            Assert.Equal(0f, Explored(map, 0f, 0f, 1));
            Assert.Equal(0f, Explored(map, 150f, 0f));

            // A revealed rectangle (the map table's castle) is seen outright, only where it lies.
            Call(map, "RevealRect", new Rect(60f, 60f, 10f, 10f));
            Assert.Equal(1f, Explored(map, 61f, 69f));
            Assert.Equal(0f, Explored(map, 73f, 65f));
            // Seen never fades: passing 29 m off a seen cell, at the rim of the new reveal, leaves it seen.
            Call(map, "Reveal", new Vector3(-20f, 0f, 50f));
            Assert.Equal(1f, Explored(map, -21f, 21f));
            Assert.Equal(1f, Explored(map, -20f, 27f));
            Assert.Equal(edge, Explored(map, -40f, 27f), 3);
        }

        [Fact]
        public void EachStartingHerosModelBuilds()
        {
            string[] starters = Progression.Heroes.Where(h => h.Starter).Select(h => h.Hero).ToArray();
            Assert.Equal(new[] { "ropeboy", "drunkunc", "major", "trashwizard" }, starters);
            foreach (string id in starters)
            {
                CharacterDefinition def = CharacterRoster.All.Single(d => d.Id == id);
                var player = new GameObject("Player " + id);
                try
                {
                    var model = new GameObject("Model").transform;
                    model.SetParent(player.transform, false);
                    CharacterRig rig = def.BuildModel(model);
                    Assert.True(rig != null, id + " built no rig");
                    Assert.True(rig.transform.IsChildOf(model), id + "'s rig is not on its model");
                    foreach (var (part, t) in new[] { ("Head", rig.Head), ("HandL", rig.HandL), ("HandR", rig.HandR) })
                        Assert.True(t != null && t.IsChildOf(model), id + " has no " + part + " under its model");
                    // A body a hero's height, its feet at the character controller's foot (the player's
                    // origin is the middle of a 2 m capsule), hands below the head.
                    var meshes = model.GetComponentsInChildren<MeshFilter>();
                    Assert.True(meshes.Length > 0, id + " has no meshes");
                    Bounds body = default;
                    bool any = false;
                    foreach (MeshFilter f in meshes)
                    {
                        Mesh mesh = f.sharedMesh;
                        if (mesh == null || mesh.vertexCount == 0) continue;
                        Renderer r = f.GetComponent<Renderer>();
                        Assert.True(r != null, id + ": " + f.name + " has a mesh and no renderer");
                        if (!any) { body = r.bounds; any = true; } else body.Encapsulate(r.bounds);
                    }
                    Assert.True(any, id + "'s meshes are empty");
                    Assert.True(body.size.y > 1.2f && body.size.y < 3.5f, id + " is " + body.size.y + " m tall");
                    Assert.True(Mathf.Abs(body.min.y + 1f) < 0.25f, id + "'s feet are at " + body.min.y);
                    Assert.True(rig.Head.position.y > rig.HandL.position.y && rig.Head.position.y > rig.HandR.position.y,
                        id + "'s head is not above its hands");
                }
                finally { UnityEngine.Object.DestroyImmediate(player); }
            }
        }
    }
}
