using Fennelia.Cartography;
using Fennelia.Cartography.Internal;
using Unity.Collections;
using Unity.Mathematics;
using Random = Unity.Mathematics.Random;

namespace Fennelia.Grid
{
    /// <summary>
    /// Map geometry of one grid type. Square tiles are one unit, point (x, y) at world (x, y) on
    /// the ground with +y north (+z). Hexagons are pointy-top and one unit across their flat sides,
    /// rows 0.866 apart, odd rows shifted half a hex right. Heights are elevation * elevationStep.
    /// A value type: jobs take copies, and random advances in the copy it is called on.
    /// </summary>
    public struct Translator
    {
        private const float HEX_RADIUS = 0.57735027f;
        private const float HEX_ROW = 0.8660254f;
        // Northward shift of a leaned position per unit of height.
        private const float LEAN = 0.5f;
        private const float DEFAULT_ELEVATION_STEP = 0.5f;
        private const uint DEFAULT_RANDOM_SEED = 0x6E624EB7u;

        public TranslatorType type;
        /// <summary>
        /// Map size in points; IsWithinMap tests against it without offset.
        /// </summary>
        public int2 size;
        public int2 offset;
        public bool disableLean;
        public Random random;
        // Zero until set, so that new() { type, size } reads the default step.
        private float _elevationStep;

        public float elevationStep
        {
            get => _elevationStep == 0 ? DEFAULT_ELEVATION_STEP : _elevationStep;
            set => _elevationStep = value;
        }

        public int cornerCount => type == TranslatorType.Square ? 4 : 6;

        public int diagonalNeighborCount => type == TranslatorType.Square ? 8 : 6;

        public bool IsWithinMap(int2 point) => point.x >= 0 && point.y >= 0 && point.x < size.x && point.y < size.y;

        public float3 PointToWorld(int2 point, int elevation) => PointToWorld((float2)point, elevation);

        /// <summary>
        /// The leaned position. On a hexagonal map the row shift follows the parity of floor(y).
        /// </summary>
        public float3 PointToWorld(float2 point, int elevation)
        {
            var world = type == TranslatorType.Square
                ? new float3(point.x, elevation * elevationStep, point.y)
                : new float3(point.x + ((int)math.floor(point.y) & 1) * 0.5f, elevation * elevationStep, point.y * HEX_ROW);
            return Lean(world, 1);
        }

        public int2 WorldToPoint(float3 world)
        {
            world = Unlean(world);
            if (type == TranslatorType.Square)
                return new int2((int)math.round(world.x), (int)math.round(world.z));

            // Rounds the axial position (q, r) through cube coordinates to the nearest hexagon.
            var r = world.z / HEX_ROW;
            var q = world.x - r * 0.5f;
            var cube = new float3(math.round(q), math.round(r), math.round(-q - r));
            var dq = math.abs(cube.x - q);
            var dr = math.abs(cube.y - r);
            if (dq > dr && dq > math.abs(cube.z + q + r))
                cube.x = -cube.y - cube.z;
            else if (dr > math.abs(cube.z + q + r))
                cube.y = -cube.x - cube.z;
            var row = (int)cube.y;
            return new int2((int)cube.x + (row - (row & 1)) / 2, row);
        }

        /// <summary>
        /// A random position on the tile: an even draw over its shape scaled by randomness (1
        /// reaches its edges), pushed distanceFromCenter further out from the centre.
        /// </summary>
        public float3 PointToRandomWorld(int2 point, float randomness, float distanceFromCenter, int elevation)
        {
            // Every corner triangle of a tile has the same area, so one of them and an even point
            // in it give an even point on the tile. new() { type, size } leaves the random state at
            // zero, where xorshift stays.
            if (random.state == 0)
                random = new Random(DEFAULT_RANDOM_SEED);
            var corner = random.NextInt(0, cornerCount);
            var u = random.NextFloat();
            var v = random.NextFloat();
            if (u + v > 1)
            {
                u = 1 - u;
                v = 1 - v;
            }

            var offset = (GetWorldSpaceCorner(corner) * u + GetWorldSpaceCorner((corner + 1) % cornerCount) * v) * randomness;
            var length = math.length(offset);
            return PointToWorld(point, elevation) + (length > 0 ? offset * (1 + distanceFromCenter / length) : offset);
        }

