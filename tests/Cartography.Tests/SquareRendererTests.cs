using System;
using System.IO;
using System.Linq;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Internal.Generators.Square;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using SquareGridPoint = Fennelia.Cartography.Internal.Generators.Square.GridPoint;

namespace Cartography.Tests
{
    public class SquareRendererTests
    {
        // 9x6, chunks (0,0) 6 wide and (6,0) 3 wide: elevation 1 with a cliff tile (2,2) = 3 and a step
        // tile (4,1) = 2, a water tile (7,2) whose bed lies 3 steps lower, a road along y = 4.
        private static readonly string[] Map =
        {
            "square 9 6", "elevation", "111111111", "111111111", "111111111", "113111111", "111121111", "111111111",
            "water", ".........", ".........", ".........", ".......2.", ".........", ".........",
            "road", ".........", "111111111", ".........", ".........", ".........", ".........",
        };

        /// <summary>A renderer over a provider, loaded as the example loads it; disposing leaves no state behind.</summary>
        private sealed class Scene : IDisposable
        {
            public readonly MapProvider Provider;
            public readonly CartographySettings Settings = Game.CreateSettings();
            public readonly Camera Camera;
            public readonly CartographyConverter Converter;
            public readonly CartographyRenderer Renderer;
            private bool _disposed;

            public Scene(string[] map, bool debug = false, Action<CartographySettings> setup = null)
            {
                CartographyConstants.quality = CartographyQuality.High;
                Provider = new MapProvider(map);
                setup?.Invoke(Settings);
                Camera = Game.CreateMainCamera(Provider);
                Converter = new CartographyConverter(Provider.Type, Provider, Game.ChunkSize);
                Renderer = new CartographyRenderer(Settings, Provider, Converter, Converter, debug);
                Renderer.Update();
                Game.RunUntil(Renderer, Renderer.ForceUpdate);
            }

            public static Graphics.DrawnMesh Drawn(string kind, int chunkX) =>
                Graphics.DrawnMeshes.Single(d => d.mesh.name == $"Square {kind} (int2({chunkX}, 0))");

            public static int Vertices(string kind, int chunkX) => Drawn(kind, chunkX).mesh.vertexCount;

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                Renderer.Dispose();
                Converter.Dispose();
                StandInHost.Reset();
                CartographyConstants.quality = CartographyQuality.High;
            }
        }

        [Fact]
        public void ChunkMeshesFollowFromTheMap()
        {
            using var scene = new Scene(Map);
            // Terrain: 4 quads of 6 vertices per tile; at High a quad whose 4 tiles differ in height is cut 3x3.
            // Chunk 0: 144 quads, the cliff and the step each touch 16. Chunk 6: 72 quads, the water tile touches 16.
            Assert.Equal(6 * (112 + 32 * 9), Scene.Vertices("Terrain", 0));
            Assert.Equal(6 * (56 + 16 * 9), Scene.Vertices("Terrain", 6));
            // Water: the quadrants touching water (its own 4, 2 per side, 1 per corner), always cut 3x3.
            Assert.Equal((0, 16 * 9 * 6), (Scene.Vertices("Water", 0), Scene.Vertices("Water", 6)));
            // Road: a quad between the centres of every 2x2 block holding road (rows 3-4 and 4-5).
            Assert.Equal((12 * 6, 6 * 6), (Scene.Vertices("Road", 0), Scene.Vertices("Road", 6)));
            var (terrain, water, road) = (Scene.Drawn("Terrain", 0), Scene.Drawn("Water", 6), Scene.Drawn("Road", 6));
            Assert.Equal(("Terrain High", 8, 800), (terrain.material.name, terrain.layer, terrain.mesh.triangles.Length / 3));
            Assert.Equal(("Water High", 4, "Roads High", 9), (water.material.name, water.layer, road.material.name, road.layer));
            // Each road quad's centre texture is its tile's road texture, theme 0's first, even on a tile without road.
            const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var roads = typeof(CartographyRenderer).GetField("_roadGenerator", hidden).GetValue(scene.Renderer);
            var mesh = (NativeMesh)typeof(SquareRoadGenerator).GetField("_nativeMesh", hidden).GetValue(roads);
            Assert.NotEmpty(mesh.Uv2);
            Assert.All(mesh.Uv2, uv => Assert.Equal(0f, uv.z));
        }

