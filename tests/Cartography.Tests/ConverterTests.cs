/*
 * Exercises CartographyConverter on 4x4 square and hexagonal maps built from text layers, along
 * with the hex-axial, square-neighbour and RectInt helper extensions. Each theory builds its own
 * converter through Map and Converter and changes lean, elevation step, seed or area of interest
 * only on that instance. It then checks that grid points and world positions convert both ways,
 * and covers neighbour order, circles, lines, raycasts, bounds, shared-elevation restrictions, and
 * reload, copy and dispose.
 */
using System;
using System.Linq;
using Example;
using Fennelia.Cartography;
using Fennelia.Cartography.Converter;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Cartography.Tests
{
    public class ConverterTests
    {
        // (1,2) is 2 high, (2,3) 1 high, (3,3) 4 high lowered by water 2 (-3) and raised by bridge 1 (+1).
        private static MapProvider Map(string type, string elevation = "..14") => new(type + " 4 4",
            "elevation", elevation, ".2..", "....", "....",
            "water", "...2", "....", "....", "....",
            "bridge", "...1", "....", "....", "....");

        /// <summary>
        /// The provider supplies both the grid type and the layers, so a caller that needs the same
        /// provider afterwards, for example to fire OnReload, passes its own map in.
        /// </summary>
        private static CartographyConverter Converter(string type, MapProvider map = null)
        {
            // A supplied map is kept as given; only a null argument builds the default layers.
            map ??= Map(type);
            return new CartographyConverter(map.Type, map);
        }

        /// <summary>
        /// Float round trips are not exact, so positions are compared by Euclidean distance against
        /// a tolerance, 1e-4 by default.
        /// </summary>
        private static bool Near(float3 a, float3 b, float e = 1e-4f) => math.distance(a, b) < e;

        /// <summary>
        /// Row-major tile list: index i gives (i % 4, i / 4), so 5 is (1,1) and 14 is (2,3).
        /// </summary>
        private static int2[] Tiles => Enumerable.Range(0, 16).Select(i => new int2(i % 4, i / 4)).ToArray();

        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void PointToWorldAndBackOnEveryTileLeanedOrNot(string type)
        {
            using var c = Converter(type);
            // The first row string of each layer is the highest y, so "..14" sets row 3 and ".2.."
            // sets row 2.
            Assert.Equal(new[] { 0, 2, 1, 2 }, new[] { c.GetElevationAt(int2.zero), c.GetElevationAt(new(1, 2)), c.GetElevationAt(new(2, 3)), c.GetElevationAt(new(3, 3)) });
            // Lean is on and off at step 0.5, then on at step 1, so the lean shift can be seen
            // scaling with the step.
            foreach (var (lean, step) in new[] { (true, 0.5f), (false, 0.5f), (true, 1f) })
            {
                c.EnableLean = lean;
                c.ElevationStep = step;
                foreach (var p in Tiles)
                {
                    var world = c.PointToWorld(p);
                    var flat = c.RemoveLean(world);
                    Assert.Equal(p, c.WorldToPoint(world));
                    // The index overload takes the row-major index, p.y * 4 + p.x, so (2,3) is 14,
                    // and must give the same position as the point alone.
                    Assert.True(Near(world, c.PointToWorld(p, p.y * 4 + p.x)));
                    Assert.True(Near(world, c.PointToWorld((float2)p)));
                    // ApplyLean must exactly undo RemoveLean, otherwise the picking code that
                    // works on flat positions would drift.
                    Assert.True(Near(world, c.ApplyLean(flat)));
                    // With the lean removed, y is level times step, so (3,3) at level 2 and step
                    // 0.5 sits at 1.0.
                    Assert.Equal(c.GetElevationAt(p) * step, flat.y, 4);
                    // Worked case: (1,2) at level 2 and step 1 with lean on has z one unit above
                    // its flat z.
                    Assert.Equal(flat.z + (lean ? c.GetElevationAt(p) * step / 2 : 0), world.z, 4); // half its height north
                    // Off-centre positions stay on the tile; half a tile east is the east neighbour.
                    Assert.Equal(p, c.WorldToPoint(world + new float3(0.3f, 0, -0.3f)));
                    // The opposite diagonal offset must also stay on the tile, so the tile is not
                    // just matched to the right of its centre.
                    Assert.Equal(p, c.WorldToPoint(world + new float3(-0.3f, 0, 0.3f)));
                    Assert.Equal(p + new int2(1, 0), c.WorldToPoint(world + new float3(0.6f, 0, 0)));
                }

                // Off the map (negative odd rows too), taking the nearest tile's height.
                foreach (var q in new int2[] { new(-1, -1), new(-2, -3), new(0, -2), new(5, 4) })
                    Assert.Equal(q, c.WorldToPoint(c.PointToWorld(q)));
            }

            // A fractional point takes the height of the tile it truncates to.
            Assert.Equal(2 * c.ElevationStep, c.RemoveLean(c.PointToWorld(new float2(1.7f, 2.9f))).y, 4);
        }

        /// <summary>
        /// A tile's random positions repeat after the same seed, stay inside the tile, and respect
        /// vertical offset, distance from centre and spacing.
        /// </summary>
        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void RandomPositionsInATileRepeatAfterSetRandomSeed(string type)
        {
            using var c = Converter(type);
            var p = new int2(2, 1);
            var loose = new TileRandomness { randomness = 0.9f };
            // Reseeding with 7 before each batch of 40 draws is what makes two batches comparable.
            float3[] Draw() { c.SetRandomSeed(7); return Enumerable.Range(0, 40).Select(_ => c.PointToRandomWorld(p, loose)).ToArray(); }
            var first = Draw();
            Assert.Equal(first, Draw());
            // More than 30 distinct positions out of 40 shows that draws within one batch vary.
            Assert.True(first.Distinct().Count() > 30);
            // Even at randomness 0.9 every position must map back to the tile it was drawn for.
            Assert.All(first, w => Assert.Equal(p, c.WorldToPoint(w)));

            var centre = c.PointToWorld(p);
            // With randomness left unset, the result is the tile centre raised by exactly the
            // vertical offset.
            Assert.True(Near(centre + new float3(0, 0.25f, 0), c.PointToRandomWorld(p, new TileRandomness { verticalOffset = 0.25f })));
            var pushed = new TileRandomness { randomness = 0.2f, distanceFromCenter = 0.3f };
            // Each point lies at least 0.3 from the centre and at most 0.3 + 0.2 * 0.71, about
            // 0.442.
            Assert.All(Enumerable.Range(0, 20), _ => Assert.InRange(math.distance(c.PointToRandomWorld(p, pushed), centre), 0.3f - 1e-4f, 0.3f + 0.2f * 0.71f));

            // Count form: spaced points inside the tile, the same for the same seed.
            var spaced = new TileRandomness { randomness = 0.9f, minSpread = new float2(0.3f, 0.3f) };
            // The seed is set again before the second call so that both calls start from the same
            // random state.
            c.SetRandomSeed(3);
            var points = c.PointToRandomWorld(p, 4, spaced).ToArray();
            c.SetRandomSeed(3);
            Assert.Equal(points, c.PointToRandomWorld(p, 4, spaced).ToArray());
            Assert.Equal(4, points.Length);
            Assert.All(points, w => Assert.Equal(p, c.WorldToPoint(w)));
            // Spacing holds per axis: two points fail only when they are closer than 0.3 in x and
            // in z at the same time.
            for (var i = 0; i < points.Length; i++)
            for (var j = i + 1; j < points.Length; j++)
                Assert.False(math.abs(points[i].x - points[j].x) < 0.3f && math.abs(points[i].z - points[j].z) < 0.3f);

            // Per-count randomness replaces the tile's; a per-count spread too wide leaves one point, with or without a default spread.
            Assert.All(c.PointToRandomWorld(p, 3, loose, new[] { 0f, 0f, 0f }).ToArray(), w => Assert.True(Near(centre, w)));
            // A per-count spread of 5 on each axis leaves room for only one point, whether the
            // tile's own minSpread is set (spaced) or not (loose).
            Assert.All(new[] { spaced, loose }, r => Assert.Equal(1, c.PointToRandomWorld(p, 3, r, null, new[] { new float2(5), new float2(5), new float2(5) }).Length));
        }

        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void NeighboursComeInGridOrder(string type)
        {
            using var c = Converter(type);
            var square = type == "square";
            // Positions are taken at elevation 0, so height and lean add nothing to the direction
            // between tiles.
            float3 Flat(int2 q) => c.Translator.PointToWorld(q, 0);
            // Square N, NE, E, SE, S, SW, W, NW; hexagonal NE, E, SE, SW, W, NW, on odd, even and negative rows.
            foreach (var p in new[] { new int2(1, 1), new int2(1, 2), new int2(0, -1) })
            {
                var all = c.AllNeighbouringPoints(p).ToArray();
                // Every neighbour is listed, on or off the map, including those of the negative
                // row (0,-1).
                Assert.Equal(square ? 8 : 6, all.Length);
                for (var i = 0; i < all.Length; i++)
                {
                    var d = Flat(all[i]) - Flat(p);
                    // Angles run clockwise from the first neighbour, measured from +x toward +z:
                    // on the square grid i = 0 is 90 degrees (north) and i = 2 is 0 (east); on the
                    // hex grid i = 0 is 60 degrees (north-east) and i = 1 is east.
                    var angle = (square ? 90 - 45 * i : 60 - 60 * i) * math.PI / 180;
                    Assert.True(Near(math.normalize(d), new float3(MathF.Cos(angle), 0, MathF.Sin(angle))), $"{p} {i} {all[i]}");
                    // A single step costs 1 even for square diagonals, so Distance counts moves,
                    // not length.
                    Assert.Equal(1, c.Distance(p, all[i]));
                }

                // Corners d and d + 1 bound the side toward side neighbour d and add up to the step to it.
                var t = c.Translator;
                // On the square grid side neighbours are every other entry (index d * 2) because
                // diagonals sit between them; on the hex grid each entry is a side neighbour.
                for (var d = 0; d < t.cornerCount; d++)
                    Assert.True(Near(t.GetWorldSpaceCorner(d) + t.GetWorldSpaceCorner((d + 1) % t.cornerCount),
                        Flat(all[square ? d * 2 : d]) - Flat(p)));
            }

            // NeighbouringPoints keeps only in-map tiles: from the corner (0,0) that is three on
            // the square grid and two on the hex grid.
            Assert.Equal(square ? new int2[] { new(0, 1), new(1, 1), new(1, 0) } : new int2[] { new(0, 1), new(1, 0) },
                c.NeighbouringPoints(int2.zero).ToArray());
            // AllNeighbouringPoints still returns the full ring at the corner, including off-map
            // points.
            Assert.Equal(square ? 8 : 6, c.AllNeighbouringPoints(int2.zero).Length);
        }

        /// <summary>
        /// For radius 2, 25 is a 5x5 block and 19 is 1 + 6 + 12 hexes; reaching (3,3) takes 3
        /// diagonal steps on squares but 5 on hexes.
        /// </summary>
        [Theory, InlineData("square", 25, 3, 4), InlineData("hexagonal", 19, 5, 4)]
        public void CirclesLinesAndDistances(string type, int circle2, int steps, int pythagorean)
        {
            using var c = Converter(type);
            var centre = new int2(2, 2);
            Assert.Equal(new[] { centre }, c.PointsInCircle(centre, 0));
            var circle = c.PointsInCircle(centre, 1.6f); // rounds to radius 2
            // Counting distinct points makes sure the circle does not list a tile twice.
            Assert.Equal(circle2, circle.Distinct().Count());
            Assert.All(circle, q => Assert.InRange(c.Distance(centre, q), 0, 2));

            // Distance must be symmetric; swapping the ends below must give the same count.
            Assert.Equal(steps, c.Distance(int2.zero, new int2(3, 3)));
            Assert.Equal(steps, c.Distance(new int2(3, 3), int2.zero));
            Assert.Equal(pythagorean, c.DistancePythagorean(int2.zero, new int2(3, 3)));

            Assert.Equal(new[] { centre }, c.PointsInLine(centre, centre));
            // The diagonal: NE steps on both grids.
            var end = type == "square" ? new int2(3, 3) : new int2(1, 3);
            // On the hex grid the north-east diagonal alternates between a step straight up a row
            // and a step up and one column east.
            var expected = type == "square" ? new int2[] { new(0, 0), new(1, 1), new(2, 2), new(3, 3) } : new int2[] { new(0, 0), new(0, 1), new(1, 2), new(1, 3) };
            Assert.Equal(expected, c.PointsInLine(int2.zero, end));
            // Swapping the ends gives the same tiles in reverse order, not a different path.
            Assert.Equal(expected.Reverse(), c.PointsInLine(end, int2.zero));
            var line = c.PointsInLine(int2.zero, new int2(3, 1));
            // A line has one more tile than its step distance, and neighbouring entries are
            // exactly one step apart.
            Assert.Equal(c.Distance(int2.zero, new int2(3, 1)) + 1, line.Length);
            Assert.All(line.Skip(1).Zip(line), s => Assert.Equal(1, c.Distance(s.First, s.Second)));
        }

        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void RaycastFindsTheTopmostTileOrMisses(string type)
        {
            using var c = Converter(type);
            var raised = new int2(1, 2);
            // Top of the tile raised to level 2, used as the point the ray must hit.
            var top = (Vector3)c.PointToWorld(raised);
            // Slanting south: past the raised tile it would reach flat ground on another tile.
            var dir = new Vector3(0, -1, -1.6f);
            // Where the ray would reach y = 0: start at top and move top.y downward units along
            // dir.
            var ground = top + dir * (top.y / -dir.y);
            Assert.NotEqual(raised, c.WorldToPoint(ground));
            // Starting four direction lengths back and above, the ray must stop at the raised
            // tile's top, not at the ground behind it.
            Assert.True(c.Raycast(new Ray(top - dir * 4, dir), out int2 hit, out int elevation));
            Assert.Equal((raised, 2), (hit, elevation));

            var flat = c.PointToWorld(new int2(2, 0));
            // The float3 overload returns the hit position itself; straight down over a flat tile
            // it is the tile's own world point.
            Assert.True(c.Raycast(new Ray(flat + new float3(0, 5, 0), Vector3.down), out float3 world));
            Assert.True(Near(flat, world));
            Assert.True(c.Raycast(new Ray(flat + new float3(0, 5, 0), Vector3.down), out hit, out elevation));
            Assert.Equal((new int2(2, 0), 0), (hit, elevation));

            // x = -10 is off the map, so the ray misses; the out values are then zero, not left
            // over from the previous hit.
            Assert.False(c.Raycast(new Ray(new Vector3(-10, 5, 2), Vector3.down), out hit, out elevation));
            Assert.Equal((int2.zero, 0), (hit, elevation));
            // A ray going up from the ground meets no tile.
            Assert.False(c.Raycast(new Ray(flat, Vector3.up), out world));
        }

        [Theory, InlineData("square", 2, 1), InlineData("hexagonal", 3, 2)]
        public void BoundsAndAreaOfInterest(string type, float eastOddRow, float eastOddRowGrown)
        {
            using var c = Converter(type);
            Assert.All(new int2[] { new(-1, 0), new(0, -1), new(4, 0), new(0, 4) }, q => Assert.False(c.IsWithinMap(q)));
            Assert.All(new int2[] { new(0, 0), new(3, 3) }, q => Assert.True(c.IsWithinMap(q)));
            // By default the area of interest is the whole 4x4 map, with an exclusive upper edge,
            // so (4,0) is outside.
            Assert.Equal(new RectInt(0, 0, 4, 4), c.AreaOfInterest);
            Assert.All(new int2[] { new(0, 0), new(3, 3) }, q => Assert.True(c.IsWithinAreaOfInterest(q)));
            Assert.False(c.IsWithinAreaOfInterest(new int2(4, 0)));

            c.SetAreaOfInterest(new RectInt(1, 1, 2, 2));
            Assert.All(new int2[] { new(1, 1), new(2, 2) }, q => Assert.True(c.IsWithinAreaOfInterest(q)));
            // RectInt(1,1,2,2) covers x and y of 1 and 2 only, so (3,2) and (1,3) fall outside.
            Assert.All(new int2[] { new(0, 1), new(3, 2), new(1, 3) }, q => Assert.False(c.IsWithinAreaOfInterest(q)));
            Assert.Equal(0, c.GetDistanceFromAreaOfInterest(new int2(2, 1)));
            Assert.Equal(1, c.GetDistanceFromAreaOfInterest(new int2(0, 1)));
            // An odd row east of the centre counts one column further on a hexagonal map.
            Assert.Equal(eastOddRow, c.GetDistanceFromAreaOfInterest(new int2(4, 1)));
            // The extra argument lowers each result here by one: 2 to 1 on squares, 3 to 2 on
            // hexes.
            Assert.Equal(eastOddRowGrown, c.GetDistanceFromAreaOfInterest(new int2(4, 1), 1));
            // From (0,0) the area is one tile away on both axes, giving sqrt(2) on both grids.
            Assert.Equal(math.sqrt(2), c.GetDistanceFromAreaOfInterest(new int2(0, 0)), 4);
        }

        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void PointsToWorldWithRestrictionSharesOneElevation(string type)
        {
            using var c = Converter(type);
            int2[] points = { new(2, 3), new(0, 0), new(1, 2) };
            // Dividing the flat height by the step turns a world position back into a tile level.
            float Height(float3 w) => c.RemoveLean(w).y / c.ElevationStep;
            // With no restriction each point keeps its own level: 1, 0 and 2.
            Assert.Equal(new[] { 1f, 0f, 2f }, c.PointsToWorldWithRestriction(points, ElevationRestriction.None).Select(Height));
            // FromFirst uses the level of the first point, (2,3), which is 1.
            Assert.All(c.PointsToWorldWithRestriction(points, ElevationRestriction.FromFirst), w => Assert.Equal(1, Height(w), 4));
            Assert.All(c.PointsToWorldWithRestriction(points, ElevationRestriction.FromHighest), w => Assert.Equal(2, Height(w), 4));
            var lowest = c.PointsToWorldWithRestriction(points, ElevationRestriction.FromLowest);
            // Sharing one level moves only the height; every position still maps back to its own
            // tile.
            Assert.Equal(points, lowest.Select(c.WorldToPoint));
            Assert.All(lowest, w => Assert.Equal(0, Height(w), 4));
        }

        [Theory, InlineData("square"), InlineData("hexagonal")]
        public void CopyReloadAndDispose(string type)
        {
            // The map is kept so that the test can fire its OnReload delegate by hand.
            var map = Map(type);
            var c = Converter(type, map);
            c.ElevationStep = 2;
            c.EnableLean = false;
            c.Offset = new int2(3, 3);
            // A reload keeps the caller's step, lean and offset, and a usable random state.
            map.OnReload();
            // After the reload the settings made before it are still in force.
            Assert.Equal((2f, false, new int2(3, 3)), (c.ElevationStep, c.EnableLean, c.Offset));
            // (1,2) is level 2, and at step 2 with lean off it sits at y 4.
            Assert.Equal(4, c.PointToWorld(new int2(1, 2)).y, 4);
            var any = new TileRandomness { randomness = 1 };
            // Two draws in a row still differ after the reload, so the random state was not left
            // unusable.
            Assert.NotEqual(c.PointToRandomWorld(int2.zero, any), c.PointToRandomWorld(int2.zero, any));

            // The copy gets a map whose elevation row is all dots, so row 3 is flat in it.
            using var copy = c.Copy(Map(type, "...."));
            Assert.Equal((c.Type, c.ChunkSize), (copy.Type, copy.ChunkSize));
            // The original keeps level 1 at (2,3) while the copy reads 0 from its own map.
            Assert.Equal((1, 0), (c.GetElevationAt(new int2(2, 3)), copy.GetElevationAt(new int2(2, 3))));
            c.Dispose();
            // After Dispose the provider holds no reload handler.
            Assert.Null(map.OnReload);
            // The copy stays usable after the converter it was copied from is disposed.
            Assert.Equal(type == "square" ? 8 : 6, copy.AllNeighbouringPoints(int2.zero).Length);
        }

        [Fact]
        public void HexAxialHelpers()
        {
            // The lengths match max(|x|, |y|, |x + y|): (2,-1) gives 2 and (-1,-1) gives 2.
            Assert.Equal(new[] { 0, 2, 2, 3, 3 }, new int2[] { new(0, 0), new(2, -1), new(-1, -1), new(-3, 1), new(1, -3) }.Select(q => q.AxialLength()));
            // Rotation indices wrap modulo 6, so -7 becomes 5.
            Assert.Equal(5, Int2HexExtensions.NormalizeRotationIndex(-7));
            Assert.Equal(new int2(2, 1).SextantRotation(5), new int2(2, 1).SextantRotation(-1));
            // A sixth turn moves a hex two half-sextants on and keeps its length and skew.
            foreach (var q in new int2[] { new(1, 0), new(2, 1), new(1, 2), new(3, 0) })
            for (var k = 0; k < 6; k++)
            {
                var r = q.SextantRotation(k);
                Assert.Equal((q.HalfSextant() + 2 * k) % 12, r.HalfSextant());
                // Rotating keeps length and skew, and GetZ is the third cube coordinate, -x - y.
                Assert.Equal((q.AxialLength(), q.AxialSkew(), -r.x - r.y), (r.AxialLength(), r.AxialSkew(), r.GetZ()));
            }

            Assert.Equal((0, 1, 1), (new int2(3, 0).AxialSkew(), new int2(2, 1).AxialSkew(), new int2(-3, 1).AxialSkew()));
            // (1,0) starts at half-sextant 0, and each sixth turn adds 2.
            Assert.Equal(new[] { 0, 2, 4, 6, 8, 10 }, Enumerable.Range(0, 6).Select(k => new int2(1, 0).SextantRotation(k).HalfSextant()));
        }

        [Fact]
        public void SquareRectAndNeighbourPointHelpers()
        {
            var provider = new SquareNeighbourProvider();
            var p = new int2(5, 5);
            var all = provider.GetNeighboursOf(p).ToArray();
            // Neighbours start west at (4,5) and go clockwise: north-west, north, north-east,
            // east, south-east, south, south-west.
            Assert.Equal(new int2[] { new(4, 5), new(4, 6), new(5, 6), new(6, 6), new(6, 5), new(6, 4), new(5, 4), new(4, 4) }, all);
            // Each Direction value is the index of its neighbour in that clockwise list.
            Assert.All(Enum.GetValues<SquareNeighbourProvider.Direction>(), d => Assert.Equal(all[(int)d], provider.GetNeighbourInDirection(p, d)));

            var rect = new RectInt(0, 0, 5, 5);
            // Distance is measured to the last cell inside, x = 4: (6,2) is 2 away, and (6,-2) is
            // sqrt(2*2 + 2*2) = sqrt(8).
            Assert.Equal((0f, 2f, math.sqrt(8)), (rect.Distance(4, 4), rect.Distance(6, 2), rect.Distance(6, -2)));
            // Seeding Unity's global generator makes the 50 draws below repeatable.
            UnityEngine.Random.InitState(1);
            Assert.All(Enumerable.Range(0, 50), _ => Assert.True(new RectInt(2, 3, 2, 1).Contains(ToVector(new RectInt(2, 3, 2, 1).RandomPosition()))));
            // A zero-size rectangle returns its own position.
            Assert.Equal(new int2(2, 3), new RectInt(2, 3, 0, 0).RandomPosition());

            var points = new[] { new NeighborPoint(0, new int2(1, 1)), new NeighborPoint(3, new int2(2, 2)) };
            // ContainsPoint matches on the point alone; the first field of NeighborPoint plays no
            // part.
            Assert.True(points.ContainsPoint(new int2(2, 2)));
            Assert.False(points.ContainsPoint(new int2(3, 2)));
        }

        /// <summary>
        /// RectInt.Contains takes a Vector2Int, so an int2 position is converted first.
        /// </summary>
        private static Vector2Int ToVector(int2 p) => new(p.x, p.y);
    }
}
