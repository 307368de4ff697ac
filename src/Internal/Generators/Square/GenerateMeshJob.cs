/*
 * Builds a terrain mesh in one Burst job. For each world cell whose grid point is marked to
 * render, it emits four quads, each made of the cell's grid point, one orthogonal neighbour, the
 * diagonal between them and the next orthogonal neighbour, going clockwise from north. Each quad
 * gets per-corner textures, blend weights and occlusion. When a corner asks for detail it is split
 * into sub-quads with eased bilinear interpolation. Positions are then leaned through the
 * translator, normals are projected, and the quad is appended to the shared NativeMesh, whose
 * running counts are copied into output.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    [BurstCompile]
    public struct GenerateMeshJob : IJob
    {
        ///<remarks>Dimensions of the 2D grid, not the map.</remarks>
        [ReadOnly] public int gridWidth;
        ///<remarks>Dimensions of the map.</remarks>
        [ReadOnly] public int2 worldLengthAndWidth;
        /// <summary>
        /// Number of sub-quads per side, used only when at least one of a quad's four grid points
        /// has needsDetails set.
        /// </summary>
        [ReadOnly] public int divisions;
        [ReadOnly] public float uvScale;
        [ReadOnly] public NativeArray<GridPoint> grid;
        [ReadOnly] public NativeArray<int> textures;
        [ReadOnly] public SplatVerticeEasing easing;
        [ReadOnly] public float maxHeight;
        /// <summary>
        /// Accumulates quads across every iteration of Execute; its vertexCount and triangleCount
        /// are what end up in output.
        /// </summary>
        public NativeMesh mesh;
        public Translator translator;
        /// <summary>
        /// Receives two values: index 0 gets the mesh vertex count and index 1 gets its triangle
        /// count.
        /// </summary>
        [WriteOnly] public NativeArray<int> output;

        private static readonly float3 up = new float3(0, 1, 0);
        /// <summary>
        /// Replaces the up vector in normal projection for cliff corners, tilting it toward
        /// negative z.
        /// </summary>
        private static readonly float3 cliff = new float3(0, 0.55f, -0.45f);
        private static readonly float3 zero = new float3(0, 0, 0);
        private static readonly float3 back = new float3(0, 0, -1);

        public void Execute()
        {
            int mapLength = worldLengthAndWidth.x;
            int mapWidth = worldLengthAndWidth.y;
            // The loop bound is the x component of worldLengthAndWidth, while mapWidth serves as
            // the row width for Coordinate.
            for (int worldIndex = 0; worldIndex < mapLength; worldIndex++)
            {
                Coordinate worldCoord = new Coordinate(worldIndex, mapWidth, mapLength);
                // World and grid layouts differ, so textures are read through world coordinates
                // and grid points through the converted grid coordinates.
                int gridIndex = SquareTerrainGenerator.WorldToGrid(worldIndex, mapWidth, gridWidth);
                Coordinate gridCoord = new Coordinate(gridIndex, gridWidth, grid.Length);
                // Only the center point's flag decides this; the neighbours used by the four quads
                // are read even if they are not marked to render.
                if (!grid[gridCoord.center].shouldRender) continue;
                // North, northeast, east quadrant; the next three calls rotate the same pattern
                // through southeast, southwest and northwest, so together they surround the center
                // point.
                Draw(
                    grid[gridCoord.center], grid[gridCoord.north], grid[gridCoord.northEast],
                    grid[gridCoord.east], textures[worldCoord.center], textures[worldCoord.north],
                    textures[worldCoord.northEast], textures[worldCoord.east]
                );
                Draw(
                    grid[gridCoord.center], grid[gridCoord.east], grid[gridCoord.southEast],
                    grid[gridCoord.south], textures[worldCoord.center], textures[worldCoord.east],
                    textures[worldCoord.southEast], textures[worldCoord.south]
                );
                Draw(
                    grid[gridCoord.center], grid[gridCoord.south], grid[gridCoord.southWest],
                    grid[gridCoord.west], textures[worldCoord.center], textures[worldCoord.south],
                    textures[worldCoord.southWest], textures[worldCoord.west]
                );
                Draw(
                    grid[gridCoord.center], grid[gridCoord.west], grid[gridCoord.northWest],
                    grid[gridCoord.north], textures[worldCoord.center], textures[worldCoord.west],
                    textures[worldCoord.northWest], textures[worldCoord.north]
                );
                // Written after each rendered cell. Since the mesh only grows, the last write
                // holds the final totals. If no cell renders, output is never written.
                output[0] = mesh.vertexCount;
                output[1] = mesh.triangleCount;
            }
        }

        private float3 Lean(SplatVertice v)
        {
            // With lean enabled the strength is 1.2 times the vertex's lean modifier, which is 1
            // for every vertex built here, giving 1.2.
            if (translator.disableLean) return v.position;
            return translator.Lean(v.position, 1.2f * v.leanModifier);
        }

        /// <summary>
        /// Returns 1 whatever the inputs, so v1 to v3 get the same modifier as v0.
        /// </summary>
        private float CalculateLeanModifier(SplatVertice from, SplatVertice to)
        {
            return 1;
        }

        private void Draw(
            GridPoint gp0, GridPoint gp1, GridPoint gp2, GridPoint gp3,
            int t0, int t1, int t2, int t3
        )
        {
            // A cliff corner takes its grid point's texture1 instead of the world texture. The
            // resulting four slots are shared by all four vertices, so each vertex's blend weights
            // index the same slots.
            int4 textures = new int4(
                gp0.isCliff ? gp0.texture1 : t0,
                gp1.isCliff ? gp1.texture1 : t1,
                gp2.isCliff ? gp2.texture1 : t2,
                gp3.isCliff ? gp3.texture1 : t3
            );
            SplatVertice v0 = new SplatVertice { position = gp0.position, normal = gp0.normal };
            SplatVertice v1 = new SplatVertice { position = gp1.position, normal = gp1.normal };
            SplatVertice v2 = new SplatVertice { position = gp2.position, normal = gp2.normal };
            SplatVertice v3 = new SplatVertice { position = gp3.position, normal = gp3.normal };
            v0.leanModifier = 1;
            v1.leanModifier = CalculateLeanModifier(v0, v1);
            v2.leanModifier = CalculateLeanModifier(v0, v2);
            v3.leanModifier = CalculateLeanModifier(v0, v3);
            v0 = v0.SetTextures(textures);
            v1 = v1.SetTextures(textures);
            v2 = v2.SetTextures(textures);
            v3 = v3.SetTextures(textures);
            // The center corner shows only slot x, its own texture.
            v0 = v0.SetBlends(new float4(1, 0, 0, 0));
            // math.normalize scales to unit length, not unit sum. Example: (0.5, 0.5, 0, 0)
            // becomes about (0.707, 0.707, 0, 0), and for a cliff (0.5, 1, 0, 0) becomes about
            // (0.447, 0.894, 0, 0).
            v1 = v1.SetBlends(math.normalize(new float4(
                0.5f,
                gp1.isCliff ? 1 : 0.5f,
                0,
                0
            )));
            // The diagonal corner mixes all four slots by how many corners share each texture; see
            // CalculateCornerBlend.
            v2 = v2.SetBlends(math.normalize(CalculateCornerBlend(
                textures.x, textures.y, textures.z, textures.w,
                gp1.isCliff, gp2.isCliff, gp3.isCliff
            )));
            // Mirror of v1, mixing slot x with slot w for the other orthogonal neighbour.
            v3 = v3.SetBlends(math.normalize(new float4(
                0.5f,
                0,
                0,
                gp3.isCliff ? 1 : 0.5f
            )));

            // Per-point occlusion travels in the extras channel and is interpolated with the other
            // attributes when the quad is subdivided.
            v0.channel1.extras = gp0.occlusion;
            v1.channel1.extras = gp1.occlusion;
            v2.channel1.extras = gp2.occlusion;
            v3.channel1.extras = gp3.occlusion;

            DrawDivisions(v0, v1, v2, v3, gp0, gp1, gp2, gp3);
        }

        /// <summary>
        /// Each component is (1 + number of other corners with the same texture) × 0.25. For
        /// components y, z and w, a cliff flag forces all three terms to 1, so that component
        /// becomes 1. Example: textures 5, 5, 7, 9 with no cliffs give (0.5, 0.5, 0.25, 0.25),
        /// which normalizes to about (0.632, 0.632, 0.316, 0.316).
        /// </summary>
        private static float4 CalculateCornerBlend(int t0, int t1, int t2, int t3, bool c1, bool c2, bool c3)
        {
            return new float4(
                (1 + (t1 == t0 ? 1 : 0) + (t2 == t0 ? 1 : 0) + (t3 == t0 ? 1 : 0)) * 0.25f,
                (1 + (t0 == t1 || c1 ? 1 : 0) + (t2 == t1 || c1 ? 1 : 0) + (t3 == t1 || c1 ? 1 : 0)) * 0.25f,
                (1 + (t0 == t2 || c2 ? 1 : 0) + (t1 == t2 || c2 ? 1 : 0) + (t3 == t2 || c2 ? 1 : 0)) * 0.25f,
                (1 + (t0 == t3 || c3 ? 1 : 0) + (t1 == t3 || c3 ? 1 : 0) + (t2 == t3 || c3 ? 1 : 0)) * 0.25f
            );
        }

        private void DrawDivisions(
            SplatVertice org0, SplatVertice org1, SplatVertice org2, SplatVertice org3,
            GridPoint gp0, GridPoint gp1, GridPoint gp2, GridPoint gp3
        )
        {
            // Flat quads with no detail request stay a single quad regardless of the divisions
            // setting.
            int d = gp0.needsDetails || gp1.needsDetails || gp2.needsDetails || gp3.needsDetails ? divisions : 1;
            // Also covers a divisions value of zero or below, which would otherwise make the step
            // 1/d meaningless.
            if (d <= 1)
            {
                org0.position = Lean(org0);
                org1.position = Lean(org1);
                org2.position = Lean(org2);
                org3.position = Lean(org3);
                float3 up0 = gp0.isCliff ? cliff : up;
                float3 up1 = gp1.isCliff ? cliff : up;
                float3 up2 = gp2.isCliff ? cliff : up;
                float3 up3 = gp3.isCliff ? cliff : up;
                org0 = ProjectNormals(org0, up0, up1, up2, up3);
                org1 = ProjectNormals(org1, up0, up1, up2, up3);
                org2 = ProjectNormals(org2, up0, up1, up2, up3);
                org3 = ProjectNormals(org3, up0, up1, up2, up3);
                Draw(org0, org1, org2, org3);
                return;
            }
            // Sub-quad corners are points in the unit square spanned by the four original
            // vertices. Example with d = 3: cell x = 1, y = 2 has a = (0.333, 0.667) and c =
            // (0.667, 1).
            float step = 1f / d;
            for (int x = 0; x < d; x++)
            {
                for (int y = 0; y < d; y++)
                {
                    float2 a = new float2(step * x, step * y);
                    float2 b = new float2(step * x, step * (y + 1));
                    float2 c = new float2(step * (x + 1), step * (y + 1));
                    float2 e = new float2(step * (x + 1), step * y);
                    
                    // Easing strength is interpolated bilinearly per sub-corner, so the four grid
                    // points' strengths fade across the quad rather than jumping.
                    float w1 = SplatVerticeExtensions.Blerp(
                        gp0.easingStrength, gp1.easingStrength, gp2.easingStrength, gp3.easingStrength, a
                    );
                    float w2 = SplatVerticeExtensions.Blerp(
                        gp0.easingStrength, gp1.easingStrength, gp2.easingStrength, gp3.easingStrength, b
                    );
                    float w3 = SplatVerticeExtensions.Blerp(
                        gp0.easingStrength, gp1.easingStrength, gp2.easingStrength, gp3.easingStrength, c
                    );
                    float w4 = SplatVerticeExtensions.Blerp(
                        gp0.easingStrength, gp1.easingStrength, gp2.easingStrength, gp3.easingStrength, e
                    );
                    // Interpolation uses the un-leaned original corners, and lean is applied
                    // afterwards to each sub-vertex on its own.
                    SplatVertice v1 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, a, easing, w1);
                    SplatVertice v2 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, b, easing, w2);
                    SplatVertice v3 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, c, easing, w3);
                    SplatVertice v4 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, e, easing, w4);
                    v1.position = Lean(v1);
                    v2.position = Lean(v2);
                    v3.position = Lean(v3);
                    v4.position = Lean(v4);
                    // The cliff-or-up choice is per original grid point, so every sub-quad of one
                    // quad projects against the same four vectors.
                    float3 up1 = gp0.isCliff ? cliff : up;
                    float3 up2 = gp1.isCliff ? cliff : up;
                    float3 up3 = gp2.isCliff ? cliff : up;
                    float3 up4 = gp3.isCliff ? cliff : up;
                    v1 = ProjectNormals(v1, up1, up2, up3, up4);
                    v2 = ProjectNormals(v2, up1, up2, up3, up4);
                    v3 = ProjectNormals(v3, up1, up2, up3, up4);
                    v4 = ProjectNormals(v4, up1, up2, up3, up4);
                    Draw(v1, v2, v3, v4);
                }
            }
        }

        private void Draw(SplatVertice v0, SplatVertice v1, SplatVertice v2, SplatVertice v3)
        {
            // The flag depends only on the height difference between v0 and v2. It is passed to
            // both calls so vertices and normals use the same orientation.
            bool flipped = Math.Abs(v0.position.y - v2.position.y) > 0.01f;
            mesh.AddQuad(v0, v1, v2, v3, flipped);
            mesh.AddQuadNormals(v0.normal, v1.normal, v2.normal, v3.normal, flipped);
        }

        /// <summary>
        /// Projects onto four per-corner vectors, with the second four slots set to zero, and then
        /// computes projected normals using uvScale.
        /// </summary>
        private SplatVertice ProjectNormals(SplatVertice v, float3 n0, float3 n1, float3 n2, float3 n3)
        {
            v = v.SetProjection(n0, n1, n2, n3, zero, zero, zero, zero);
            v = v.ProjectNormals(uvScale);
            return v;
        }
    }
}
