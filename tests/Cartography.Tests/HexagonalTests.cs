/*
 * Renders small hexagonal maps given as text layers through CartographyRenderer and checks the
 * drawn meshes against counts and areas worked out from the same map. Run builds the provider,
 * camera, converter and renderer, forces a full rebuild before the test reads anything, and
 * restores the shared quality setting when disposed. Shared, Tiles and ExpectedTerrain turn the
 * map's hex neighbourhoods into expected triangle counts. TriangleKeys, Area and HexArea compare
 * the actual geometry. Meshes are read back from Graphics.DrawnMeshes and picked out by the
 * generator name their mesh name starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal.Generators.Square;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Cartography.Tests
{
    /// <summary>
    /// Hexagonal maps through CartographyRenderer. Expected counts follow from the map: every tile
    /// lays a plain (6 inner triangles, then each shared bridge of 2 and corner of 1 once) and a
    /// land tile in the map a top of 3 divisions per wedge: flat 5, flat at the area's edge 7,
    /// tall (walls) 15 triangles each. Water: 6 per wet cell, then each strip (2) and corner (1)
    /// of a wet cell once.
    /// </summary>
    public class HexagonalTests
    {
        /// <summary>
        /// Each top has 6 wedges of 3 divisions, so 18 pieces: Flat is 18 × 5 = 90, FlatEdge is 18
        /// × 7 = 126 and Tall is 18 × 15 = 270 triangles.
        /// </summary>
        private const int Flat = 90, FlatEdge = 126, Tall = 270;

        // Columns 0-7 span two chunks; water touches every border.
        private static readonly string[] Map =
        {
            "hexagonal 8 4",
            "elevation", "00000000", "00000110", "00000000", "00000000",
            "water", "......22", "........", "22......", "22......",
        };

        /// <summary>
        /// Owns every object one test renders with; Dispose releases them and resets the static
        /// quality, so each test must wrap it in using.
        /// </summary>
        private sealed class Run : IDisposable
        {
            public readonly MapProvider Provider;
            public readonly CartographyConverter Converter;
            public readonly CartographyRenderer Renderer;
            /// <summary>
            /// Either the same instance as Converter or a second converter over the larger world
            /// map; Dispose compares references so one converter is not disposed twice.
            /// </summary>
            private readonly CartographyConverter _world;
            private readonly Camera _camera;

            /// <summary>A world given as "hexagonal W H" is laid out in chunks around the map.</summary>
            public Run(string[] map, RectInt? areaOfInterest = null, string world = null)
            {
                Provider = new MapProvider(map);
                _camera = Game.CreateMainCamera(Provider);
                Converter = new CartographyConverter(Provider.Type, Provider, Game.ChunkSize);
                if (areaOfInterest.HasValue)
                    Converter.SetAreaOfInterest(areaOfInterest.Value);
                // Without a world string the renderer's world converter is the map converter
                // itself.
                _world = world == null ? Converter : new CartographyConverter(Provider.Type, new MapProvider(world), Game.ChunkSize);
                Renderer = new CartographyRenderer(Game.CreateSettings(TranslatorType.Hexagonal), Provider, Converter, _world);
                Renderer.Update();
                // ForceUpdate takes a completion callback (see the done lambda further down), so
                // RunUntil keeps the renderer running until the forced rebuild has finished and
                // its meshes have been drawn.
                Game.RunUntil(Renderer, Renderer.ForceUpdate);
            }

            /// <summary>
            /// Distinct is needed because the same mesh can appear in several draws, and counting
            /// it twice would double the triangle totals.
            /// </summary>
            public Mesh[] Drawn(string generator) => Graphics.DrawnMeshes.Select(d => d.mesh)
                .Where(m => m.name.StartsWith(generator)).Distinct().ToArray();

            /// <summary>
            /// The triangles array holds three vertex indices per triangle, so its length divided
            /// by 3 is the triangle count.
            /// </summary>
            public int Triangles(string generator) => Drawn(generator).Sum(m => m.triangles.Length / 3);

            public void Dispose()
            {
                Renderer.Dispose();
                Converter.Dispose();
                if (_world != Converter)
                    _world.Dispose();
                UnityEngine.Object.Destroy(_camera.gameObject);
                // Quality is static state that other tests also read, so it is put back to High
                // even when a test switched it to Low.
                CartographyConstants.quality = CartographyQuality.High;
            }
        }

        /// <summary>
        /// Taking d modulo 6 lets callers ask for direction d + 1 when d is 5 and get direction 0.
        /// </summary>
        private static int2 Neighbour(Run run, int2 p, int d) => run.Converter.Translator.GetDiagonalNeighbor(p, d % 6);

        /// <summary>Distinct edges and corners (hex vertices) that touch a tile of the set.</summary>
        private static (int edges, int corners) Shared(Run run, IEnumerable<int2> tiles)
        {
            var edges = new HashSet<string>();
            var corners = new HashSet<string>();
            // Sorting the point strings makes a key independent of which tile produced it: the
            // edge between (1,1) and (2,1) keys to "1,1;2,1" from either side. A tile plus two
            // consecutive neighbours names one hex vertex.
            string Key(params int2[] points) => string.Join(";", points.Select(p => $"{p.x},{p.y}").OrderBy(s => s));
            // Neighbours outside the map are included, so edges and corners on the map border are
            // still counted once each, matching the bridges and corners laid there.
            foreach (var p in tiles)
                for (var d = 0; d < 6; d++)
                {
                    edges.Add(Key(p, Neighbour(run, p, d)));
                    corners.Add(Key(p, Neighbour(run, p, d), Neighbour(run, p, d + 1)));
                }
            return (edges.Count, corners.Count);
        }

        /// <summary>
        /// Row-major order: with width 8, index 10 gives (10 % 8, 10 / 8) = (2, 1).
        /// </summary>
        private static IEnumerable<int2> Tiles(MapProvider provider) =>
            Enumerable.Range(0, provider.Width * provider.Height).Select(i => new int2(i % provider.Width, i / provider.Width));

        private static int ExpectedTerrain(Run run)
        {
            // Terrain = 6 inner triangles per tile, plus 2 per distinct edge and 1 per distinct
            // corner, plus one top for each dry tile. A water tile gets no top.
            var tiles = Tiles(run.Provider).ToArray();
            var (edges, corners) = Shared(run, tiles);
            var water = new Func<int2, bool>(p => run.Provider.Layer("water")[run.Renderer.PointToIndex(p)] > 0);
            // Top choice: Tall when the tile is raised or any neighbour is wet, otherwise FlatEdge
            // when its distance from the area of interest lies within 0.5 of 1, otherwise Flat.
            return tiles.Length * 6 + edges * 2 + corners + tiles.Where(p => !water(p)).Sum(p =>
                run.Provider.Layer("elevation")[run.Renderer.PointToIndex(p)] > 0 || Enumerable.Range(0, 6).Any(d => water(Neighbour(run, p, d))) ? Tall
                : math.abs(run.Converter.GetDistanceFromAreaOfInterest(p) - 1) <= 0.5f ? FlatEdge : Flat);
        }

        /// <summary>Each triangle by its rounded corner positions, in any order.</summary>
        private static List<string> TriangleKeys(IEnumerable<Mesh> meshes) => meshes.SelectMany(m =>
        {
            var v = m.vertices;
            var t = m.triangles;
            // Rounding each corner to three decimals and sorting the three makes two triangles
            // with the same corners equal whatever their winding or chunk.
            return Enumerable.Range(0, t.Length / 3).Select(i => string.Join(";", new[] { v[t[3 * i]], v[t[3 * i + 1]], v[t[3 * i + 2]] }
                .Select(p => $"{p.x:0.000},{p.y:0.000},{p.z:0.000}").OrderBy(s => s)));
        }).ToList();

        /// <summary>
        /// Half the absolute cross product in the XZ plane, so winding does not matter: (0,0),
        /// (1,0), (0,1) gives |1·1 − 0·0| / 2 = 0.5.
        /// </summary>
        private static float Area(Vector3 a, Vector3 b, Vector3 c) => math.abs((b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z)) / 2;

        /// <summary>
        /// Fans from the origin over the six consecutive corners, so the corners must surround a
        /// centre at the origin.
        /// </summary>
        private static float HexArea(Translator translator) => Enumerable.Range(0, 6)
            .Sum(i => Area(Vector3.zero, translator.GetWorldSpaceCorner(i), translator.GetWorldSpaceCorner((i + 1) % 6)));

        [Fact]
        public void TerrainMeshPerChunkFollowsTheMap()
        {
            using var run = new Run(Map);
            var chunks = run.Drawn("HexagonalTerrainGenerator");
            // The eight columns span two chunks, so there is one terrain mesh per chunk.
            Assert.Equal(2, chunks.Length);
            Assert.All(chunks, m => Assert.Equal("Terrain High", Graphics.DrawnMeshes.First(d => d.mesh == m).material.name));
            Assert.Equal(ExpectedTerrain(run), run.Triangles("HexagonalTerrainGenerator"));
            // Vertex count equals three per triangle, so no vertex is shared between triangles.
            Assert.Equal(3 * run.Triangles("HexagonalTerrainGenerator"), chunks.Sum(m => m.vertexCount));
        }

        [Fact]
        public void TheAreaOfInterestsEdgeGetsTheBand()
        {
            // The area covers columns 0 to 2 of the 8 × 4 map, so tiles just past it fall into the
            // FlatEdge band.
            using var run = new Run(Map, new RectInt(0, 0, 3, 4));
            Assert.Equal(ExpectedTerrain(run), run.Triangles("HexagonalTerrainGenerator"));
            // Guards that the FlatEdge branch of ExpectedTerrain is actually used by this map.
            Assert.Contains(Tiles(run.Provider), p => math.abs(run.Converter.GetDistanceFromAreaOfInterest(p) - 1) <= 0.5f);
        }

        [Fact]
        public void WaterMeshHasWaterTilesAndTheirShoreBandOnly()
        {
            using var run = new Run(Map);
            var wet = Tiles(run.Provider).Where(p => run.Provider.Layer("water")[run.Renderer.PointToIndex(p)] > 0).ToArray();
            var (edges, corners) = Shared(run, wet);
            // The same count as the plain, limited to wet tiles and with no tops.
            Assert.Equal(wet.Length * 6 + edges * 2 + corners, run.Triangles("HexagonalWaterGenerator"));
            // Every water triangle lies on a wet tile or on the band into its neighbours.
            foreach (var m in run.Drawn("HexagonalWaterGenerator"))
                for (var i = 0; i < m.triangles.Length; i += 3)
                {
                    var centre = (m.vertices[m.triangles[i]] + m.vertices[m.triangles[i + 1]] + m.vertices[m.triangles[i + 2]]) / 3;
                    var point = run.Converter.WorldToPoint(centre);
                    // Each triangle's centroid is mapped back to a tile, which must be a wet tile
                    // or one step from one.
                    Assert.True(wet.Any(w => run.Converter.Distance(w, point) <= 1), $"water at {point}");
                }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("hexagonal 12 7")]
        public void NoTriangleIsDrawnTwiceAtTheMapBorderOrBetweenChunks(string world)
        {
            // In a larger world the tiles past the map's east and north edge are chunk tiles too.
            using var run = new Run(Map, world: world);
            foreach (var generator in new[] { "HexagonalTerrainGenerator", "HexagonalWaterGenerator" })
            {
                // Two keys are equal only when two triangles share all three rounded corners,
                // which is what a double draw at a chunk seam or map border would produce.
                var keys = TriangleKeys(run.Drawn(generator));
                Assert.Equal(keys.Count, keys.Distinct().Count());
            }
        }

        [Fact]
        public void TheFlatPlainCoversExactlyOneHexPerTile()
        {
            using var run = new Run(new[] { "hexagonal 4 3", "elevation", "0000", "0000", "0000" });
            var hex = HexArea(run.Converter.Translator);
            // Plain vertices sink below the flat tops; every top triangle keeps a vertex near 0.
            Vector3 At(Mesh m, int i) => (Vector3)run.Converter.RemoveLean(m.vertices[m.triangles[i]]);
            var plain = run.Drawn("HexagonalTerrainGenerator").Sum(m => Enumerable.Range(0, m.triangles.Length / 3)
                .Select(i => new[] { At(m, 3 * i), At(m, 3 * i + 1), At(m, 3 * i + 2) })
                .Where(t => t.All(v => v.y < -0.03f)).Sum(t => Area(t[0], t[1], t[2])));
            // Inner hexagon 0.04, bridge 0.32 / 3 and corner 0.32 of a hex: each tile's share is one hex.
            var (edges, cornerCount) = Shared(run, Tiles(run.Provider));
            // Per tile the shares add to one hex: an inner tile has 0.04, plus 6 edges shared by 2
            // tiles (6 × 0.32 / 3 / 2 = 0.32), plus 6 corners shared by 3 (6 × 0.32 / 3 = 0.64),
            // which is 1.0. The check is to two decimals.
            Assert.Equal(12 * 0.04f + edges * 0.32f / 3 + cornerCount * 0.32f, plain / hex, 2);
        }

        [Fact]
        public void RaisedTileGetsWallsAndRebuildsSeeTheNewHeight()
        {
            using var run = new Run(new[] { "hexagonal 4 3", "elevation", "0000", "0000", "0000" });
            // Baseline for the all-flat 4 × 3 map, where every tile has a Flat top.
            var flat = run.Triangles("HexagonalTerrainGenerator");
            var point = new int2(1, 1);
            float Top(Mesh m) => m.vertices.Max(v => v.y);
            foreach (var elevation in new byte[] { 1, 3 })
            {
                run.Provider.SetElevation(point, elevation);
                // The edited point is queued for update, then its rebuild is forced and waited
                // for.
                run.Renderer.Update(point);
                Game.RunUntil(run.Renderer, done => run.Renderer.ForceUpdate(point, 1, done));
                // The 4 × 3 map fits one chunk, so exactly one terrain mesh is expected.
                var mesh = run.Drawn("HexagonalTerrainGenerator").Single();
                // Flat top (90) becomes walls (270); the wall count does not depend on the height.
                Assert.Equal(flat + Tall - Flat, mesh.triangles.Length / 3);
                // The highest vertex is the raised top, at elevation times ElevationStep: first 1
                // step, then 3.
                Assert.Equal(elevation * run.Converter.ElevationStep, Top(mesh), 2);
            }
        }

        [Fact]
        public void LowQualitySwapsTheHexagonalMaterialsAndKeepsTheMeshes()
        {
            using var run = new Run(Map);
            var high = run.Triangles("HexagonalTerrainGenerator");
            CartographyConstants.quality = CartographyQuality.Low;
            // Only the rebuild is forced; the quality change alone is expected to swap the
            // materials.
            Game.RunUntil(run.Renderer, run.Renderer.ForceUpdate);
            var low = Graphics.DrawnMeshes.Where(d => d.mesh.name.StartsWith("Hexagonal")).ToArray();
            // Four hexagonal draws are expected after the switch, each with a material whose name
            // ends in " Low".
            Assert.Equal(4, low.Length);
            Assert.All(low, d => Assert.EndsWith(" Low", d.material.name));
            // Quality changes only the materials, not the triangle counts.
            Assert.Equal(high, run.Triangles("HexagonalTerrainGenerator"));
        }

        [Fact]
        public void SimpleTileMeshIsAFanOfCornerCountTriangles()
        {
            var provider = new MapProvider("hexagonal 3 3");
            using var converter = new CartographyConverter(provider.Type, provider, Game.ChunkSize);
            using var generator = new SimpleTileMeshGenerator(converter);
            generator.Add(new int2(0, 0));
            generator.Add(new int2(1, 1));
            var mesh = generator.Generate();
            // The generator is used directly, without a renderer: each added tile becomes a fan of
            // cornerCount triangles.
            Assert.Equal(2 * converter.Translator.cornerCount, mesh.triangles.Length / 3);
            var hex = HexArea(converter.Translator);
            var v = mesh.vertices;
            var t = mesh.triangles;
            // Two fans together must cover exactly two hexes of area, to three decimals.
            Assert.Equal(2 * hex, Enumerable.Range(0, t.Length / 3).Sum(i => Area(v[t[3 * i]], v[t[3 * i + 1]], v[t[3 * i + 2]])), 3);
            // Index 18 is the first vertex of triangle 6, the first triangle of the second tile
            // when cornerCount is 6, and it lies at that tile's centre, so each fan starts from
            // its centre.
            Assert.Equal((Vector3)converter.PointToWorld(new int2(1, 1)), v[t[6 * 3]]);
        }
    }
}