        [Fact]
        public void RoadNormalsLeanOffTheRiseAndRoadsRunUnderBridgesOnlyOnTheDecalsLayer()
        {
            // A road along y = 1 over tile (2, 1) two steps up and under a bridge at (5, 1): quads at x = 0..5 in rows 1 and 2.
            var map = new[] { "square 6 3", "elevation", "......", "..2...", "......", "road", "......", "111111", "......", "bridge", "......", ".....1", "......" };
            using (new Scene(map))
            {
                var road = Scene.Drawn("Road", 0).mesh;
                // Along the road's own row: up on flat ground, leaning west where it climbs east and east where it comes down.
                var normals = road.vertices.Zip(road.normals, (v, n) => (v, n)).Where(p => p.v.z == 1).ToLookup(p => (int)p.v.x, p => p.n);
                Assert.All(normals[0], n => Assert.Equal(1f, n.y, 4));
                Assert.All(normals[1], n => Assert.True(n.x < -0.1f, $"{n} climbing east"));
                Assert.All(normals[3], n => Assert.True(n.x > 0.1f, $"{n} coming down"));
                Assert.Equal(10 * 6, road.vertexCount); // none under the bridge
            }
            StandInHost.SetLayerName(9, "Decals");
            try
            {
                using (new Scene(map))
                    Assert.Equal(12 * 6, Scene.Vertices("Road", 0));
            }
            finally { StandInHost.SetLayerName(9, null); }
        }

