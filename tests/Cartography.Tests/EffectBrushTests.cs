/*
 * Exercises chunk brushes and world brushes end to end. Each test builds a World from a text map,
 * registers brush assets on the MapProvider under statistic keys such as "effect:1" or
 * "permanent", lets the renderer load its chunks, then reads the results back from what the
 * brushes left behind. ProbeBrush records each draw with its chunk and filtered tile count.
 * Particle clones are found as children of containers named after their chunk, mesh emitters are
 * mapped back to tiles through their triangle centres, and fog is read from the quads of drawn
 * meshes. World.Dispose resets the host and the static quality between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal;
using Fennelia.Cartography.Internal.ChunkBrushes;
using Fennelia.Cartography.Internal.WorldBrushes;
using Fennelia.Cartography.Rendering;
using Packages.Cartography.Fog;
using Packages.Cartography.Utilities;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static Example.Game;

namespace Cartography.Tests
{
    /// <summary>
    /// Map rows are read with the last row at y 0, so ".11......" is y 2 and ".......3." is y 3;
    /// every expected tile list in this class follows that layout.
    /// </summary>
    public class EffectBrushTests
    {
        // 9x6 flat: chunks (0,0) 6 wide and (6,0) 3 wide. Effect 1 on (1,2),(2,2); effect 3 on (1,1),(2,1),(7,3).
        private static readonly string[] Map =
        {
            "square 9 6", "effect", ".........", ".........", ".......3.", ".11......", ".33......", ".........",
        };

        /// <summary>A renderer with chunk brushes on, joined as the example joins it; Dispose leaves no state behind.</summary>
        private sealed class World : IDisposable
        {
            public readonly CartographyConverter Converter;
            public readonly CartographyRenderer Renderer;
            /// <summary>
            /// Set by Close so that Dispose does not dispose the renderer a second time.
            /// </summary>
            private bool _closed;

            /// <summary>
            /// Brushes are registered through the callback before the renderer is constructed; load
            /// false leaves the chunks unbuilt, so a test can set an area of interest or watch the
            /// first Update before chunks exist.
            /// </summary>
            public World(string[] map, Action<MapProvider> brushes, bool worldBrushes = false, bool load = true)
            {
                // quality is static and shared by every test, so it is forced to High here and set
                // back in Dispose.
                CartographyConstants.quality = CartographyQuality.High;
                var provider = new MapProvider(map);
                brushes(provider);
                var settings = Game.CreateSettings();
                settings.ChunkBrush.Enabled = true;
                settings.WorldBrush.Enabled = worldBrushes;
                Game.CreateMainCamera(provider);
                Converter = new CartographyConverter(provider.Type, provider, Game.ChunkSize);
                // The same converter fills both converter parameters of the renderer.
                Renderer = new CartographyRenderer(settings, provider, Converter, Converter);
                if (load) Load();
            }

            /// <summary>
            /// One Update, then Game.RunUntil driven by ForceUpdate builds the chunks; calling Load
            /// again rebuilds them, which the first test uses to see the old container destroyed
            /// and replaced.
            /// </summary>
            public void Load() { Renderer.Update(); Game.RunUntil(Renderer, Renderer.ForceUpdate); }
            public void Close() { Renderer.Dispose(); _closed = true; }

            /// <summary>
            /// Disposes the renderer only if Close has not, then the converter it was built on, and
            /// puts the static quality back so the next test starts from High.
            /// </summary>
            public void Dispose()
            {
                if (!_closed) Renderer.Dispose();
                Converter.Dispose();
                StandInHost.Reset();
                CartographyConstants.quality = CartographyQuality.High;
            }
        }

        /// <summary>Counts Initialize and Dispose; records per draw the chunk and how many of its tiles the filter passes.</summary>
        public class ProbeBrush : ChunkBrush, IFogChunkBrush
        {
            /// <summary>
            /// Tests compare these counts across Load, ReinitializeBrushes and Close to tell
            /// initialization and disposal apart from drawing.
            /// </summary>
            public int Initialized, Disposed;
            public readonly List<(int2 chunk, int tiles)> Draws = new();
            public override void Initialize() => Initialized++;
            public override void Dispose() => Disposed++;

            public MeshContainer Draw(TileChunk chunk, Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter)
            {
                // Walks the chunk rectangle row by row: index i is offset (i % width, i / width)
                // from chunk.Point, so in the 3x6 chunk at (6,0) index 4 is tile (7,1); each tile
                // is fetched from the renderer and counted when the filter accepts it.
                Draws.Add((chunk.Point, Enumerable.Range(0, chunk.Size.x * chunk.Size.y).Count(i => method(map.GetTile(chunk.Point + new int2(i % chunk.Size.x, i / chunk.Size.x))))));
                // An empty container lets the probe count without drawing anything.
                return new MeshContainer();
            }
        }

        /// <summary>An asset as Unity loads it: created, then its serialized fields set.</summary>
        private static T Asset<T>(params (string field, object value)[] fields) where T : ScriptableObject
        {
            // Each (field, value) pair goes through Set by field name, in the order given, once
            // the instance exists.
            var asset = ScriptableObject.CreateInstance<T>();
            foreach (var (field, value) in fields) Set(asset, field, value);
            return asset;
        }

        /// <summary>A prefab system (10 particles, 2 a second per tile), optionally with a child and the two components.</summary>
        private static ParticleSystem Prefab(bool components = false)
        {
            // The cap of 10 and rate of 2 are per-tile figures: tests expect a clone over n tiles
            // to have 10n max particles and a rate of 2n.
            var system = StandInHost.CreatePrefab("Effect").AddComponent<ParticleSystem>();
            var main = system.main;
            main.maxParticles = 10;
            main.startSpeed = 0.2f;
            var emission = system.emission;
            emission.rateOverTime = 2f;
            if (!components) return system;
            // The child system lets the last test check that the child plays with the parent's
            // seed.
            new GameObject("Child").AddComponent<ParticleSystem>().transform.SetParent(system.transform);
            system.gameObject.AddComponent<ParticleRandomSeedSync>();
            // Randomness (0.5, 0.2, 0.5) bounds the shape's movement per axis, and the modifier of
            // 0.5 halves the scaled cap, so two tiles give 10 rather than 20.
            Set(system.gameObject.AddComponent<ParticlePositionRandomizer>(), "_randomness", new Vector3(0.5f, 0.2f, 0.5f));
            Set(system.GetComponent<ParticlePositionRandomizer>(), "_maxParticleModifier", 0.5f);
            return system;
        }

        /// <summary>
        /// Exact name match over every object the host holds; several objects can share a name,
        /// hence the array.
        /// </summary>
        private static GameObject[] Named(string name) => StandInHost.GameObjects.Where(g => g.name == name).ToArray();

        /// <summary>
        /// Every direct child of each matching container, with its ParticleSystem, gives one entry
        /// per clone created under that chunk's container.
        /// </summary>
        private static ParticleSystem[] Clones(string container) =>
            Named(container).SelectMany(c => Enumerable.Range(0, c.transform.childCount).Select(i => c.transform.GetChild(i).GetComponent<ParticleSystem>())).ToArray();

        /// <summary>The tiles a mesh emitter covers, read back from its triangles' centres.</summary>
        private static int2[] EmitterTiles(ICartographyConverter converter, ParticleSystem system)
        {
            // Every triangle's centroid is converted to a tile, so a tile built from several
            // triangles appears once after Distinct; sorting by y then x matches Tiles, so the two
            // arrays compare as sequences.
            var v = system.shape.mesh.vertices;
            var t = system.shape.mesh.triangles;
            return Enumerable.Range(0, t.Length / 3).Select(i => converter.WorldToPoint((v[t[i * 3]] + v[t[i * 3 + 1]] + v[t[i * 3 + 2]]) / 3f))
                .Distinct().OrderBy(p => p.y).ThenBy(p => p.x).ToArray();
        }

        /// <summary>
        /// Sorted by y then x, the same order EmitterTiles returns.
        /// </summary>
        private static int2[] Tiles(params (int x, int y)[] tiles) => tiles.Select(t => new int2(t.x, t.y)).OrderBy(p => p.y).ThenBy(p => p.x).ToArray();

        /// <summary>Each fog quad of the drawn fog meshes as (first tile, last tile, depth).</summary>
        private static (int2 from, int2 to, float depth)[] FogSegments(ICartographyConverter converter, out int meshes)
        {
            // Distinct drops repeated draws of one mesh, so meshes counts fog meshes, not draw
            // calls.
            var fog = Graphics.DrawnMeshes.Select(d => d.mesh).Where(m => m.name.StartsWith("Tiled Brush")).Distinct().ToArray();
            meshes = fog.Length;
            // Each quad is two triangles, six indices, taken in order from the index buffer.
            return fog.SelectMany(m => Enumerable.Range(0, m.triangles.Length / 6).Select(q =>
            {
                var quad = Enumerable.Range(q * 6, 6).Select(i => m.vertices[m.triangles[i]]).ToArray();
                // y comes from a single vertex because a fog quad is level; depth is the quad's
                // extent along z.
                float y = quad[0].y, z = quad.Average(p => p.z), minX = quad.Min(p => p.x), maxX = quad.Max(p => p.x);
                // Each x end moves half a unit inward before conversion so the sample falls inside
                // the first and last tile instead of on an edge; a quad from x 2 to 5 samples 2.5
                // and 4.5.
                return (converter.WorldToPoint(new float3(minX + 0.5f, y, z)), converter.WorldToPoint(new float3(maxX - 0.5f, y, z)), quad.Max(p => p.z) - quad.Min(p => p.z));
            })).ToArray();
        }

        private static NoiseSettings Noise()
        {
            // The fog brush and the fog test's own NoiseGenerator both take these settings, so the
            // test can predict which tiles pass the threshold.
            var noise = new NoiseSettings();
            foreach (var (f, v) in new (string, object)[] { ("_resolution", 16), ("_globalScale", 1f), ("_globalStrength", 1f), ("_noise1", new NoiseLayerSettings { Scale = 4f, Strength = 1f }) })
                Set(noise, f, v);
            return noise;
        }

        /// <summary>One fog layer on the ground, no padding.</summary>
        private static FogChunkBrush Fog(bool noise = false, float threshold = 0f)
        {
            // One instance and a unit texture scale give a single flat fog layer, whose quads
            // FogSegments reads.
            var settings = ScriptableObject.CreateInstance<FogSettings>();
            settings.instanceCount = 1;
            settings.textureScale = new float2(1f, 1f);
            return Asset<FogChunkBrush>(("_material", new Material(Shader.Find("Fog"))), ("_settings", settings), ("_useNoise", noise),
                ("_noiseSettings", Noise()), ("_noiseThreshold", threshold));
        }

        [Fact]
        public void ChunkBrushGeneratorDrawsChosenBrushesInitializesOnceAndReplacesContainers()
        {
            // effect:1 lies only in chunk (0,0), effect:4 nowhere, and permanent everywhere, so
            // the three probes cover drawing, skipping and always-on brushes.
            var effect = Asset<ProbeBrush>();
            var unused = Asset<ProbeBrush>();
            var permanent = Asset<ProbeBrush>();
            var particles = Asset<ParticleEffectChunkBrush>(("Prefab", Prefab()));
            using var world = new World(Map, p =>
            {
                p.ChunkBrushes["effect:1"] = new ChunkBrush[] { effect, particles };
                p.ChunkBrushes["effect:4"] = new ChunkBrush[] { unused };
                p.ChunkBrushes["permanent"] = new ChunkBrush[] { permanent };
            });

            // Distinct collapses repeated identical draws; 2 counts the effect 1 tiles (1,2) and
            // (2,2).
            Assert.Equal(new[] { (new int2(0, 0), 2) }, effect.Draws.Distinct());
            // 36 is every tile of the 6x6 chunk and 18 every tile of the 3x6 one: a permanent
            // brush's filter accepts all tiles.
            Assert.Equal(new[] { (new int2(0, 0), 36), (new int2(6, 0), 18) }, permanent.Draws.Distinct().OrderBy(d => d.chunk.x));
            // A drawn brush is initialized once however many draws it gets; a brush whose key
            // never occurs is neither initialized nor drawn.
            Assert.Equal((1, 1, 0, 0), (effect.Initialized, permanent.Initialized, unused.Initialized, unused.Draws.Count));
            // Only the particle brush creates a container, and only for chunk (0,0), where effect
            // 1 lies.
            var container = Assert.Single(Named("ChunkBrush Chunk int2(0, 0)"));
            Assert.Single(Clones("ChunkBrush Chunk int2(0, 0)"));
            Assert.Empty(Named("ChunkBrush Chunk int2(6, 0)"));

            // Reloading destroys the old container, which Unity's null equality then reports, and
            // leaves exactly one new clone without initializing the brushes again.
            world.Load();
            Assert.True(container == null);
            Assert.Single(Clones("ChunkBrush Chunk int2(0, 0)"));
            Assert.Equal(1, effect.Initialized);

            // ReinitializeBrushes disposes the brushes, and the next Load initializes them again.
            world.Renderer.ReinitializeBrushes();
            Assert.Equal(1, effect.Disposed);
            world.Load();
            Assert.Equal(2, effect.Initialized);

            // Close disposes each brush a second time and removes the generator object and the
            // chunk containers.
            world.Close();
            Assert.Equal((2, 2), (effect.Disposed, permanent.Disposed));
            Assert.Empty(Named("ChunkBrush Generator"));
            Assert.Empty(Named("ChunkBrush Chunk int2(0, 0)"));
        }

        [Fact]
        public void StatisticsDecideWhichBrushesDrawInWhichChunks()
        {
            // Type 2 in the east and on water (0,0); theme 1 on (7,5) of type 0; custom type (3,3); decoration (8,0); standalone (4,4).
            string[] map =
            {
                "square 9 6", "type", "111111202", "111111222", "111111222", "111111222", "111111222", "211111222",
                "water", ".........", ".........", ".........", ".........", ".........", "1........",
                "theme", ".......1.", ".........", ".........", ".........", ".........", ".........",
                "customtype", ".........", ".........", "...1.....", ".........", ".........", ".........",
                "decoration", ".........", ".........", ".........", ".........", ".........", "........3",
                "standalonedecoration", ".........", "....2....", ".........", ".........", ".........", ".........",
            };
            // One probe per key keeps each layer's draws apart.
            var keys = new[] { "type:1", "type:2", "theme:1", "customtype:1", "decoration:3", "standalonedecoration:2" };
            var probes = keys.ToDictionary(k => k, _ => Asset<ProbeBrush>());
            using var world = new World(map, p => { foreach (var k in keys) p.ChunkBrushes[k] = new ChunkBrush[] { probes[k] }; });

            (int2, int)[] Draws(string key) => probes[key].Draws.Distinct().ToArray();
            // Of the 35 cells typed 1 in chunk (0,0), only the custom-type tile (3,3) is left out,
            // giving 34.
            Assert.Equal(new[] { (new int2(0, 0), 34) }, Draws("type:1"));
            // 18 cells of chunk (6,0) less (7,5) of type 0 give 17; the type 2 tile under water at
            // (0,0) gives chunk (0,0) no type:2 draw.
            Assert.Equal(new[] { (new int2(6, 0), 17) }, Draws("type:2"));
            // Theme, custom type and both decoration layers each match one tile, so each draws
            // once, with a count of 1, in the chunk holding it.
            Assert.Equal(new[] { (new int2(6, 0), 1) }, Draws("theme:1"));
            Assert.Equal(new[] { (new int2(0, 0), 1) }, Draws("customtype:1"));
            Assert.Equal(new[] { (new int2(6, 0), 1) }, Draws("decoration:3"));
            Assert.Equal(new[] { (new int2(0, 0), 1) }, Draws("standalonedecoration:2"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FogChunkBrushCoversMatchingTilesButThoseTheNoiseHides(bool noise)
        {
            string[] map = { "square 9 6", "effect", ".........", "111111111", "111111111", "111111111", "111111111", "........." };
            // The 36 effect tiles, x 0 to 8 over y 1 to 4.
            var all = Enumerable.Range(0, 36).Select(i => new int2(i % 9, 1 + i / 9)).ToArray();
            // Sampled with the same settings the fog brush gets; the test compares the x component
            // with the threshold.
            var sampler = new Fennelia.Cartography.Internal.Utilities.NoiseGenerator(Noise());
            var samples = all.ToDictionary(p => p, p => sampler.Sample(new Vector2(p.x, p.y)).x);
            // With noise on, the threshold is the 19th smallest of 36 samples, so about half the
            // tiles reach it; with noise off it stays 0 and is not used.
            var threshold = noise ? samples.Values.OrderBy(s => s).ElementAt(18) : 0f;
            using var world = new World(map, p => p.ChunkBrushes["effect:1"] = new ChunkBrush[] { Fog(noise, threshold) });

            var segments = FogSegments(world.Converter, out var meshes);
            // Expands each segment into every tile from its first to its last x on its row.
            var covered = segments.SelectMany(s => Enumerable.Range(s.from.x, s.to.x - s.from.x + 1).Select(x => new int2(x, s.from.y))).ToArray();
            var expected = all.Where(p => !noise || samples[p] >= threshold).ToArray();
            // Two meshes, one per chunk, since the effect tiles span both.
            Assert.Equal(2, meshes);
            Assert.Equal(expected.OrderBy(p => p.y).ThenBy(p => p.x), covered.OrderBy(p => p.y).ThenBy(p => p.x));
            Assert.All(segments, s => Assert.Equal(1f, s.depth, 3));
            // Keeps the covered count near the 18 that the median threshold aims at.
            if (noise) Assert.InRange(expected.Length, 10, 26);
        }

        [Fact]
        public void FogSegmentsSplitWhereTheHeightChangesAndAfterThreeTiles()
        {
            // Row 1 heights 1 1 2 2 2 2 | 2 1 1, the last under water (2 steps lower); (0,0) above (0,1) must not change the depth.
            string[] map =
            {
                "square 9 6", "elevation", "111111111", "111111111", "111111111", "111111111", "112222211", "311111111",
                "water", ".........", ".........", ".........", ".........", "........1", ".........",
                "effect", ".........", ".........", ".........", ".........", "111111111", ".........",
            };
            using var world = new World(map, p => p.ChunkBrushes["effect:1"] = new ChunkBrush[] { Fog() });

            var segments = FogSegments(world.Converter, out _);
            // Row 1 trace: heights 1 1 give (0,1); the height-2 run from x 2 splits into (2,4)
            // after three tiles and (5,5) at the chunk edge; (6,6) is the height-2 tile of chunk
            // (6,0); height 1 at x 7 and the water-lowered x 8 differ, so each stands alone.
            Assert.Equal(new[] { (0, 1), (2, 4), (5, 5), (6, 6), (7, 7), (8, 8) }, segments.Select(s => (s.from.x, s.to.x)).OrderBy(s => s));
            Assert.All(segments, s => Assert.Equal((1, 1, 1f), (s.from.y, s.to.y, (float)Math.Round(s.depth, 3))));
        }

        [Fact]
        public void ParticleChunkBrushesClonePrefabPerChunkOverTheirTiles()
        {
            // The offset lifts the firefly emitter to y 1, which later tells its clone apart from
            // the haze clone at y 0.
            var fireflies = Asset<ParticleEffectChunkBrush>(("Prefab", Prefab()), ("Offset", new Vector3(0f, 1f, 0f)));
            var haze = Asset<BackgroundParticleEffectChunkBrush>(("Prefab", Prefab()), ("DistanceFromPlayableArea", -2), ("Thickness", 1));
            using var world = new World(Map, p =>
            {
                p.ChunkBrushes["effect:3"] = new ChunkBrush[] { fireflies };
                p.ChunkBrushes["theme:0"] = new ChunkBrush[] { haze };
            });
            // One simulated second lets the clones emit, so their particles can be checked.
            Game.RunFrames(world.Renderer, 1f);

            // Fireflies cover each chunk's effect 3 tiles; haze covers the top two rows, y 4 and
            // 5: 12 tiles in the 6-wide chunk and 6 in the 3-wide one.
            foreach (var (chunk, isHaze, tiles) in new[]
            {
                (0, false, Tiles((1, 1), (2, 1))), (1, false, Tiles((7, 3))),
                (0, true, Enumerable.Range(0, 12).Select(i => new int2(i % 6, 4 + i / 6)).ToArray()),
                (1, true, Enumerable.Range(0, 6).Select(i => new int2(6 + i % 3, 4 + i / 3)).ToArray()),
            })
            {
                // chunk * 6 turns chunk index 0 or 1 into the container's x origin, 0 or 6.
                var clone = Clones($"ChunkBrush Chunk int2({chunk * 6}, 0)").Single(c => c.shape.position.y == (isHaze ? 0f : 1f));
                Assert.Equal(tiles, EmitterTiles(world.Converter, clone));
                // Cap and rate scale per tile: two firefly tiles in chunk 0 give 20 and 4, and
                // twelve haze tiles give 120 and 24.
                Assert.Equal((10 * tiles.Length, 2f * tiles.Length), (clone.main.maxParticles, clone.emission.rateOverTimeMultiplier));
                // The seed is the chunk's GetRandomSeed value read as uint, with auto seeding off
                // so the same pattern replays each time.
                Assert.Equal((unchecked((uint)CartographyRenderer.GetRandomSeed(chunk, 0)), false, true), (clone.randomSeed, clone.useAutoRandomSeed, clone.isPlaying));
                var particles = new ParticleSystem.Particle[clone.particleCount];
                clone.GetParticles(particles);
                Assert.NotEmpty(particles);
                // y is dropped, so only a particle's ground position decides its tile, which must
                // be one the clone covers.
                Assert.All(particles, p => Assert.Contains(world.Converter.WorldToPoint(new float3(p.position.x, 0f, p.position.z)), tiles));
            }
        }

        [Fact]
        public void DistanceBandsKeepTilesAtThoseDistancesFromAreaOfInterest()
        {
            var band = new Vector2(1f, 2f);
            using var world = new World(Map, p =>
            {
                p.ChunkBrushes["permanent"] = new ChunkBrush[] { Asset<ParticleEffectChunkBrush>(("Prefab", Prefab()), ("DistanceFromPlayableArea", band)) };
                p.WorldBrushes["permanent"] = new WorldBrush[] { Asset<ParticleEffectWorldBrush>(("Prefab", Prefab()), ("DistanceFromPlayableArea", band)) };
            }, worldBrushes: true, load: false);
            // The area of interest is columns 0 to 2 over all rows, set before Load so the first
            // build already uses it.
            world.Converter.SetAreaOfInterest(new RectInt(0, 0, 3, 6));
            world.Load();
            // An extra Update lets the world brush draw from the statistics of the loaded chunks.
            world.Renderer.Update();

            // Columns 3 and 4, one and two tiles from the area's edge at x 2, over six rows give
            // 12 tiles; x 5 is three away, so chunk (6,0) gets nothing.
            var tiles = Enumerable.Range(0, 12).Select(i => new int2(3 + i % 2, i / 2)).ToArray();
            Assert.Equal(tiles, EmitterTiles(world.Converter, Assert.Single(Clones("ChunkBrush Chunk int2(0, 0)"))));
            Assert.Empty(Named("ChunkBrush Chunk int2(6, 0)"));
            Assert.Equal(tiles, EmitterTiles(world.Converter, Assert.Single(Clones("WorldBrush"))));
        }

        [Fact]
        public void WorldBrushGeneratorDrawsBothWorldBrushesOnEachUpdate()
        {
            var motes = Asset<ParticleEffectWorldBrush>(("Prefab", Prefab()), ("Offset", new Vector3(0f, 1f, 0f)));
            var rain = Asset<ParticleEffectWorldBrushBox>(("Prefab", Prefab()), ("Offset", new Vector3(0f, 3f, 0f)), ("CountMultiplier", 0.5f), ("RateMultiplier", 2f));
            using var world = new World(Map, p =>
            {
                p.WorldBrushes["effect:3"] = new WorldBrush[] { motes };
                p.WorldBrushes["permanent"] = new WorldBrush[] { rain };
            }, worldBrushes: true, load: false);

            // The first Update comes before any chunk is built: empty statistics draw only the permanent brush.
            world.Renderer.Update();
            Assert.Single(Clones("WorldBrush"));
            // Building the chunks and then two Updates give the world generator statistics that
            // include effect 3.
            Game.RunUntil(world.Renderer, world.Renderer.ForceUpdate);
            world.Renderer.Update();
            world.Renderer.Update();

            var clones = Clones("WorldBrush");
            Assert.Equal(2, clones.Length);
            // The mesh-shaped clone is the motes brush; the box-shaped one is the rain brush.
            var effect = clones.Single(c => c.shape.shapeType == ParticleSystemShapeType.Mesh);
            Assert.Equal(Tiles((1, 1), (2, 1), (7, 3)), EmitterTiles(world.Converter, effect));
            // 30 is 10 per tile over the three effect 3 tiles, and this clone's seed stays 0.
            Assert.Equal((30, 0u, new Vector3(0f, 1f, 0f)), (effect.main.maxParticles, effect.randomSeed, effect.shape.position));
            var box = clones.Single(c => c.shape.shapeType == ParticleSystemShapeType.Box);
            // The box is centred on the 9x6 map at (4.5, 0, 3) and scaled to its full extent, 0.1
            // high.
            Assert.Equal((new Vector3(4.5f, 0f, 3f), new Vector3(9f, 0.1f, 6f)), (box.transform.position, box.shape.scale));
            // 270 = 10 x 54 tiles x CountMultiplier 0.5, and 108 = 2 x 54 x 0.5 x RateMultiplier
            // 2.
            Assert.Equal((270, 108f, true), (box.main.maxParticles, box.emission.rateOverTimeMultiplier, box.isPlaying));
        }

        [Fact]
        public void PrefabComponentsSyncSeedReplayAndMoveShapeAsFramesAdvance()
        {
            using var world = new World(Map, p => p.ChunkBrushes["effect:3"] = new ChunkBrush[]
            {
                Asset<ParticleEffectChunkBrush>(("Prefab", Prefab(components: true)), ("Offset", new Vector3(0f, 1f, 0f)))
            });
            var clone = Assert.Single(Clones("ChunkBrush Chunk int2(0, 0)"));
            var child = clone.transform.GetChild(0).GetComponent<ParticleSystem>();

            // Start has run: systems stopped and cleared, the cap scaled (10 per tile, 2 tiles, times 0.5).
            Assert.Equal((false, false, 0, 10), (clone.isPlaying, child.isPlaying, clone.particleCount, clone.main.maxParticles));
            // After 0.2 s both systems play, and the child carries the parent's seed.
            Game.RunFrames(world.Renderer, 0.2f);
            Assert.Equal((true, true, clone.randomSeed), (clone.isPlaying, child.isPlaying, child.randomSeed));
            // Unlike the plain clones in the particle test, this clone's seed is not its chunk
            // seed.
            Assert.NotEqual(unchecked((uint)CartographyRenderer.GetRandomSeed(0, 0)), clone.randomSeed);

            // One shape position is sampled per 1/60 s frame over one second.
            var positions = Enumerable.Range(0, 60).Select(_ => { Game.RunFrames(world.Renderer, 1f / 60f); return clone.shape.position; }).ToList();
            // Between 6 and 11 distinct values means the shape moves on some frames, not on every
            // one.
            Assert.InRange(positions.Distinct().Count(), 6, 11);
            // x and z stay within the 0.5 randomness, and y stays between the offset of 1 and 1
            // plus the 0.2 randomness.
            Assert.All(positions, p => Assert.True(Math.Abs(p.x) <= 0.5f && p.y >= 1f && p.y <= 1.2f && Math.Abs(p.z) <= 0.5f));
            Assert.True(clone.particleCount > 0);
        }
    }
}
