/*
 * Builds a renderer with tile brushes switched on over a text map, then checks where each brush
 * kind draws, the order and seeding of draws, neighbour weights, LOD set choice and the weighted
 * random pools, plus the mesh combiner and bitmap canvas helpers. Each test makes a Scene, which
 * stores brushes on the provider under "layer:value" keys, builds settings, a main camera, a
 * converter and a renderer, then runs one full rebuild. Brush assets are assembled by writing
 * private fields through the Game helpers Field, Set and Loaded. Probe brushes append to one
 * static log, so every test that reads it clears it first. Dispose resets the host and the static
 * quality for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal;
using Fennelia.Cartography.Internal.TileBrushes;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static Example.Game;

namespace Cartography.Tests
{
    public class TileBrushTests
    {
        // A renderer with tile brushes on, loaded as the example loads it; Dispose leaves no state behind.
        private sealed class Scene : IDisposable
        {
            public readonly MapProvider Provider;
            public readonly CartographyConverter Converter;
            public readonly CartographyRenderer Renderer;
            /// <summary>
            /// Map text goes through a plain MapProvider; tests that need another provider subclass
            /// use the other constructor.
            /// </summary>
            public Scene(string[] map, params (string key, TileBrush brush)[] brushes) : this(new MapProvider(map), brushes) { }

            /// <summary>
            /// GroupBy keeps each key's brushes in the order they were passed, so two brushes on
            /// "type:1" become one array with the first one registered first. Assigning by key
            /// replaces any list the provider already held for that key.
            /// </summary>
            public Scene(MapProvider provider, params (string key, TileBrush brush)[] brushes)
            {
                Provider = provider;
                foreach (var group in brushes.GroupBy(b => b.key))
                    Provider.TileBrushes[group.Key] = group.Select(b => b.brush).ToArray();
                var settings = Game.CreateSettings(Provider.Type);
                // Enabling tile brushes here is what makes Rebuild run the brushes at all.
                settings.TileBrush.Enabled = true;
                // The returned camera is not kept; no test in this file moves it.
                Game.CreateMainCamera(Provider);
                Converter = new CartographyConverter(Provider.Type, Provider, Game.ChunkSize);
                Renderer = new CartographyRenderer(settings, Provider, Converter, Converter);
                // Running Rebuild in the constructor means a scene has already been drawn once by
                // the time a test reads its output.
                Rebuild();
            }

            /// <summary>
            /// Update marks the map for rebuilding, then RunUntil keeps stepping frames until
            /// ForceUpdate reports completion, so output is complete when this returns. Tests call
            /// it a second time to compare two builds of the same map.
            /// </summary>
            public void Rebuild()
            {
                Renderer.Update();
                Game.RunUntil(Renderer, Renderer.ForceUpdate);
            }

            // Where the brush's quads (centred on their pivot) were placed.
            public static Vector3[] Pieces(string brush) => Graphics.DrawnMeshes.Where(d => d.mesh.name == $"Tiled Brush ({brush})")
                .SelectMany(d => d.mesh.vertices.Select((v, i) => (v, i)).GroupBy(p => p.i / 4).Select(g => g.Aggregate(Vector3.zero, (s, p) => s + p.v) / 4)).ToArray();

            /// <summary>
            /// Host objects and the static quality outlive the renderer, so both are reset here;
            /// otherwise a later test would count this scene's objects or build at another quality.
            /// </summary>
            public void Dispose()
            {
                Renderer.Dispose();
                Converter.Dispose();
                StandInHost.Reset();
                CartographyConstants.quality = CartographyQuality.High;
            }
        }

        /// <summary>
        /// Each block string is split on spaces into a layer name followed by its rows, and the
        /// size header goes in front; for example Square(3, 1, "type 111") gives "square 3 1",
        /// "type", "111". Block, just below, writes rows top first, so its row r holds y = height -
        /// 1 - r and a mark at (2, 0) on a 3x2 map lands in the last row.
        /// </summary>
        private static string[] Square(int width, int height, params string[] blocks) => blocks.SelectMany(b => b.Split(' ')).Prepend($"square {width} {height}").ToArray();

        // A map block: fill everywhere, mark at the (x, y) pairs.
        private static string Block(string name, int width, int height, char fill, char mark = '.', params int[] xy) => name + string.Concat(Enumerable.Range(0, height).Select(r =>
            " " + string.Concat(Enumerable.Range(0, width).Select(x => Enumerable.Range(0, xy.Length / 2).Any(i => xy[2 * i] == x && xy[2 * i + 1] == height - 1 - r) ? mark : fill))));

        /// <summary>
        /// One material shared by every brush that has a materials field, so no brush is left
        /// without one.
        /// </summary>
        private static readonly Material Brush = new Material(Shader.Find("Placeholder")) { name = "Brush" };

        /// <summary>
        /// The asset name matters: drawn meshes are named "Tiled Brush (name)", and Probe writes
        /// the name into its log. Fields come as name/value pairs; the materials field is only set
        /// on types that declare it.
        /// </summary>
        private static T Asset<T>(string name, params object[] fields) where T : TileBrush
        {
            var brush = Loaded(ScriptableObject.CreateInstance<T>());
            brush.name = name;
            if (Field(typeof(T), "_materials") != null)
                Set(brush, "_materials", new[] { Brush });
            Set(brush, fields);
            return brush;
        }

        // A quad 0.1 deep and width wide, centred at (x, 0, z).
        private static Mesh Quad(string name = "Quad", float width = 0.1f, float x = 0, float z = 0) => new Mesh
        {
            name = name, vertices = new Vector3[] { new(x - width / 2, 0, z - 0.05f), new(x - width / 2, 0, z + 0.05f), new(x + width / 2, 0, z + 0.05f), new(x + width / 2, 0, z - 0.05f) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 }, colors = Enumerable.Repeat(Color.white, 4).ToArray(),
        };

        /// <summary>
        /// Each entry has weight 1 and a distinct mesh name, so equal-chance draws can be told
        /// apart by mesh.
        /// </summary>
        private static MeshWeights Weights(float size = 0, int count = 1) =>
            new MeshWeights(Enumerable.Range(0, count).Select(i => new MeshWeights.MeshEntry { mesh = Quad($"Quad {i}"), meshSize = size, weight = 1 }).ToArray());

        /// <summary>
        /// The prefab gets a child named "Model".
        /// </summary>
        private static GameObject Prefab(string name)
        {
            var prefab = StandInHost.CreatePrefab(name);
            new GameObject("Model").transform.SetParent(prefab.transform);
            return prefab;
        }

        /// <summary>
        /// Nested brush types such as Variant and Settings are non-public, so they are found by
        /// name and created by reflection before their fields are set.
        /// </summary>
        private static object Nested<T>(string type, params object[] fields) => Set(Activator.CreateInstance(typeof(T).GetNestedType(type, BindingFlags.NonPublic)), fields);

        /// <summary>
        /// Gives each brush kind the smallest settings that let it draw. Any kind not named in the
        /// switch, such as "Lod", becomes a PlayableAreaLodBrush whose three sets share one
        /// LodSettings.
        /// </summary>
        private static TileBrush Make(string kind)
        {
            // Size pairs for Tree and Blocker: quads with mesh sizes 0.1 to 0.7.
            var sizes = new object[] { "_small", Weights(0.1f), "_medium", Weights(0.3f), "_large", Weights(0.5f), "_huge", Weights(0.7f) };
            // A curve that stays at 0.1 over its whole range.
            var flat = AnimationCurve.Linear(0, 0.1f, 1, 0.1f);
            // A one-element array of the non-public Variant type, filled below by reflection.
            var variants = Array.CreateInstance(typeof(WallsMeshBrush).GetNestedType("Variant", BindingFlags.NonPublic), 1);
            // Each wall piece lies toward its own side of the tile.
            object Pair(float x, float z) => Nested<WallsMeshBrush>("VariantPair", "model", Quad(x: x, z: z), "decals", Quad(x: x, z: z));
            variants.SetValue(Nested<WallsMeshBrush>("Variant", "towerFront", Pair(0, 0), "towerBack", Pair(0, 0.1f), "north", Pair(0, 0.3f), "south", Pair(0, -0.3f),
                "west", Pair(-0.3f, 0), "east", Pair(0.3f, 0)), 0);
            // The edge brush reads its settings from a separate settings object.
            var edge = ScriptableObject.CreateInstance<TileEdgeBrushSettingsObject>();
            edge.settings = Loaded(new TileEdgeBrushSettings { edgeFillChange = 1, edgeMod = 1 });
            // One prefab per waterfall side, built fresh for each side.
            object Side() => Nested<WaterfallTileBrush>("Settings", "prefabs", new[] { Prefab("Waterfall") });
            // For "Lod" the set holds a StrictRandom brush, which is why Output reads StrictRandom
            // meshes for that kind.
            var lod = Set(new LodSettings(), "_modifier", new TileBrush.Modifier { scale = 1, amount = 1 }, "_brushes", new TileBrush[] { kind == "Lod" ? Make("StrictRandom") : null });
            return kind switch
            {
                "LineSize" => Asset<LineSizeTileBrush>(kind, "_sizes", new[] { 1, 2, 3 }.Select(size => new LineSizeTileBrush.SizeMesh { Size = size, Meshes = new[] { Quad(width: 0.1f * size) } }).ToArray()),
                "RandomMeshType" => Asset<RandomMeshTypeBrush>(kind, "_arid", Weights(), "_water", Weights(), "_dry", Weights(), "_temperate", Weights(), "_wet", Weights()),
                "RandomMesh" => Asset<RandomMeshBrush>(kind, "_count", new int2(2, 4), "_meshes", Weights(), "_randomness", new TileRandomness { randomness = 0.9f }),
                "StrictRandom" => Asset<StrictRandomMeshBrush>(kind, "_meshes", new[] { Quad(), Quad(), Quad() }, "_randomness", 0.5f),
                "Walls" => Asset<WallsMeshBrush>(kind, "_variants", variants, "_towerPrefabs", new[] { Prefab("Tower") }),
                "Tree" => Asset<TreeTileBrush>(kind, sizes.Concat(new object[] { "_settings", Loaded(new TreeTileBrushSettings { sameTypeMultiplier = 1, small = 3, medium = 1, spread = 0.1f, randomness = flat }) }).ToArray()),
                "Blocker" => Asset<BlockerTileBrush>(kind, sizes.Concat(new object[] { "_settings", Loaded(new BlockerTileBrushSettings { sameTypeMultiplier = 0.5f, medium = 2, spread = 0.1f }) }).ToArray()),
                "TileEdge" => Asset<TileEdgeBrush>(kind, "_externalSettings", edge, "_meshes", Weights()),
                "WeightedDistribution" => Asset<WeightedDistributionTileBrush>(kind, "_weights", Weights(), "_settings",
                    Loaded(new WeightedDistributionTileBrushSettings { sameTypeMultiplier = 1, positionRandomness = AnimationCurve.Linear(0, 1, 1, 1), spreadX = flat, spreadY = flat })),
                "Waterfall" => Asset<WaterfallTileBrush>(kind, "_north", Side(), "_east", Side(), "_west", Side(), "_south", Side()),
                "Wang" => Asset<WangBrush>(kind, "_containers", Enumerable.Range(1, 15).Select(code => new WangBrush.PrefabContainer { prefabs = new[] { Prefab($"Wang {code}") } }).ToArray()),
                "Prefab" => Asset<PrefabTileBrush>(kind, "_prefabs", new[] { Prefab("Banner") }, "_count", new int2(1, 3), "_positionRandomness", new TileRandomness { randomness = 0.9f }),
                "Lid" => Asset<LidTileBrush>(kind, "_material", Brush, "_shortMeshes", new[] { Quad() }, "_tallMeshes", new[] { Quad(width: 0.2f) }),
                _ => Asset<PlayableAreaLodBrush>(kind, "_inside", lod, "_near", lod, "_far", lod, "_distance", 2f),
            };
        }

        // Where the brush put meshes and prefab instances, without lean.
        private static Vector3[] Output(Scene scene, string kind) => Scene.Pieces(kind == "Lod" ? "StrictRandom" : kind)
            .Concat(StandInHost.GameObjects.Where(g => g.transform.parent != null && g.transform.parent.name.StartsWith("TileBrush Chunk") || g.transform.parent?.name == "Container")
                .Select(g => g.transform.position))
            .Select(p => (Vector3)scene.Converter.RemoveLean(p)).ToArray();

        // Two tiles (5, 2) and (6, 2) across the chunk border carry the value; the brush must draw on them only.
        [Theory]
        [InlineData("LineSize", "decoration"), InlineData("RandomMeshType", "type"), InlineData("RandomMesh", "water"), InlineData("StrictRandom", "standalonedecoration")]
        [InlineData("Walls", "decoration"), InlineData("Tree", "decoration"), InlineData("Blocker", "standalonedecoration"), InlineData("TileEdge", "standalonedecoration")]
        [InlineData("WeightedDistribution", "customtype"), InlineData("Waterfall", "standalonedecoration"), InlineData("Wang", "bridge"), InlineData("Prefab", "effect")]
        [InlineData("Lid", "customtype"), InlineData("Lod", "standalonedecoration")]
        public void EachBrushKindDrawsOnTheTilesThatAskForIt(string kind, string layer)
        {
            // Only the waterfalls need the tiles raised (edge pieces toward lower tiles keep the raised tile's lean);
            // the edge brush skips the side toward water, east of (6, 2).
            using var scene = new Scene(Square(8, 6, Block("elevation", 8, 6, '.', kind == "Waterfall" ? '2' : '.', 5, 2, 6, 2), Block("type", 8, 6, '1'),
                    Block("water", 8, 6, '.', kind == "TileEdge" ? '1' : '.', 7, 2), Block(layer, 8, 6, layer == "type" ? '1' : '.', layer == "type" ? '2' : '1', 5, 2, 6, 2)),
                ($"{layer}:{(layer == "type" ? 2 : 1)}", Make(kind)));
            // Mesh pieces and prefab instances together, with the converter's lean removed so they
            // can be checked against tile coordinates.
            var output = Output(scene, kind);
            // Checked first so that the Assert.All below cannot pass over an empty result.
            Assert.NotEmpty(output);
            // Every piece must lie within 0.8 of row z = 2 and between x 4.2 and 6.8, around tiles
            // 5 and 6. For TileEdge a piece at or east of x 6.4 must also have z below 1.6; a
            // piece at (6.5, 2) would fail, since that side faces the water at (7, 2).
            Assert.All(output, p => Assert.True(math.abs(p.z - 2) <= 0.8f && p.x >= 4.2f && p.x <= 6.8f && (kind != "TileEdge" || p.x < 6.4f || p.z < 1.6f), $"{kind} drew at {p}"));
            // The Wang brush must create exactly the prefabs of codes 2 and 8, one for each bridge
            // tile.
            if (kind == "Wang")
                Assert.Equal(new[] { "Wang 2(Clone)", "Wang 8(Clone)" }, StandInHost.GameObjects.Where(g => g.name.StartsWith("Wang") && g.name.EndsWith("(Clone)")).Select(g => g.name).OrderBy(n => n));
        }

        [Fact]
        public void GeneratorDrawsTheListsInOrderSeedsEachDrawAndReplacesItsObjects()
        {
            // The log is static and shared with other tests.
            Probe.Log.Clear();
            // A 3x1 map with one probe per key, plus a second probe on "type:1" to show two
            // brushes on one key.
            using var scene = new Scene(Square(3, 1, "type 111", "effect 1..", "bridge 1..", "water 1..", "decoration 111", "standalonedecoration .1.", "customtype ..1"),
                "effect:1 bridge:1 water:1 standalonedecoration:1 customtype:1 type:1 decoration:1".Split(' ').Select(k => (k, (TileBrush)Asset<Probe>(k))).Append(("type:1", Asset<Probe>("type:1 second"))).ToArray());
            var first = Probe.Log.ToList();
            // The expected sequence fixes the order across layers, whatever order the keys were
            // registered in; the two type:1 probes draw one after the other in registration order.
            Assert.Equal(new[] { "effect:1", "bridge:1", "water:1", "type:1", "type:1 second", "decoration:1", "standalonedecoration:1", "customtype:1", "decoration:1" },
                first.Select(l => l.Split(" at ")[0]));
            // Each draw is seeded from its tile and its place in the list: repeatable, and different for two brushes on a tile.
            Assert.NotEqual(first[3].Split(" random ")[1], first[4].Split(" random ")[1]);
            // Counted so the rebuild can be shown to replace the brushes' objects rather than add
            // to them.
            var objects = StandInHost.GameObjects.Count;
            Probe.Log.Clear();
            scene.Rebuild();
            // Identical log lines, random values included, show each draw is seeded the same way
            // on every build.
            Assert.Equal(first, Probe.Log);
            Assert.Equal(objects, StandInHost.GameObjects.Count);
            // Two builds, yet each brush was initialized once.
            Assert.All(scene.Provider.TileBrushes.Values.SelectMany(b => b), b => Assert.Equal(1, ((Probe)b).Initialized));
            // After ReinitializeBrushes the next rebuild initializes every brush again, so the
            // count reaches 2.
            scene.Renderer.ReinitializeBrushes();
            scene.Rebuild();
            Assert.All(scene.Provider.TileBrushes.Values.SelectMany(b => b), b => Assert.Equal(2, ((Probe)b).Initialized));
            // Disposing the renderer must remove every object whose name starts with "TileBrush".
            scene.Renderer.Dispose();
            Assert.DoesNotContain(StandInHost.GameObjects, g => g.name.StartsWith("TileBrush"));
        }

        // A game's provider that refuses brushes on tile (0, 0) and shifts every tile's seed one tile east.
        private sealed class Refusing : MapProvider, ICartographyVisualProvider
        {
            public Refusing(string[] map) : base(map) { }
            /// <summary>
            /// On this 3x1 map index 0 is tile (0, 0); the effect asserted below still draws there.
            /// </summary>
            bool ICartographyProvider.GetAllowBrushes(int index) => index != 0;
            /// <summary>
            /// Shifts every seed by one tile east, so tile (1, 0) draws with the seed tile (2, 0)
            /// had before.
            /// </summary>
            int2 ICartographyProvider.GetSeedOffset() => new int2(1, 0);
        }

        [Fact]
        public void ProviderRefusesBrushesButEffectsAndShiftsTheSeeds()
        {
            // One effect tile and three decoration tiles.
            var map = Square(3, 1, "effect 1..", "decoration 111");
            (string, TileBrush)[] Probes() => new[] { ("effect:1", (TileBrush)Asset<Probe>("effect:1")), ("decoration:1", Asset<Probe>("decoration:1")) };
            Probe.Log.Clear();
            using (new Scene(map, Probes())) { }
            var plain = Probe.Log.ToList();
            Probe.Log.Clear();
            using (new Scene(new Refusing(map), Probes())) { }
            // Tile (0, 0) draws its effect only; tile (1, 0) draws what tile (2, 0) drew unshifted.
            Assert.Equal(new[] { "effect:1 at int2(0, 0)", "decoration:1 at int2(1, 0)", "decoration:1 at int2(2, 0)" }, Probe.Log.Select(l => l.Split(" random ")[0]));
            // plain[3] is the decoration draw at (2, 0) without the offset, and Probe.Log[1] is
            // the draw at (1, 0) with it; equal random values show the shift.
            Assert.Equal(plain[3].Split(" random ")[1], Probe.Log[1].Split(" random ")[1]);
        }

        /// <summary>
        /// As a prefab brush it is handed a parent transform; each draw creates one child there,
        /// which is what the object counts measure.
        /// </summary>
        private class Probe : TileBrush, IPrefabTileBrush
        {
            /// <summary>
            /// Shared by every test that uses Probe.
            /// </summary>
            public static readonly List<string> Log = new();
            /// <summary>
            /// Counts Initialize calls, read by the reinitialize test.
            /// </summary>
            public int Initialized;
            public override void Initialize() => Initialized++;
            public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, Modifier modifier)
            {
                // The first random value after seeding identifies the seed each draw received.
                Log.Add($"{name} at {tile.Point} random {UnityEngine.Random.value}");
                new GameObject("Probe").transform.SetParent(parent);
            }
        }

        /// <summary>
        /// Records the arguments of the last weight draw instead of drawing.
        /// </summary>
        private class WeightProbe : AbstractWeightedTileBrush
        {
            /// <summary>
            /// One settings object serves as both the mesh settings and the weight settings.
            /// </summary>
            public WeightedTileBrushSettings Settings;
            public (float weight, bool passage, bool edge) Last;
            protected override AbstractMeshTileBrushSettings _internalMeshSettings => Settings;
            protected override WeightedTileBrushSettings _internalWeightSettings => Settings;
            protected override void DrawWeight(Tile tile, ICartographyConverter converter, float weight, Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge) =>
                Last = (weight, containsDiagonalPassage, isNextToEdge);
        }

        // The centre of a 3x3 map; each neighbour counts by its angle (north 2, sideways 1, south 0, of 8 in all).
        [Theory]
        [InlineData("type 121 111 111", 0.25f, false, false), InlineData("type 111 111 111", 0, false, false), InlineData("elevation ... .4. ...", 1, false, true)]
        [InlineData("decoration ..1 ... ...", 0, true, false), InlineData("decoration .11 ... ...", 0, false, false)]
        // A bridge east of that centre, drawn after it, has no passage of its own.
        [InlineData("decoration ..1 ... ... bridge ... ..1 ... standalonedecoration ... .11 ...", 0, false, false)]
        public void NeighbourWeights(string block, float weight, bool passage, bool edge)
        {
            var probe = Asset<WeightProbe>("Probe");
            // Multipliers of 1 and decoration index 1 in the entries, so the data rows can be read
            // as neighbour counts.
            probe.Settings = Loaded(new WeightedTileBrushSettings
            {
                differentTypeMultiplier = 1, elevationBelowMultiplier = 1,
                decorations = new[] { new WeightedTileBrushSettings.WeightEntry { Indexes = new byte[] { 1 } } },
            });
            // The probe sits on the centre tile (1, 1); each data row adds one more layer around
            // it.
            using var scene = new Scene(Square(3, 3, "standalonedecoration ... .1. ...", block), ("standalonedecoration:1", probe));
            // Worked example: "type 121 111 111" puts a different type on the north neighbour,
            // which counts 2 of 8, giving 0.25. Raising the centre to 4 makes all eight neighbours
            // lower, 8 of 8 = 1, and marks it next to an edge.
            Assert.Equal((weight, passage, edge), probe.Last);
        }

        [Fact]
        public void LineSizeWallsAndLidsFollowTheirOwnRules()
        {
            // Six mountain tiles in one chunk take pieces (as wide as their size) that together span them, some wider than one
            // when the brush has more than one size.
            foreach (var kinds in new[] { new[] { 1, 2, 3 }, new[] { 1, 2 }, new[] { 1 } })
                using (new Scene(Square(8, 3, "decoration ........ 111111.. ........"), ("decoration:1", (TileBrush)Set(Make("LineSize"), "_sizes",
                    kinds.Select(size => new LineSizeTileBrush.SizeMesh { Size = size, Meshes = new[] { Quad(width: 0.1f * size) } }).ToArray()))))
                {
                    // All LineSize pieces of the scene are in this one mesh.
                    var mesh = Graphics.DrawnMeshes.First(d => d.mesh.name == "Tiled Brush (LineSize)").mesh;
                    // Each quad is four vertices, and its width in tenths is the size it was built
                    // for: a 0.3-wide quad is size 3.
                    var sizes = mesh.vertices.Select((v, i) => (v, i)).GroupBy(p => p.i / 4).Select(g => (int)MathF.Round((g.Max(p => p.v.x) - g.Min(p => p.v.x)) * 10)).ToArray();
                    // The sizes add up to exactly the six mountain tiles.
                    Assert.Equal(6, sizes.Sum());
                    // Sizes above 1 appear only when the brush offers more than one size.
                    Assert.Equal(kinds.Length > 1, sizes.Any(size => size > 1));
                }
            // A mountain beside a lake of its own elevation (0 or 1) is pulled in on that side as beside a lower tile.
            foreach (var elevation in "01")
                using (var scene = new Scene(Square(3, 1, "elevation " + new string(elevation, 3), "decoration .1.", "water ..1"), ("decoration:1", (TileBrush)Set(Make("LineSize"), "_randomness", 0f))))
                    Assert.Equal(0.67f, Output(scene, "LineSize").Single().x, 3);
            // A wall of three tiles: a tower (mesh, decal, prefab) at each end only, each piece toward its joined neighbour.
            using (var scene = new Scene(Square(5, 3, "decoration ..... .111. ....."), ("decoration:1", Make("Walls"))))
                Assert.Equal(new[] { 1, 1, 1, 1.3f, 1.3f, 1.7f, 1.7f, 2.3f, 2.3f, 2.7f, 2.7f, 3, 3, 3 }, Output(scene, "Walls").Select(p => MathF.Round(p.x, 1)).OrderBy(x => x));
            // A wall tile sunk between two raised ones joins neither, so it shows a tower as they do.
            using (new Scene(Square(3, 5, "elevation ... .1. ... .1. ...", "decoration ... .1. .1. .1. ..."), ("decoration:1", Make("Walls"))))
                Assert.Equal(3, StandInHost.GameObjects.Count(g => g.name == "Tower(Clone)"));
            // A lid is short (0.1 wide) on the ground and tall (0.2) on a raised tile.
            using (new Scene(Square(2, 1, "elevation .2", "customtype 11"), ("customtype:1", Make("Lid"))))
            {
                // Lid instances sorted west to east, each measured by its mesh width.
                var lids = StandInHost.GameObjects.Where(g => g.GetComponent<MeshFilter>() != null).OrderBy(g => g.transform.position.x)
                    .Select(g => g.GetComponent<MeshFilter>().mesh.vertices).Select(v => MathF.Round(v.Max(p => p.x) - v.Min(p => p.x), 2));
                // Ground tile first (short, 0.1), raised tile second (tall, 0.2).
                Assert.Equal(new[] { 0.1f, 0.2f }, lids);
            }
        }

        // A forest over a raised road: no tree within the road's width, trees beside it.
        [Fact]
        public void RoadCellsAreKeptClear()
        {
            // Raised ground of elevation 4 everywhere, a road along y = 2, and forest on every
            // tile.
            using var scene = new Scene(Square(6, 5, Block("elevation", 6, 5, '4'), "road ...... ...... 111111 ...... ......", Block("decoration", 6, 5, '1')),
                ("decoration:1", Make("WeightedDistribution")));
            // Lean is removed so z compares directly to the road row.
            var pieces = Scene.Pieces("WeightedDistribution").Select(p => (Vector3)scene.Converter.RemoveLean(p)).ToArray();
            // Some tree still stands near the road row, within 0.6.
            Assert.Contains(pieces, p => math.abs(p.z - 2) < 0.6f);
            // None stands within 0.24 of the road's centre line.
            Assert.DoesNotContain(pieces, p => math.abs(p.z - 2) < 0.24f);
        }

        // Below a weight threshold a tile draws as at weight 1, its count between the min curve and the max curve (at least 2 and 4).
        [Fact]
        public void WeightThresholdKeepsTheCountCurves()
        {
            var brush = Make("WeightedDistribution");
            // Same-type multiplier 0 and count curves fixed at 6 and 12.
            Set(Field(typeof(WeightedDistributionTileBrush), "_settings").GetValue(brush), "sameTypeMultiplier", 0f, "countDistributionMin", AnimationCurve.Linear(0, 6, 1, 6), "countDistributionMax", AnimationCurve.Linear(0, 12, 1, 12));
            Set(brush, "_weightThreshold", 0.5f);
            using var scene = new Scene(Square(1, 1, "customtype 1"), ("customtype:1", brush));
            // The asserted range is 7 to 12 pieces on the single tile.
            Assert.InRange(Scene.Pieces("WeightedDistribution").Length, 7, 12);
        }

        [Fact]
        public void LodSetIsChosenByDistanceFromTheAreaOfInterest()
        {
            // Each set's modifier amount identifies it: 1 inside, 2 near, 3 far.
            var lod = (PlayableAreaLodBrush)Make("Lod");
            object Lod(float amount) => Set(new LodSettings(), "_brushes", new TileBrush[0], "_modifier", new TileBrush.Modifier { amount = amount });
            Set(lod, "_inside", Lod(1), "_near", Lod(2), "_far", Lod(3), "_distance", 2.5f);
            using var scene = new Scene(Square(12, 12, Block("type", 12, 12, '1')));
            // The area of interest covers tiles 2 to 5 in both x and y.
            scene.Converter.SetAreaOfInterest(new RectInt(2, 2, 4, 4));
            float Pick(int x, int y) => lod.GetBrush(scene.Renderer.GetTile(new int2(x, y)), scene.Converter).modifier.amount;
            // Along x = 3 the pick moves from inside at y 3, to near at y 6 and 7, to far at y 8,
            // with the distance limit at 2.5.
            Assert.Equal(new float[] { 1, 2, 2, 2, 3 }, new[] { Pick(3, 3), Pick(11, 0), Pick(3, 6), Pick(3, 7), Pick(3, 8) });
            // A LOD brush that picks no set for a tile draws nothing there; the tile's other brushes still draw.
            Probe.Log.Clear();
            // Two log lines are one Probe draw on each of the two tiles, although the LOD brush
            // returned no set.
            using (new Scene(Square(2, 1, "type 11"), ("type:1", Asset<NoLod>("No LOD")), ("type:1", Asset<Probe>("type:1"))))
                Assert.Equal(2, Probe.Log.Count);
        }

        private class NoLod : TileBrush, IPlayableAreaLodBrush
        {
            /// <summary>
            /// Never picks a set for any tile.
            /// </summary>
            public ILodSettings GetBrush(Tile tile, ICartographyConverter converter) => null;
        }

        [Fact]
        public void WeightedDrawsDoNotRepeatUntilThePoolIsEmptyAndSeededPicksRepeat()
        {
            var meshes = Weights(0, 3);
            // Three draws from a pool of three give three different meshes.
            Assert.Equal(3, meshes.GetRandom(3).Select(w => w.value).Distinct().Count());
            // Six draws use the pool twice: every mesh comes out exactly twice.
            Assert.Equal(6, meshes.GetRandom(6).Select(w => w.value).GroupBy(m => m).Count(g => g.Count() == 2) * 2);
            var floats = new FloatWeights(new[] { new FloatWeights.FloatEntry { value = 1, weight = 1 }, new FloatWeights.FloatEntry { value = 2, weight = 1 } });
            // Two draws from two values give each value once.
            Assert.Equal(new float[] { 1, 2 }, floats.GetRandom(2).Select(w => w.value).OrderBy(v => v));
            Assert.Contains(floats.GetRandom().value, new float[] { 1, 2 });
            // Picks by seed repeat, also for negative seeds (2^32 - 1 and 2^31 taken unsigned, mod 3).
            var values = new[] { 10, 20, 30 };
            // Seed -1 is taken unsigned: 2^32 - 1 mod 3 is 0, the first value, and a second pick
            // with that seed gives it again.
            values.GetRandom(out var a, -1);
            values.GetRandom(out var b, -1);
            // int.MinValue is 2^31 unsigned, and mod 3 that is 2, the last value.
            values.GetRandom(out var c, int.MinValue);
            Assert.Equal((a, b, c), (values[0], a, values[2]));
        }

        [Theory]
        [InlineData(0, 1, 0), InlineData(1, 1, 8), InlineData(2, 0, 8)]
        public void RandomMeshSpreadModes(int mode, int onTile, int neighbours)
        {
            var brush = Make("RandomMesh");
            // Counts of 1 to 2 per draw and no position randomness, so pieces sit exactly on tile
            // centres.
            Set(brush, "_mode", (RandomMeshBrush.SpreadMode)mode, "_count", new int2(1, 2), "_randomness", new TileRandomness());
            using var scene = new Scene(Square(5, 5, "standalonedecoration ..... ..... ..1.. ..... ....."), ("standalonedecoration:1", brush));
            var pieces = Scene.Pieces("RandomMesh");
            // Pieces on the tile itself and pieces on its eight neighbours, counted separately.
            Assert.Equal((onTile, neighbours), (pieces.Count(p => p.x == 2 && p.z == 2), pieces.Count(p => math.abs(p.x - 2) <= 1 && math.abs(p.z - 2) <= 1) - onTile));
        }

        [Fact]
        public void CurvedWorldTranslatorStaysOnlyWhileTheCurveIsOn()
        {
            // With the curve on, instances are moved down it and keep their translator; with it off, the translator leaves after a second.
            foreach (var on in new[] { true, false })
            {
                // Curved world settings are static, so each pass sets them and the end of the test
                // restores them.
                CurvedWorld.Update(new CurvedWorld.Settings { enable = on, start = 0, stop = 2, curve = 4 });
                using var scene = new Scene(Square(3, 3, "effect ... .1. ..."), ("effect:1", Make("Prefab")));
                var banner = StandInHost.GameObjects.First(g => g.name == "Banner(Clone)");
                // The banner's height differs from its tile's height only while the curve is on.
                Assert.Equal(on, math.abs(banner.transform.position.y - scene.Converter.PointToWorld(new int2(1, 1)).y) > 0.01f);
                // Two seconds of frames, past the one second after which the translator leaves.
                Game.RunFrames(scene.Renderer, 2);
                Assert.Equal(on, banner.GetComponent<CurvedWorldTranslatorBehavior>() != null);
            }
            CurvedWorld.Update(new CurvedWorld.Settings { stop = 1 });
        }

        [Fact]
        public void MeshCombinerPlacesScalesAndColoursEachMesh()
        {
            // Worked example: the quad's first corner (-0.05, 0, -0.05) doubled and moved by (1,
            // 0, 0) gives (0.9, 0, -0.1), so the combiner appears to scale by 2.
            var combiner = new MeshCombiner(2);
            combiner.Add(Quad(), new Vector3(1, 0, 0), Quaternion.identity, Vector3.one);
            // A scale of -1 in x mirrors the quad: the corner becomes (0.1, 0, -0.1) before the
            // move to z = 3.
            combiner.Add(Quad(), new Vector3(0, 0, 3), Quaternion.identity, new Vector3(-1, 1, 1), new Color(1, 0, 0, 0.5f));
            var mesh = combiner.Combine();
            Assert.Equal(8, mesh.vertexCount);
            Assert.Equal(new Vector3(0.9f, 0, -0.1f), mesh.vertices[0]);
            Assert.Equal(new Vector3(0.1f, 0, 2.9f), mesh.vertices[4]);
            Assert.Equal(new Vector2(0.1f, 0), mesh.uv2[4]);
            // White stays white; the red passed in comes back with alpha 1.
            Assert.Equal((Color.white, new Color(1, 0, 0, 1)), (mesh.colors[0], mesh.colors[4]));
            // The combiner is emptied by the first Combine.
            Assert.Equal(0, combiner.Combine().vertexCount);
        }

        [Fact]
        public void BitmapCanvasDrawsLinesCirclesAndTexture()
        {
            var canvas = new BitmapCanvas(20, 10);
            // The line sets both of its ends and points between them, such as (5, 2).
            canvas.DrawLine(new int2(0, 0), new int2(9, 3), 0);
            // Radius 2 around (15, 5): (13, 5) and (15, 7) lie on it, while (17, 7), about 2.83
            // away, stays clear.
            canvas.DrawCircle(new int2(15, 5), 2);
            Assert.Equal(new float[] { 1, 1, 1, 0, 1, 1, 1, 0, 1 }, new[] { canvas.GetValue(0, 0), canvas.GetValue(9, 3), canvas.GetValue(5, 2), canvas.GetValue(5, 5),
                canvas.GetValue(15, 7), canvas.GetValue(13, 5), canvas.GetValue(15, 5), canvas.GetValue(17, 7), canvas.GetValue(0, 10) });
            var texture = canvas.ToTexture2D();
            // Set cells become opaque pixels and clear cells transparent ones.
            Assert.Equal((20, 10, 1f, 0f), (texture.width, texture.height, texture.GetPixel(15, 5).a, texture.GetPixel(5, 5).a));
            canvas.Clear();
            // Clear resets every cell to 0.
            Assert.Equal(0, canvas.GetValue(15, 5));
        }
    }
}