        /// <summary>
        /// Square: N, NE, E, SE, S, SW, W, NW (sides even). Hexagonal: HexDirection order NE, E,
        /// SE, SW, W, NW.
        /// </summary>
        public int2 GetDiagonalNeighbor(int2 point, int index)
        {
            // Neighbor.SquareDiagonal runs anticlockwise from W, so N is its entry 6.
            var neighbor = type == TranslatorType.Square ? Neighbor.SquareDiagonal[(14 - index) % 8] : Neighbor.Hexagon[index];
            return point + neighbor.GetOffsetAt(point);
        }

        /// <summary>
        /// A corner's offset from the tile centre, clockwise seen from above from the north-west
        /// (square) or top (hexagonal) corner. Corners d and d + 1 bound the side toward side
        /// neighbour d (square N, E, S, W; hexagonal HexDirection) and sum to the offset to it.
        /// </summary>
        public float3 GetWorldSpaceCorner(int index)
        {
            if (type == TranslatorType.Square)
                return new float3(index == 0 || index == 3 ? -0.5f : 0.5f, 0, index < 2 ? 0.5f : -0.5f);

            var z = index % 3 == 0 ? HEX_RADIUS : HEX_RADIUS * 0.5f;
            return new float3(index % 3 == 0 ? 0 : index < 3 ? 0.5f : -0.5f, 0, index < 2 || index == 5 ? z : -z);
        }

        /// <summary>
        /// Shifts a position north by its height times amount; nothing moves at y = 0.
        /// </summary>
        public float3 Lean(float3 position, float amount)
        {
            if (!disableLean)
                position.z += position.y * LEAN * amount;
            return position;
        }

        public float3 Unlean(float3 position) => Lean(position, -1);

        /// <summary>
        /// Steps between two points; a diagonal step counts as one on a square map.
        /// </summary>
        public int Distance(int2 a, int2 b) => type == TranslatorType.Square
            ? math.max(math.abs(b.x - a.x), math.abs(b.y - a.y))
            : (ToAxial(b) - ToAxial(a)).AxialLength();

        /// <summary>
        /// Straight-line distance between the tile centres in tile widths, truncated.
        /// </summary>
        public int DistancePythagorean(int2 a, int2 b) => (int)math.distance(PointToWorld(a, 0), PointToWorld(b, 0));

        /// <summary>
        /// Fills points, row by row, with every point at most radius steps from center;
        /// points must hold (2 * radius + 1)^2.
        /// </summary>
        public void PointsInCircle(int2 center, int radius, NativeArray<int2> points, out int length)
        {
            length = 0;
            for (var y = -radius; y <= radius; y++)
            for (var x = -radius; x <= radius; x++)
            {
                var point = center + new int2(x, y);
                if (Distance(center, point) <= radius)
                    points[length++] = point;
            }
        }

        /// <summary>
        /// Fills points with the Distance + 1 points from start to end, both included.
        /// </summary>
        public void PointsInLine(int2 start, int2 end, NativeArray<int2> points, out int length)
        {
            var steps = Distance(start, end);
            // Both ends are nudged alike so that a line along tile borders always falls one way.
            var nudge = new float3(1e-4f, 0, 2e-4f);
            var a = PointToWorld(start, 0) + nudge;
            var b = PointToWorld(end, 0) + nudge;
            for (length = 0; length <= steps; length++)
                points[length] = WorldToPoint(math.lerp(a, b, steps == 0 ? 0 : length / (float)steps));
        }

        // Odd rows sit half a hex right, so column 0 of a row is (row - (row & 1)) / 2 axial
        // steps from q = 0.
        private static int2 ToAxial(int2 point) => new(point.x - (point.y - (point.y & 1)) / 2, point.y);
    }
}
