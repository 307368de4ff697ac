/*
 * Generates one chunk's water mesh. SquareWaterGenerator fills padded per-point buffers with water
 * flags, texture indices and heights, then runs SquareWaterGeneratorJob synchronously and converts
 * the resulting NativeMesh into a Unity Mesh. The buffers cover the chunk plus a one-point skirt
 * on every side, so edge points can read neighbours. For every interior point, the job draws up to
 * four level quads reaching halfway toward its neighbours. Each quad is perturbed, leaned,
 * textured, optionally subdivided and appended to the mesh. The generator owns all native buffers;
 * they are reused between Generate calls and freed only in Dispose.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    /// <summary>
    /// Reads only the padded buffers it is given and writes quads into mesh. Generate clears the
    /// mesh before scheduling the job.
    /// </summary>
    [BurstCompile]
    public struct SquareWaterGeneratorJob : IJob
    {
        [ReadOnly] public float uvScale;
        /// <summary>
        /// Row width of the padded buffers (chunk size + 2), used to find neighbours by index.
        /// </summary>
        [ReadOnly] public int indexWidth;
        [ReadOnly] public float perturbFreq;
        [ReadOnly] public float perturbStrength;
        /// <summary>
        /// Sub-quads per side; it is a float, so the loops compare integers against it and step is
        /// 1/divisions.
        /// </summary>
        [ReadOnly] public float divisions;
        [ReadOnly] public SplatVerticeEasing easing;
        [ReadOnly] public NativeArray<float3> worldPositions;
        [ReadOnly] public NativeArray<byte> waterTextures;
        [ReadOnly] public NativeArray<bool> waterTiles;
        [ReadOnly] public NativeArray<bool> shouldRender;
        public NativeMesh mesh;
        public Translator translator;

        private static readonly float3 up = new float3(0, 1, 0);

        /// <summary>
        /// Blend weights for the four vertices of one water quad, one TextureBlend per vertex.
        /// </summary>
        private struct TextureSet
        {
            public TextureBlend set0;
            public TextureBlend set1;
            public TextureBlend set2;
            public TextureBlend set3;
        }

        public void Execute()
        {
            // Skirt points are never drawn; they only serve as neighbours.
            for (int index = 0; index < worldPositions.Length; index++)
            {
                if (!shouldRender[index]) continue;
                Draw(index);
            }
        }

        /// <summary>
        /// A quadrant is drawn when the center or any of its three neighbours is water, so a land
        /// point next to water still gets water reaching toward it. Every call passes flipped as
        /// true.
        /// </summary>
        private void Draw(int index)
        {
            Coordinate coord = new Coordinate(index, indexWidth, worldPositions.Length);
            bool t0 = waterTiles[coord.center];
            if (t0 || waterTiles[coord.south] || waterTiles[coord.southWest] || waterTiles[coord.west])
                Draw(coord.center, coord.south, coord.southWest, coord.west, true);
            if (t0 || waterTiles[coord.west] || waterTiles[coord.northWest] || waterTiles[coord.north])
                Draw(coord.center, coord.west, coord.northWest, coord.north, true);
            if (t0 || waterTiles[coord.north] || waterTiles[coord.northEast] || waterTiles[coord.east])
                Draw(coord.center, coord.north, coord.northEast, coord.east, true);
            if (t0 || waterTiles[coord.east] || waterTiles[coord.southEast] || waterTiles[coord.south])
                Draw(coord.center, coord.east, coord.southEast, coord.south, true);
        }

        /// <summary>
        /// Returns the smallest non-negative value, or 127 when every value is negative or the list
        /// is empty.
        /// </summary>
        private static sbyte GetSmallestValue(params sbyte[] bytes)
        {
            sbyte q = 127;
            for (int i = 0; i < bytes.Length; i++)
            {
                sbyte v = bytes[i];
                if (v < 0) continue;
                if (v < q) q = v;
            }
            return q;
        }

        /// <summary>
        /// The d values use the same rule as the terrain corner blend: 1 plus the number of other
        /// corners with the same texture, over 4. Example: bytes 8, 8, 9, 8 give d0 = 0.75, d1 =
        /// 0.75, d2 = 0.25, d3 = 0.75.
        /// </summary>
        private TextureSet CreateTextureSet(int index0, int index1, int index2, int index3)
        {
            byte t0 = waterTextures[index0];
            byte t1 = waterTextures[index1];
            byte t2 = waterTextures[index2];
            byte t3 = waterTextures[index3];
            float d0 = (1 + (t1 == t0 ? 1 : 0) + (t2 == t0 ? 1 : 0) + (t3 == t0 ? 1 : 0)) / 4f;
            float d1 = (1 + (t0 == t1 ? 1 : 0) + (t2 == t1 ? 1 : 0) + (t3 == t1 ? 1 : 0)) / 4f;
            float d2 = (1 + (t0 == t2 ? 1 : 0) + (t1 == t2 ? 1 : 0) + (t3 == t2 ? 1 : 0)) / 4f;
            float d3 = (1 + (t0 == t3 ? 1 : 0) + (t1 == t3 ? 1 : 0) + (t2 == t3 ? 1 : 0)) / 4f;
            // set0 is the center vertex, set1 and set3 are the midpoints toward the two orthogonal
            // neighbours, and set2 is the midpoint toward the diagonal, which alone uses the
            // counted weights.
            return new TextureSet
            {
                set0 = new TextureBlend(t0, t1, t2, t3, 0.50f, 0.25f, 0, 0.25f, false),
                set1 = new TextureBlend(t0, t1, t2, t3, 0.50f, 0.50f, 0, 0, false),
                set2 = new TextureBlend(t0, t1, t2, t3, d0, d1, d2, d3, false),
                set3 = new TextureBlend(t0, t1, t2, t3, 0.50f, 0, 0, 0.50f, false)
            };
        }

        /// <summary>
        /// index0 is always the center point and the other three are a neighbour, the diagonal and
        /// the next neighbour.
        /// </summary>
        private void Draw(int index0, int index1, int index2, int index3, bool flipped)
        {
            float3 v0 = worldPositions[index0];
            float3 v1 = worldPositions[index1];
            float3 v2 = worldPositions[index2];
            float3 v3 = worldPositions[index3];
            // All four corners drop to the lowest height, so each quad is level. Example: heights
            // 2, 3, 2.5, 3 all become 2.
            float floor = math.min(v0.y, math.min(v1.y, math.min(v2.y, v3.y)));
            v0.y = floor;
            v1.y = floor;
            v2.y = floor;
            v3.y = floor;
            SplatVertice sv0 = new SplatVertice
            {
                position = GeneratorTools.Perturb(v0, perturbFreq, perturbStrength)
            };
            // Corners 1 to 3 sit halfway from the center toward each neighbour, so the four
            // quadrants of a point tile the area around it without overlapping the quads of
            // adjacent points.
            SplatVertice sv1 = new SplatVertice
            {
                position = GeneratorTools.Perturb(math.lerp(v0, v1, 0.50f), perturbFreq, perturbStrength)
            };
            SplatVertice sv2 = new SplatVertice
            {
                position = GeneratorTools.Perturb(math.lerp(v0, v2, 0.50f), perturbFreq, perturbStrength)
            };
            SplatVertice sv3 = new SplatVertice
            {
                position = GeneratorTools.Perturb(math.lerp(v0, v3, 0.50f), perturbFreq, perturbStrength)
            };
            // Fixed lean modifier 1, so lean strength is 1.2 wherever the translator has lean
            // enabled.
            sv0.leanModifier = 1;
            sv1.leanModifier = 1;
            sv2.leanModifier = 1;
            sv3.leanModifier = 1;
            sv0.position = Lean(sv0);
            sv1.position = Lean(sv1);
            sv2.position = Lean(sv2);
            sv3.position = Lean(sv3);
            // Texturing follows perturbation and lean, which only move positions.
            TextureSet set = CreateTextureSet(index0, index1, index2, index3);
            sv0 = sv0.SetTexturesAndBlend(set.set0);
            sv1 = sv1.SetTexturesAndBlend(set.set1);
            sv2 = sv2.SetTexturesAndBlend(set.set2);
            sv3 = sv3.SetTexturesAndBlend(set.set3);
            sv0 = sv0.ProjectNormals(up, uvScale);
            sv1 = sv1.ProjectNormals(up, uvScale);
            sv2 = sv2.ProjectNormals(up, uvScale);
            sv3 = sv3.ProjectNormals(up, uvScale);
            // Water uses a constant 1 in the extras channel where terrain stores occlusion.
            sv0.channel1.extras = 1;
            sv1.channel1.extras = 1;
            sv2.channel1.extras = 1;
            sv3.channel1.extras = 1;
            DrawDivisions(sv0, sv1, sv2, sv3, flipped);
        }

        /// <summary>
        /// Unlike the terrain job, corners arrive already leaned and sub-vertices are not leaned
        /// again. Normals are re-projected after interpolation because interpolated vertices need
        /// their own projection.
        /// </summary>
        private void DrawDivisions(
            SplatVertice org0, SplatVertice org1, SplatVertice org2, SplatVertice org3,
            bool flipped
        )
        {
            // With divisions 1 this emits exactly the input quad; with 3 it emits 9 sub-quads of
            // side 1/3.
            float step = 1f / divisions;
            for (int x = 0; x < divisions; x++)
            {
                for (int y = 0; y < divisions; y++)
                {
                    float2 uv0 = new float2(step * x, step * y);
                    float2 uv1 = new float2(step * x, step * (y + 1));
                    float2 uv2 = new float2(step * (x + 1), step * (y + 1));
                    float2 uv3 = new float2(step * (x + 1), step * y);
                    // A weight of 1 is passed to every Blerp, so easing applies uniformly with no
                    // per-point strength.
                    SplatVertice v1 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, uv0, easing, 1f);
                    SplatVertice v2 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, uv1, easing, 1f);
                    SplatVertice v3 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, uv2, easing, 1f);
                    SplatVertice v4 = SplatVerticeExtensions.Blerp(org0, org1, org2, org3, uv3, easing, 1f);
                    v1 = v1.ProjectNormals(up, uvScale);
                    v2 = v2.ProjectNormals(up, uvScale);
                    v3 = v3.ProjectNormals(up, uvScale);
                    v4 = v4.ProjectNormals(up, uvScale);
                    // Only AddQuad is called; no separate AddQuadNormals call is made for water.
                    mesh.AddQuad(v1, v2, v3, v4, flipped);
                }
            }
        }

        private float3 Lean(SplatVertice v)
        {
            if (translator.disableLean) return v.position;
            return translator.Lean(v.position, 1.2f * v.leanModifier);
        }
    }

    /// <summary>
    /// Implements IChunkMeshGenerator and IDisposable. Each instance holds persistent native
    /// buffers sized for one chunk with its skirt, so Dispose must be called to release them.
    /// </summary>
    public class SquareWaterGenerator : IChunkMeshGenerator, IDisposable
    {
        private readonly CartographySettings _cartographySettings;
        private readonly ICartographyConverter _converter;
        private readonly CartographyRenderer _map;
        private NativeMesh _nativeMesh;
        private NativeArray<float3> _nativeWorldPositions;
        private NativeArray<byte> _nativeWaterTextures;
        private NativeArray<bool> _nativeWaterTiles;
        private NativeArray<bool> _nativeShouldRender;
        private readonly WaterGeneratorSettings _settings;
        private int _indexWidth;
        private SplatVerticeEasing _easings;

        public SquareWaterGenerator(
            CartographySettings cartographySettings, ICartographyConverter converter, CartographyRenderer map,
            WaterGeneratorSettings settings
        )
        {
            _cartographySettings = cartographySettings;
            _converter = converter;
            _map = map;
            // One extra point on each side of the chunk: for ChunkSize 16 this gives 18 × 18 = 324
            // points and a mesh capacity of 324 × 6 × 4 = 7776.
            int vertexCount = (_converter.ChunkSize + 2) * (_converter.ChunkSize + 2);
            _nativeMesh =
                new NativeMesh(vertexCount * 6 * 4, Allocator.Persistent);
            // allocate extra vertexes to account for chunk skirt
            _nativeWorldPositions = new NativeArray<float3>(
                vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory
            );
            _nativeWaterTextures = new NativeArray<byte>(vertexCount, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            _nativeWaterTiles = new NativeArray<bool>(vertexCount, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            _nativeShouldRender = new NativeArray<bool>(vertexCount, Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            _settings = settings;
            // Must match the row stride used when Generate writes the padded buffers.
            _indexWidth = _converter.ChunkSize + 2;
            // Every eased channel is linear in both groups, so Blerp on water behaves as plain
            // bilinear interpolation.
            EasingGroup group = new EasingGroup
            {
                a = EasingsType.Linear,
                b = EasingsType.Linear
            };
            _easings = new SplatVerticeEasing
            {
                Blend = group, Height = group, Occlusion = group, Position = group
            };
        }

        /// <summary>
        /// Maps the global quality setting to sub-quads per side: High 3, Medium 2, and 1 for
        /// everything else.
        /// </summary>
        private int GetDivisions()
        {
            switch (CartographyConstants.quality)
            {
                case CartographyQuality.High:
                    return 3;
                case CartographyQuality.Medium:
                    return 2;
                case CartographyQuality.Low:
                    return 1;
                case CartographyQuality.Lowest:
                    return 1;
                default:
                    return 1;
            }
        }

        public Mesh Generate(TileChunk chunk)
        {
            // The buffer was allocated uninitialized and is reused between chunks, so every flag
            // is reset before the interior ones are set again.
            for (int x = 0; x < _nativeShouldRender.Length; x++)
            {
                _nativeShouldRender[x] = false;
            }

            // chunk.Size is correct here, we want to generate a skirt around the chunk
            // that also happens to be 1 unit wider for easier calculation
            for (int x = -1; x <= chunk.Size.x; x++)
            {
                for (int y = -1; y <= chunk.Size.y; y++)
                {
                    // Shifts x and y by one so the skirt at −1 maps to index 0.
                    int index = (x + 1) + (y + 1) * (_converter.ChunkSize + 2);
                    int2 worldPoint = chunk.Point + new int2(x, y);
                    // clamp so the skirt is adjacent to edge particles
                    int mi = math.clamp(worldPoint.x, 0, _map.Width - 1) +
                             math.clamp(worldPoint.y, 0, _map.Height - 1) * _map.Width;
                    byte water = _map.GetWater(mi);
                    // Texture byte is theme × 2 plus (water − 1) when water is above 1, with 2
                    // taken back off for water 3. Example: theme 4 gives 8 for water 0 or 1, 9 for
                    // water 2 and 8 for water 3.
                    int wat = _map.GetTheme(mi) * 2 + math.max(0, water - 1);
                    if (water == 3) wat -= 2;
                    _nativeWaterTextures[index] = (byte) wat;
                    _nativeWaterTiles[index] = water > 0;
                    // Skirt points get data but remain unrendered.
                    _nativeShouldRender[index] = x >= 0 && x < chunk.Size.x && y >= 0 && y < chunk.Size.y;
                    // Only x and z are kept from PointToWorld; the height is replaced by elevation
                    // steps, and water points are raised by WaterLevel steps.
                    float3 position = _converter.Translator.PointToWorld(worldPoint, 0);
                    position.y = _converter.ElevationStep * _map.GetElevation(mi);
                    if (water > 0)
                    {
                        position.y += _converter.ElevationStep * _settings.WaterLevel;
                    }

                    _nativeWorldPositions[index] = position;
                }
            }

            // The mesh is shared across calls, so it is cleared before each job fills it again.
            _nativeMesh.Clear();
            SquareWaterGeneratorJob job = new SquareWaterGeneratorJob
            {
                uvScale = _settings.UvScale,
                indexWidth = _indexWidth,
                perturbFreq = _settings.PerturbFreq,
                perturbStrength = _settings.PerturbStrength,
                divisions = GetDivisions(),
                easing = _easings,
                worldPositions = _nativeWorldPositions,
                waterTextures = _nativeWaterTextures,
                waterTiles = _nativeWaterTiles,
                shouldRender = _nativeShouldRender,
                mesh = _nativeMesh,
                translator = _converter.Translator
            };
            // Completing at once keeps the job and the main thread from touching the shared
            // buffers at the same time, and lets ToMesh read the finished counts.
            JobHandle handle = job.Schedule();
            handle.Complete();
            // Uses the mesh's own vertex and triangle counts so only the filled part is converted.
            Mesh r = _nativeMesh.ToMesh(_settings.SmoothnessAngle, _nativeMesh.vertexCount, _nativeMesh.triangleCount);
            r.name = $"Square Water ({chunk.Point})";
            return r;
        }

        /// <summary>
        /// Frees every native buffer allocated in the constructor; the generator cannot be used
        /// after this.
        /// </summary>
        public void Dispose()
        {
            _nativeMesh.Dispose();
            _nativeWorldPositions.Dispose();
            _nativeWaterTextures.Dispose();
            _nativeWaterTiles.Dispose();
            _nativeShouldRender.Dispose();
        }
    }
}
