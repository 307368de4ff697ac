/*
 * Holds the Burst jobs that Generate chains over a shared grid of GridPoints. ConstructGridJob
 * expands each tile into a center, four edge points and four corner points, choosing textures and
 * cliff flags from elevation differences. The following jobs then adjust those points in place.
 * Normals come from surrounding quads, occlusion from normals and nearby cliff points, and
 * horizontal smoothing pulls points toward lone diagonal steps. Noise perturbation and an easing
 * factor from local height spread come last. The grid job writes every point before the other jobs
 * read any.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square {

/// <summary>
/// Tiles next to each other share grid points: a tile's east edge is the next tile's west edge.
/// Whichever tile the loop visits later overwrites the point, including its render flag.
/// </summary>
[BurstCompile]
public struct ConstructGridJob : IJob {

    #region Jobs

    [ReadOnly]
    public int gridWidth;
    [ReadOnly]
    public int worldWidth;

    public NativeArray<GridPoint> grid;
    [ReadOnly]
    public NativeArray<float3> worldPositions;
    [ReadOnly]
    public NativeArray<short> elevations;
    [ReadOnly]
    public NativeArray<int> textures;
    [ReadOnly]
    public NativeArray<bool> shouldRender;
    [ReadOnly]
    public NativeArray<bool> isChasm;

    public void Execute () {
        for (var wp = 0; wp < worldPositions.Length; wp++)
        {
            var g = new Coordinate(SquareTerrainGenerator.WorldToGrid(wp, worldWidth, gridWidth), gridWidth, grid.Length);
            var w = new Coordinate(wp, worldWidth, worldPositions.Length);

            var shouldRender = this.shouldRender[wp];
            SetGrid(g.center, CreateCenter(w.center, shouldRender));
            SetGrid(g.north, CreateEdge(w.center, w.north, shouldRender));
            SetGrid(g.east, CreateEdge(w.center, w.east, shouldRender));
            SetGrid(g.south, CreateEdge(w.center, w.south, shouldRender));
            SetGrid(g.west, CreateEdge(w.center, w.west, shouldRender));
            SetGrid(g.northEast, CreateCorner(w.center, w.north, w.northEast, w.east, shouldRender));
            SetGrid(g.southEast, CreateCorner(w.center, w.east, w.southEast, w.south, shouldRender));
            SetGrid(g.southWest, CreateCorner(w.center, w.south, w.southWest, w.west, shouldRender));
            SetGrid(g.northWest, CreateCorner(w.center, w.west, w.northWest, w.north, shouldRender));
        }
    }

    private void SetGrid (int index, GridPoint gridPoint) {
        grid[index] = gridPoint;
    }
    /// <summary>
    /// Tile centers are never cliffs and never need details; their texture is the tile's own.
    /// </summary>
    private GridPoint CreateCenter (int index, bool render) {
        var worldPosition = worldPositions[index];
        return new GridPoint
        {
            shouldRender = render,
            position = worldPosition,
            texture1 = textures[index],
            isCliff = false,
            needsDetails = false
        };
    }
    /// <summary>
    /// An edge point sits halfway between two tile centers; it needs details whenever their
    /// elevations differ at all.
    /// </summary>
    private GridPoint CreateEdge (int from, int to, bool render) {
        var t = CalculateTexture(from, to);
        var wp = math.lerp(worldPositions[from], worldPositions[to], 0.5f);
        return new GridPoint
        {
            shouldRender = render,
            position = wp,
            texture1 = t.texture1,
            isCliff = t.isCliff,
            needsDetails = t.elevationDiff > 0
        };
    }

    /// <summary>
    /// Takes the texture from the center and the diagonal tile, and forces a cliff when any two of
    /// the four tiles differ by two or more levels; for example, elevations 0, 1, 2, 1 give a range
    /// of 2 and a cliff.
    /// </summary>
    private GridPoint CreateCorner (int i0, int i1, int i2, int i3, bool render) {
        var e0 = elevations[i0];
        var e1 = elevations[i1];
        var e2 = elevations[i2];
        var e3 = elevations[i3];
        var p0 = worldPositions[i0];
        var p1 = worldPositions[i1];
        var p2 = worldPositions[i2];
        var p3 = worldPositions[i3];
        var min = math.min(e0, math.min(e1, math.min(e2, e3)));
        var max = math.max(e0, math.max(e1, math.max(e2, e3)));
        var elevationRange = max - min;
        var t = CalculateTexture(i0, i2, forceCliff: elevationRange >= 2);

        var wp = (p0 + p1 + p2 + p3) * 0.25f;

        var mi = math.min(p0.y, math.min(p1.y, math.min(p2.y, p3.y)));
        var ma = math.max(p0.y, math.max(p1.y, math.max(p2.y, p3.y)));
        // Height is the midpoint of the lowest and highest corner rather than the mean; for
        // heights 0, 0, 0, 1 this gives 0.5 instead of 0.25.
        wp.y = mi + (ma - mi) * 0.5f;
        return new GridPoint
        {
            shouldRender = render,
            position = wp,
            texture1 = t.texture1,
            isCliff = t.isCliff,
            needsDetails = System.Math.Abs(elevationRange) > 0.01f
        };
    }

    /// <summary>
    /// The higher tile's texture wins, with ties going to the center, unless either tile is a
    /// chasm, in which case the lower tile wins. A difference of two or more levels is a cliff, and
    /// the cliff variant is the texture index plus 2. For example, e0 = 3 and e1 = 1 gives the
    /// center texture, diff 2, a cliff, and index + 2.
    /// </summary>
    private TextureResult CalculateTexture (int centerIndex, int extentIndex, bool forceCliff = false) {
        var e0 = elevations[centerIndex];
        var e1 = elevations[extentIndex];
        var selectedIndex = (e0 >= e1) ? textures[centerIndex] : textures[extentIndex];
        if (isChasm[extentIndex] || isChasm[centerIndex])
        {
            selectedIndex = (e0 >= e1) ? textures[extentIndex] : textures[centerIndex];
        }

        var elevationDiff = math.abs(e1 - e0);
        var isCliff = forceCliff || !(elevationDiff < 2);

        var texture = selectedIndex;
        texture += isCliff ? 2 : 0;
        return new TextureResult(texture, isCliff, elevationDiff);
    }
    private struct TextureResult {
        public int texture1;
        public bool isCliff;
        public int elevationDiff;

        public TextureResult (int texture1, bool isCliff, int elevationDiff) {
            this.texture1 = texture1;
            this.isCliff = isCliff;
            this.elevationDiff = elevationDiff;
        }
    }
    #endregion Jobs
}

/// <summary>
/// Runs after normals and occlusion, so those use unsmoothed positions. In each quadrant around a
/// tile, when the two side neighbours are level with the tile but the diagonal one is not, the tile
/// center and that quadrant's corner point are both pushed horizontally along the direction from
/// center to corner.
/// </summary>
[BurstCompile]
public struct SmoothWorldPositionJob : IJob {

    #region Jobs
    [ReadOnly]
    public float smoothStrength;
    [ReadOnly]
    public int worldWidth;
    [ReadOnly]
    public int gridWidth;

    public NativeArray<GridPoint> grid;
    [ReadOnly]
    public NativeArray<short> elevations;

    public void Execute () {
        for (var wIndex = 0; wIndex < elevations.Length; wIndex++)
        {
            var g = new Coordinate(SquareTerrainGenerator.WorldToGrid(wIndex, worldWidth, gridWidth), gridWidth, grid.Length);

            var w = new Coordinate(wIndex, worldWidth, elevations.Length);


            ApplySmooth(w.center, w.north, w.northEast, w.east, g.center, g.northEast);
            ApplySmooth(w.center, w.east, w.southEast, w.south, g.center, g.southEast);
            ApplySmooth(w.center, w.south, w.southWest, w.west, g.center, g.southWest);
            ApplySmooth(w.center, w.west, w.northWest, w.north, g.center, g.northWest);
        }
    }

    private void ApplySmooth (int wCenter, int wNorth, int wNorthEast, int wEast, int gCenter, int gNorthEast) {
        var center = elevations[wCenter];
        var north = elevations[wNorth];
        var northEast = elevations[wNorthEast];
        var east = elevations[wEast];

        // Levels closer than two steps count as level; this is the same threshold CalculateTexture
        // uses for cliffs.
        if (isClose(center, north) == true && isClose(center, northEast) == false && isClose(center, east) == true)
        {
            var averageStepVector = GetNormalizedVector(grid[gNorthEast].position, grid[gCenter].position);
            AddVectorToGrid(gCenter, averageStepVector);
            AddVectorToGrid(gNorthEast, averageStepVector);
        }
    }

    private void AddVectorToGrid (int g, float3 vector) {
        var v = grid[g];
        v.position += vector * smoothStrength;
        grid[g] = v;
    }
    private bool isClose (int e1, int e2) {
        return math.abs(e1 - e2) < 2;
    }
    /// <summary>
    /// Returns a zero vector for points closer than 0.01, so nearly coincident points are not
    /// normalized. The y component is dropped so the push is horizontal only.
    /// </summary>
    private static float3 GetNormalizedVector (float3 fromPos, float3 toPos) {
        var dist = math.distance(fromPos, toPos);
        if (dist < 0.01f)
        {
            return float3.zero;
        }

        var averageStepVector = fromPos - toPos;
        averageStepVector.y = 0;
        averageStepVector = math.normalize(averageStepVector);

        return averageStepVector;
    }
    #endregion Jobs
}

/// <summary>
/// Each point's normal averages four quad normals, one per quadrant, and each quad is split into
/// two triangles that share the center point.
/// </summary>
[BurstCompile]
public struct CalculateNormalJob : IJob {

    #region Jobs
    [ReadOnly]
    public int gridWidth;
    public NativeArray<GridPoint> grid;

    public void Execute () {
        for (var i = 0; i < grid.Length; i++)
        {
            var g = new Coordinate(i, gridWidth, grid.Length);
            var normal0 = CalculateNormal(g.center, g.north, g.northEast, g.east);
            var normal1 = CalculateNormal(g.center, g.east, g.southEast, g.south);
            var normal2 = CalculateNormal(g.center, g.south, g.southWest, g.west);
            var normal3 = CalculateNormal(g.center, g.west, g.northWest, g.north);
            var gridPoint = grid[i];
            gridPoint.normal = AverageNormal(normal0, normal1, normal2, normal3);
            grid[i] = gridPoint;
        }
    }


    private float3 CalculateNormal (int i0, int i1, int i2, int i3) {
        var c0 = grid[i0].position;
        var c1 = grid[i1].position;
        var c2 = grid[i2].position;
        var c3 = grid[i3].position;
        return math.normalize(CalculateNormal(c0, c1, c2) + CalculateNormal(c0, c2, c3));
    }
    private static float3 CalculateNormal (float3 v0, float3 v1, float3 v2) {
        // Winding goes north, then north-east, then east, so the sign of the result follows the
        // order the quadrant indices are passed in.
        return math.normalize(math.cross(v1 - v0, v2 - v0));
    }

    private static float3 AverageNormal (float3 n0, float3 n1, float3 n2, float3 n3) {
        return math.normalize(n0 + n1 + n2 + n3);
    }

    #endregion Jobs
}

/// <summary>
/// Writes an occlusion value per grid point. Cliff points shade by how far their normal faces
/// Vector3.back, and flat points default to 0.5. A flat point beside a cliff point more than 0.16
/// below it is brightened, otherwise one beside a cliff point more than 0.16 above it is darkened,
/// and the lower check only runs if the upper one fails.
/// </summary>
[BurstCompile]
public struct OccludeGridJob : IJob {

    #region Jobs
    [ReadOnly]
    public int gridWidth;
    public NativeArray<GridPoint> grid;

    public void Execute () {
        for (var i = 0; i < grid.Length; i++)
        {
            var g = new Coordinate(i, gridWidth, grid.Length);
            var center = grid[g.center];

            // Maps the dot product from [-1, 1] to [0, 1]. The curve then saturates quickly: a
            // normal facing straight back gives 1 * 1.5 raised to the 4th, about 5.06, which is
            // clamped to 1 and yields occlusion 0.
            var aoDot = math.dot(center.normal, Vector3.back) * 0.5f + 0.5f;
            aoDot = math.clamp(math.pow(aoDot * 1.5f, 4), 0, 1);
            if (center.isCliff)
            {

                center.occlusion = Mathf.Lerp(0.2f, 0f, aoDot);
            }
            else
            {
                center.occlusion = 0.5f;
            }

            if (!center.isCliff)
            {
                // Outside Occlusion
                { // Upper Neighbour
                    if (IsUpperEdge(center, g.north) ||
                        IsUpperEdge(center, g.northEast) ||
                        IsUpperEdge(center, g.east) ||
                        IsUpperEdge(center, g.southEast) ||
                        IsUpperEdge(center, g.south) ||
                        IsUpperEdge(center, g.southWest) ||
                        IsUpperEdge(center, g.west) ||
                        IsUpperEdge(center, g.northWest))
                    {
                        var dot = math.dot(center.normal, Vector3.forward) * 0.5f + 0.5f;
                        dot = math.clamp(math.pow(dot * 1.5f, 4), 0, 1);
                        center.occlusion = Mathf.Lerp(0.6f, 1f, dot);
                    }
                    else if (IsLowerEdge(center, g.north) ||
                        IsLowerEdge(center, g.northEast) ||
                        IsLowerEdge(center, g.east) ||
                        IsLowerEdge(center, g.southEast) ||
                        IsLowerEdge(center, g.south) ||
                        IsLowerEdge(center, g.southWest) ||
                        IsLowerEdge(center, g.west) ||
                        IsLowerEdge(center, g.northWest))
                    {
                        var dot = math.dot(center.normal, Vector3.forward) * 0.5f + 0.5f;
                        dot = math.clamp(math.pow(dot * 2f, 3), 0, 1);
                        center.occlusion = Mathf.Lerp(0.5f, 0.2f, dot);
                    }
                }
            }

            grid[g.center] = center;
        }
    }

    private bool IsUpperEdge (GridPoint center, int extentIndex) {
        var extent = grid[extentIndex];
        if (!extent.isCliff)
        {
            return false;
        }

        return extent.position.y - center.position.y < -0.16f;
    }

    private bool IsLowerEdge (GridPoint center, int extentIndex) {
        var extent = grid[extentIndex];
        if (!extent.isCliff)
        {
            return false;
        }

        return extent.position.y - center.position.y > 0.16f;
    }

    #endregion Jobs
}

/// <summary>
/// Each index reads and writes only its own element, which is what lets this job run in parallel
/// batches.
/// </summary>
[BurstCompile]
public struct PerturbGridJob : IJobParallelFor {

    #region Jobs

    [ReadOnly]
    public float perturbFreq;
    [ReadOnly]
    public float perturbStrength;

    [ReadOnly]
    public Translator translator;
    public NativeArray<GridPoint> grid;

    public void Execute (int index) {
        var gridPoint = grid[index];
        gridPoint.position = GeneratorTools.Perturb(gridPoint.position, perturbFreq, perturbStrength);
        grid[index] = gridPoint;
    }

    #endregion
}
/// <summary>
/// The easing factor is the mean absolute height difference over every pair of the nine points
/// around a grid point, scaled by elevationStep and easingStrength and clamped to [0, 1]; flat
/// ground gives 0. The single shared neighbours buffer works because this job runs on one thread.
/// </summary>
[BurstCompile]
public struct CalculateGridEaseMultiplierJob : IJob {

    #region Jobs

    [ReadOnly]
    public int gridWidth;
    public NativeArray<GridPoint> grid;

    public NativeArray<float3> neighbours;

    public float elevationStep;
    public float easingStrength;

    public void Execute () {
        for (var i = 0; i < grid.Length; i++)
        {
            var g = new Coordinate(i, gridWidth, grid.Length);

            neighbours[0] = grid[g.center].position;
            neighbours[1] = grid[g.north].position;
            neighbours[2] = grid[g.northEast].position;
            neighbours[3] = grid[g.east].position;
            neighbours[4] = grid[g.southEast].position;
            neighbours[5] = grid[g.south].position;
            neighbours[6] = grid[g.southWest].position;
            neighbours[7] = grid[g.west].position;
            neighbours[8] = grid[g.northWest].position;

            var sum = 0f;
            var cnt = 0;
            // Nine points give 36 distinct pairs, so cnt is always 36 and the division never sees
            // zero.
            for (var n = 0; n < neighbours.Length; n++)
            {
                for (var nn = n + 1; nn < neighbours.Length; nn++)
                {
                    sum += math.abs(neighbours[n].y - neighbours[nn].y);
                    cnt++;
                }
            }

            var multiplier = math.clamp((sum / cnt) * elevationStep * easingStrength, 0, 1);

            var gridPoint = grid[i];
            gridPoint.easingStrength = multiplier;
            grid[i] = gridPoint;
        }
    }

    #endregion
}
}