        [Fact]
        public void RenderCullsAgainstTheMainCameraCanBeDisabledAndLogsRebuildsInDebug()
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            Scene scene;
            try { scene = new Scene(Map, debug: true); }
            finally { Console.SetOut(console); }
            using (scene)
            {
                var text = log.ToString();
                Assert.Equal(2, text.Split("CartographyRenderer - Chunk Update").Length - 1); // one report per chunk
                Assert.All(new[] { "Generate Terrain", "Generate Water", "Generate Roads" }, step => Assert.Contains(step, text));

                Assert.Equal(6, Graphics.DrawnMeshes.Count);
                scene.Camera.transform.rotation = Quaternion.Euler(-90, 0, 0); // looking at the sky
                Game.RunFrames(scene.Renderer, 0.1f);
                Assert.Empty(Graphics.DrawnMeshes);
                scene.Camera.transform.rotation = Quaternion.Euler(90, 0, 0);
                scene.Renderer.DisableRendering();
                Game.RunFrames(scene.Renderer, 0.1f);
                Assert.Empty(Graphics.DrawnMeshes);
                scene.Renderer.EnableRendering();
                Game.RunFrames(scene.Renderer, 0.1f);
                Assert.Equal(6, Graphics.DrawnMeshes.Count);
            }
        }

        [Fact]
        public void AChunkManagerCountsEachDirtyChunkOnceAndCullsForItsOwnCamera()
        {
            using var scene = new Scene(new[] { "square 12 6" });
            var away = new GameObject("Away").AddComponent<Camera>();
            away.transform.position = scene.Camera.transform.position;
            away.transform.rotation = Quaternion.Euler(-90, 0, 0); // looking at the sky
            using var manager = new ChunkManager<Chunk>(away, scene.Converter, new int2(6, 6), 16, 0, null, null, null);
            manager.Update();
            manager.Update(new int2(1, 1));
            Assert.True(manager.isDirty);
            manager.Render(false, false);
            Assert.False(manager.isDirty);
            // Two forced updates queue chunk 0 twice; out of sight and not drawing, chunk 6 waits.
            manager.Update();
            manager.ForceUpdateBetween(new int2(1, 1), new int2(1, 1), 0, null);
            manager.ForceUpdateBetween(new int2(1, 1), new int2(1, 1), 0, null);
            manager.Render(true, false);
            Assert.True(manager.isDirty);
            manager.Render(false, false);
            // A quality change marks every chunk too, and a chunk it marked counts once when an update marks it again.
            CartographyConstants.quality = CartographyQuality.Medium;
            manager.Update(new int2(1, 1));
            Assert.True(manager.isDirty);
            manager.Render(false, false);
            Assert.False(manager.isDirty);

            // The main camera sees every chunk; the manager's own camera sees none.
            manager.Render();
            Assert.All(manager.All, chunk => Assert.False(chunk.IsVisible));
        }

        [Fact]
        public void UpdatesRebuildTheMarkedChunksAndCallEachCallbackOnce()
        {
            var field = typeof(CartographyConstants).GetField("onQualityChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            int Listeners() => (field.GetValue(null) as Delegate)?.GetInvocationList().Length ?? 0;
            var listeners = Listeners();
            using var scene = new Scene(new[] { "square 18 6" });
            var renderer = scene.Renderer;
            var calls = new int[5];
            Mesh[] Terrains() => new[] { 0, 6, 12 }.Select(x => Scene.Drawn("Terrain", x).mesh).ToArray();
            bool[] Kept(Mesh[] before) => before.Zip(Terrains(), (a, b) => a == b).ToArray();
            var loaded = Terrains();

            scene.Provider.SetElevation(new int2(1, 1), 2);
            renderer.Update(new int2(1, 1));
            Game.RunUntil(renderer, done => renderer.ForceUpdate(new int2(1, 1), 0, () => { calls[0]++; done(); }));
            Assert.Equal(new[] { false, true, true }, Kept(loaded));
            Assert.Equal(864 + 16 * 8 * 6, Scene.Vertices("Terrain", 0)); // the raised tile's 16 quads are cut 3x3
            loaded = Terrains();
            renderer.Update(new[] { new int2(7, 1), new int2(13, 1) });
            Game.RunUntil(renderer, done => renderer.ForceUpdateBetween(new int2(7, 1), new int2(13, 1), 0, () => { calls[1]++; done(); }));
            Assert.Equal(new[] { true, false, false }, Kept(loaded));

            // Out of sight only forced chunks rebuild: a point on a border marks the chunks on both sides,
            // and radius 1 reaches one chunk on (chunk 12, marked too, waits).
            loaded = Terrains();
            scene.Camera.transform.rotation = Quaternion.Euler(-90, 0, 0);
            Game.RunFrames(renderer, 0.1f);
            renderer.Update(new int2(5, 1));
            renderer.Update(new int2(13, 1));
            Game.RunUntil(renderer, done => renderer.ForceUpdate(new int2(1, 1), 1, done));
            Assert.Equal(new[] { true, true, false }, loaded.Select(m => m == null));
            scene.Camera.transform.rotation = Quaternion.Euler(90, 0, 0);

            // Two queued rebuilds, without drawing.
            renderer.DisableRendering();
            renderer.Update();
            Game.RunUntil(renderer, done =>
            {
                renderer.ForceUpdate(new int2(1, 1), 0, () => calls[2]++);
                renderer.ForceUpdate(new int2(13, 1), 0, () => { calls[3]++; done(); });
            });
            renderer.EnableRendering();
            Game.RunUntil(renderer, done => renderer.ForceUpdate(() => { calls[4]++; done(); }));
            Game.RunFrames(renderer, 0.2f);
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, calls);

            // Texture arrays go to the current materials again; new generators build the same meshes.
            var array = new Texture2DArray(4, 4, 8, TextureFormat.RGBA32, false);
            scene.Settings.Terrain.TextureArray = scene.Settings.Water.TextureArray = scene.Settings.Roads.TextureArray = array;
            renderer.ReloadTextureArrays();
            Assert.All(new[] { "Terrain", "Water", "Road" }, kind => Assert.Same(array, Scene.Drawn(kind, 0).material.GetTexture("_TextureArray")));
            loaded = Terrains();
            renderer.ReloadGenerators();
            renderer.Update();
            Game.RunUntil(renderer, renderer.ForceUpdate);
            Assert.Equal(new[] { false, false, false }, Kept(loaded));
            Assert.Equal(loaded.Select(m => m.vertexCount), Terrains().Select(m => m.vertexCount));

            // Dispose lets go of the quality event (renderer, chunk manager and road generator listen).
            Assert.Equal(listeners + 3, Listeners());
            scene.Dispose();
            Assert.Equal(listeners, Listeners());
        }

        [Fact]
        public void StatisticsCountTheVisibleTilesAndEmptyOnesGiveNoNaN()
        {
            using var scene = new Scene(new[]
            {
                "square 6 2", "theme", "111000", "000000", "type", "123456", "777777", "water", "2.....", "......", "decoration", "1.....", "......",
                "effect", "33....", "......", "standalonedecoration", "..4...", "......", "customtype", "...1..", "......",
            });
            var s = scene.Renderer.Statistics;
            Assert.Equal((12, 3, 0.25f), (s.Count, s.GetThemeCount(1), s.GetThemePercent(1)));
            // Type slot 0 counts the water tiles; the other slots count dry land only.
            Assert.Equal((1, 0, 1, 6, 0.5f), (s.GetTypeCount(1, 0), s.GetTypeCount(1, 1), s.GetTypeCount(1, 2), s.GetTypeCount(0, 7), s.GetTypePercent(0, 7)));
            Assert.Equal((1, 2, 1, 1), (s.GetDecorationCount(1, 1), s.GetEffectCount(3), s.GetStandaloneDecorationCount(4), s.GetCustomTypeCount(1)));
            Assert.Equal(1f / 6, s.GetEffectPercent(3), 5);
            var text = s.ToString();
            Assert.Contains($"Count: 3 (Value: {0.25f:P2})", text);
            Assert.Contains($"Effect 3: 2 (Value: {1f / 6:P2})", text);

            // A culled map drops out of the totals, and every percentage of empty statistics is 0.
            scene.Camera.transform.rotation = Quaternion.Euler(-90, 0, 0);
            Game.RunFrames(scene.Renderer, 0.6f);
            s = scene.Renderer.Statistics;
            Assert.Equal(0, s.Count);
            Assert.All(new[] { s.GetThemePercent(1), s.GetTypePercent(0, 7), s.GetDecorationPercent(1, 1), s.GetEffectPercent(3), s.GetStandaloneDecorationPercent(4), s.GetCustomTypePercent(1) },
                p => Assert.Equal(0f, p));
        }

        [Fact]
        public void MinimapHasAPixelPerTileFromTheThemeTexturesOrTheCustomTypeColour()
        {
            using var scene = new Scene(new[] { "square 3 2", "theme", "011", "000", "type", "234", "567", "decoration", "..2", "1..", "customtype", "...", ".2." });
            var minimap = scene.Renderer.GenerateMinimap();
            Assert.Equal((3, 2), (minimap.width, minimap.height));
            // The provider's theme texture has at (decoration, type) the colour (0.2 + 0.6 theme, 0.1 type, 0.2 decoration).
            Color Theme(int theme, int type, int decoration) => new Color(0.2f + 0.6f * theme, 0.1f * type, 0.2f * decoration);
            var expected = new[,] { { Theme(0, 5, 1), new Color(1f, 0.6f, 0f), Theme(0, 7, 0) }, { Theme(0, 2, 0), Theme(1, 3, 0), Theme(1, 4, 2) } };
            for (var y = 0; y < 2; y++)
            for (var x = 0; x < 3; x++)
            {
                var c = minimap.GetPixel(x, y);
                Assert.Equal((expected[y, x].r, expected[y, x].g, expected[y, x].b), (MathF.Round(c.r, 2), MathF.Round(c.g, 2), MathF.Round(c.b, 2)));
            }
        }

        [Fact]
        public void QualitySwapsMaterialsAndLayersAndTheDivisionsOfDetailedQuads()
        {
            var map = new[] { "square 6 6", "elevation", "111111", "111111", "111111", "113111", "111111", "111111", "water", "......", "......", "......", "......", ".2....", "......" };
            using var scene = new Scene(map, setup: s => s.Terrain.Quality.LowQuality.Layer = 12);
            // 144 quads; the raised tile and the water tile touch 16 each, 4 of them shared: 28 detailed.
            foreach (var (quality, divisions) in new[] { (CartographyQuality.High, 3), (CartographyQuality.Medium, 2), (CartographyQuality.Low, 1) })
            {
                CartographyConstants.quality = quality;
                Game.RunUntil(scene.Renderer, scene.Renderer.ForceUpdate);
                var (terrain, water, road) = (Scene.Drawn("Terrain", 0), Scene.Drawn("Water", 0), Scene.Drawn("Road", 0));
                Assert.Equal((6 * (116 + 28 * divisions * divisions), 16 * divisions * divisions * 6), (terrain.mesh.vertexCount, water.mesh.vertexCount));
                Assert.Equal(($"Terrain {quality}", quality == CartographyQuality.Low ? 12 : 8, $"Water {quality}", $"Roads {quality}"),
                    (terrain.material.name, terrain.layer, water.material.name, road.material.name));
            }
        }

        [Fact]
        public void RenderSetsTheBillboardGlobalFromTheMainCamera()
        {
            using var scene = new Scene(Map);
            const float rad = Mathf.PI / 180f;
            Vector3 Billboard(Quaternion rotation)
            {
                scene.Camera.transform.rotation = rotation;
                scene.Renderer.Render();
                var v = Shader.GetGlobalVector("_Billboard");
                return new Vector3(MathF.Round(v.x / rad, 2), MathF.Round(v.y / rad, 2), MathF.Round(v.z / rad, 2));
            }
            Assert.Equal(new Vector3(30, 45, 0), Billboard(Quaternion.Euler(30, 45, 0))); // the camera's angles in radians
            Assert.Equal(55f, Billboard(Quaternion.Euler(90, 0, 0)).x);                     // tilt capped at MaxBillboardRotation
            CartographyRenderer.TurnOffAllBillboarding = true;
            try { Assert.Equal(new Vector3(57.3f, 0, 0), Billboard(Quaternion.Euler(30, 45, 0))); } // Vector3.right
            finally { CartographyRenderer.TurnOffAllBillboarding = false; }
        }

        private sealed class NoNoise : INoiseGenerator
        {
            public Vector4 Sample(float x, float y) => Vector4.zero;
            public Vector4 Sample(Vector2 point) => Vector4.zero;
            public Vector4 Sample(Vector3 point) => Vector4.zero;
            public Texture Texture => null;
        }

        [Fact]
        public void PublicMeshBuildersBuildWhatIsAdded()
        {
            using var scene = new Scene(Map);
            var red = new Color(1, 0, 0);
            using (var simple = new SimpleTileMeshGenerator(scene.Converter))
            {
                simple.Add(new int2(0, 0), red);
                simple.Add(new int2(2, 1));
                var mesh = simple.Generate();
                Assert.Equal((12, 4), (mesh.vertexCount, mesh.triangles.Length / 3));
                Assert.Equal(Enumerable.Repeat(red, 6).Concat(Enumerable.Repeat(Color.white, 6)), mesh.colors);
                Assert.Equal(0, simple.Generate().vertexCount); // what was added went into the first mesh only
            }

            var builder = new MeshGenerator(new NoNoise(), 0, 1, new Vector3(0, 1, 0));
            MeshGenerator.Vertice V(float x, float z) => new MeshGenerator.Vertice(new Vector3(x, 0, z), new Color(0, 1, 0), 0.3f, Vector3.up, 5);
            builder.AddQuad(V(0, 0), V(0, 1), V(1, 1), V(1, 0));
            var quad = builder.Generate();
            Assert.Equal((6, 2, 6), (quad.vertexCount, quad.triangles.Length / 3, quad.normals.Length));
            Assert.All(quad.vertices, v => Assert.Equal(1f, v.y)); // offset applied
            Assert.All(quad.colors, c => Assert.Equal(new Color(0, 1, 0, 0.3f), c)); // alpha carries the occlusion
            builder.AddQuad(V(0, 0), V(0, 1), V(1, 1), V(1, 0), true);
            var trimmed = builder.Generate(3, 3);
            Assert.Equal((3, 1), (trimmed.vertexCount, trimmed.triangles.Length / 3));

            // A quad per tile, from the tiles the utilities read through the renderer.
            using var utils = new TiledGeneratorUtils(scene.Renderer, scene.Converter.ElevationStep, 8);
            var tiled = new TiledMeshGenerator(new NoNoise(), 0, 1);
            foreach (var point in new[] { new int2(2, 2), new int2(7, 2) })
            {
                var tile = utils.GetTile(point);
                Vertice C(float dx, float dz) => new Vertice { Position = (Vector3)tile.position + new Vector3(dx, 0, dz), Texture = utils.GetTextureSet(tile).Terrain, Alpha = 0.5f };
                tiled.AddQuad(C(-0.5f, -0.5f), C(-0.5f, 0.5f), C(0.5f, 0.5f), C(0.5f, -0.5f), false, Vector3.up, Vector3.up, Vector3.up, Vector3.up);
                // A vertex on the tile's raised centre has the tile's edge points.
                Assert.Equal((utils.GetXPosition(tile), utils.GetYPosition(tile)), (utils.GetXPosition(C(0, 0)), utils.GetYPosition(C(0, 0))));
            }
            var tiles = tiled.Generate();
            Assert.Equal((12, 4, new Color(1, 0, 0, 0.5f)), (tiles.vertexCount, tiles.triangles.Length / 3, tiles.colors[0]));
            Assert.Equal(3 * scene.Converter.ElevationStep, tiles.vertices[0].y, 4);
            // Off the map a neighbour repeats its origin's data at ground height.
            var edge = utils.GetNeighbourInDirection(utils.GetTile(new int2(0, 2)), Direction.West);
            Assert.Equal((new int2(-1, 2), (byte)1, 0f), (edge.Point, edge.Elevation, edge.position.y));
        }

        [Fact]
        public void ATwoStepRiseIsACliffAndAOneStepRiseAStep()
        {
            // A 3x3 world (grid 6x6) of columns with heights 0, 1, 3 and textures 4, 8, 12.
            var world = new NativeArray<float3>(9, Allocator.Temp);
            var elevations = new NativeArray<short>(9, Allocator.Temp);
            var textures = new NativeArray<int>(9, Allocator.Temp);
            var chasm = new NativeArray<bool>(9, Allocator.Temp);
            var grid = new NativeArray<SquareGridPoint>(36, Allocator.Temp);
            for (var i = 0; i < 9; i++)
            {
                elevations[i] = (short)new[] { 0, 1, 3 }[i % 3];
                textures[i] = 4 * (i % 3 + 1);
                world[i] = new float3(i % 3, elevations[i], i / 3);
            }
            (bool, bool, int) At(int x, int y)
            {
                new ConstructGridJob { gridWidth = 6, worldWidth = 3, grid = grid, worldPositions = world, elevations = elevations, textures = textures, shouldRender = new NativeArray<bool>(9, Allocator.Temp), isChasm = chasm }.Execute();
                return (grid[x + 6 * y].isCliff, grid[x + 6 * y].needsDetails, grid[x + 6 * y].texture1);
            }
            // Edges: 0|1 a step (detailed, the higher tile's texture), 1|3 a cliff (the cliff texture, 2 on).
            Assert.Equal((false, true, 8), At(1, 2));
            Assert.Equal((true, true, 14), At(3, 2));
            // Corners follow the spread of their four tiles; centres and level edges need no detail.
            Assert.Equal((false, true, 8), At(1, 1));
            Assert.Equal((true, true, 14), At(3, 3));
            Assert.Equal((false, false, false), (At(2, 2).Item2, At(2, 3).Item2, At(4, 3).Item2));
            // Next to a chasm the lower tile's texture wins.
            for (var i = 2; i < 9; i += 3) chasm[i] = true;
            Assert.Equal((true, true, 10), At(3, 2));
        }

        [Theory]
        [InlineData(0, 0, 0, 0, 0, -1)] // no road: nothing drawn
        [InlineData(1, 0, 0, 0, 0, 0)]  // mask bits centre 1, east 2, south 4, south-east 8; the cell is mask - 1
        [InlineData(1, 1, 0, 0, 0, 2)]
        [InlineData(0, 0, 1, 1, 0, 11)]
        [InlineData(0, 1, 1, 1, 1, 27)] // the second variant lies 14 cells on
        [InlineData(1, 1, 1, 1, 0, 28)] // a full crossing takes one of four cells from 28
        [InlineData(1, 1, 1, 1, 1, 31)]
        public void RoadScoreIsTheAtlasCellOfTheRoadMask(int center, int east, int south, int southEast, int variant, int score)
        {
            Road.Tile T(int road) => new Road.Tile { road = (byte)road };
            var road = new Road { center = T(center), east = T(east), south = T(south), southEast = T(southEast), randomTwo = variant, randomFour = variant * 3 };
            Assert.Equal(score, road.CalculateScore());
            if (score < 0) return;
            // The atlas is 8 cells by 4; the quad's south-west corner sits at its cell's corner.
            var tiles = new NativeArray<Road>(1, Allocator.Temp);
            tiles[0] = road;
            var mesh = new NativeMesh(6, Allocator.Persistent);
            var output = new NativeArray<int>(2, Allocator.Temp);
            new SquareRoadGeneratorJob { roadTiles = tiles, wantedTileCount = 1, mesh = mesh, output = output }.Execute();
            Assert.Equal((6, 6, score % 8 * 0.125f, score / 8 * 0.25f), (output[0], output[1], mesh.Uv1[0].x, mesh.Uv1[0].y));
            mesh.Dispose();
        }

        [Fact]
        public void SimpleQuadCoversItsSquareAndToMeshTakesTheWantedVertexCount()
        {
            // Four shared corners, six indices: the second triangle covers the v3-v4 half.
            var mesh = new NativeMesh(4, Allocator.Persistent);
            mesh.AddSimpleQuad(new float3(0, 0, 0), new float3(0, 0, 1), new float3(1, 0, 1), new float3(1, 0, 0), Color.black);
            var m = mesh.ToMesh(30, mesh.vertexCount, mesh.triangleCount);
            Assert.Equal(4, m.vertexCount);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, m.triangles);
            mesh.Dispose();
        }
    }
}
