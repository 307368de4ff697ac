/*
 * Builds a flat water surface mesh for a chunk of hexagonal terrain cells. The generator copies
 * the translator's world-space corners into a persistent native array once. Each run then fills a
 * Burst job with the chunk's points, that array, the settings and a shared two-slot output array,
 * runs the job to completion and reads two counts back. The job walks the points in order and
 * triangulates each qualifying cell into six sectors. InternalDispose releases both native arrays.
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
using static Unity.Mathematics.math;

namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    public class HexagonalWaterGenerator : AbstractChunkGenerator
    {
        [Serializable]
        public struct Settings
        {
            public float smoothnessAngle;
            public float uvScale;
            /// <summary>
            /// Written into the y of every water vertex, so the surface is one plane at this height
            /// until leaning is applied.
            /// </summary>
            public float offset;
        }
        
        private Settings _settings;
        private NativeArray<int> _output;
        private NativeArray<float3> _nativeCorners;
        private byte[] _ignoreForDecorations;

        public HexagonalWaterGenerator(
            CartographySettings cartographySettings,
            ICartographyConverter converter,
            CartographyRenderer map,
            float smoothnessAngle, 
            float uvScale,
            float offset
        ) : base(cartographySettings, converter, map)
        {
            this._settings = new Settings()
            {
                smoothnessAngle = smoothnessAngle,
                uvScale = uvScale,
                offset = offset
            };
            // Slot 0 receives the vertex count and slot 1 the triangle count; the array is reused
            // across runs.
            this._output = new NativeArray<int>(2, Allocator.Persistent);
            // The job indexes this array by a direction value and by its successor, so it needs a
            // corner for each direction.
            this._nativeCorners = new NativeArray<float3>(_converter.Translator.cornerCount, Allocator.Persistent);
            for (int i = 0; i < _converter.Translator.cornerCount; ++i)
            {
                this._nativeCorners[i] = _converter.Translator.GetWorldSpaceCorner(i);
            }
        }
        
        //----------------------------------------------------------------------

        protected override float smoothnessAngle => _settings.smoothnessAngle;
        protected override byte[] ignoredDecorations => _ignoreForDecorations;
        
        //----------------------------------------------------------------------

        protected override GenerationResult Generate(NativeList<TerrainPointContainer> nativePoints, NativeMesh nativeMesh, int wantedPointCount)
        {
            HexagonalWaterJob job = new HexagonalWaterJob()
            {
                translator = _converter.Translator,
                terrainPoints = nativePoints.AsArray(),
                corners = this._nativeCorners,
                wantedPointCount = wantedPointCount,
                settings = _settings,
                mesh = nativeMesh,
                output = _output
            };
            // Completing at once makes Generate synchronous; job.output is the same native array
            // as _output, and it can only be read after Complete.
            JobHandle jobHandle = job.Schedule();
            jobHandle.Complete();
            
            return new GenerationResult()
            {
                vertexCount = job.output[0], 
                triangleCount = job.output[1]
            };
        }

        protected override void InternalDispose()
        {
            this._output.Dispose();
            this._nativeCorners.Dispose();
        }
    }
    
    /// <summary>
    /// All inputs are read only; the job writes only into mesh and the two output slots.
    /// </summary>
    [BurstCompile]
    public struct HexagonalWaterJob : IJob
    {
        [ReadOnly] public Translator translator;
        [ReadOnly] public NativeArray<TerrainPointContainer> terrainPoints;
        [ReadOnly] public NativeArray<float3> corners;
        [ReadOnly] public int wantedPointCount;
        [ReadOnly] public HexagonalWaterGenerator.Settings settings;
        
        public NativeMesh mesh;
        [WriteOnly] public NativeArray<int> output;

        /// <summary>
        /// Points are processed in list order, so the captured counts cover the geometry of the
        /// first wantedPointCount points, although later points are still added to the mesh.
        /// </summary>
        public void Execute()
        {
            int counter = 0;
            for (int i = 0; i < terrainPoints.Length; ++i)
            {
                TerrainPointContainer container = terrainPoints[i];
                // A dry off-map cell is still meshed when any neighbour holds water, for example
                // water only in neighbor4, so the surface carries on past the map edge.
                if (container.center.water > 0 ||
                    (
                        !container.center.isWithinMap
                        && (
                               container.neighbor1.water > 0 || container.neighbor2.water > 0 ||
                               container.neighbor3.water > 0 || container.neighbor4.water > 0 ||
                               container.neighbor5.water > 0 || container.neighbor6.water > 0
                           )
                    )
                )
                {
                    for (HexDirection directions = HexDirection.NE; directions <= HexDirection.NW; ++directions)
                    {
                        TriangulatePlain(container, directions);
                    }
                }

                // Every point is counted, meshed or not; if wantedPointCount is never reached, the
                // output slots keep their earlier contents.
                counter++;
                if (counter == wantedPointCount)
                {
                    output[0] = mesh.vertexCount;
                    output[1] = mesh.triangleCount;
                }
            }
        }

        private static readonly float3 up = new float3(0.0f, 1.0f, 0.0f);
        private static readonly float3 zero = new float3(0.0f, 0.0f, 0.0f);
        
        /// <summary>
        /// One sector is built from three parts: an inner triangle toward two corners, a strip
        /// toward neighbour, and a corner triangle shared with neighbour and neighbourNext.
        /// </summary>
        void TriangulatePlain (TerrainPointContainer container, HexDirection direction)
        {
            TerrainPoint center = container.center;
            TerrainPoint neighbour = container.GetNeighbour((int) direction);
            TerrainPoint neighbourNext = container.GetNeighbour((int) direction.Next());
            TerrainPoint neighbourNextNext = container.GetNeighbour((int) direction.Next().Next());
            
            float3 bridge = GetBridge(direction);
            float3 bridgeNext = GetBridge(direction.Next());

                
            // Positions start from the unleaned centre and are leaned only when triangles are
            // emitted.
            SplatVertice v1 = new SplatVertice { position = center.positionWithoutLean};
            SplatVertice v2 = new SplatVertice { position = v1.position + corners[(int) direction] * solidFactor };
            SplatVertice v3 = new SplatVertice { position = v1.position + corners[(int) direction.Next()] * solidFactor };
            SplatVertice v4 = new SplatVertice { position = v2.position + bridge };
            SplatVertice v5 = new SplatVertice { position = v3.position + bridge };
            SplatVertice v6 = new SplatVertice { position = v3.position + bridgeNext };

            v1.position.y = settings.offset;
            v2.position.y = settings.offset;
            v3.position.y = settings.offset;
            v4.position.y = settings.offset;
            v5.position.y = settings.offset;
            v6.position.y = settings.offset;
            
            // Each vertex holds the same three textures, and the blend weights below pick the
            // slot: v1 to v3 show the centre, v4 and v5 the neighbour, v6 the next neighbour, so
            // colour blends across the strip and the corner.
            byte c1 = center.waterTexture;
            byte c2 = neighbour.waterTexture;
            byte c3 = neighbourNext.waterTexture;
            
            v1 = v1.SetTextures(c1, c2, c3, 0);
            v2 = v2.SetTextures(c1, c2, c3, 0);
            v3 = v3.SetTextures(c1, c2, c3, 0);
            v4 = v4.SetTextures(c1, c2, c3, 0);
            v5 = v5.SetTextures(c1, c2, c3, 0);
            v6 = v6.SetTextures(c1, c2, c3, 0);


            v1 = v1.SetBlends(1.0f, 0.0f, 0.0f, 0.0f);
            v2 = v2.SetBlends(1.0f, 0.0f, 0.0f, 0.0f);
            v3 = v3.SetBlends(1.0f, 0.0f, 0.0f, 0.0f);
            v4 = v4.SetBlends(0.0f, 1.0f, 0.0f, 0.0f);
            v5 = v5.SetBlends(0.0f, 1.0f, 0.0f, 0.0f);
            v6 = v6.SetBlends(0.0f, 0.0f, 1.0f, 0.0f);
            
            // Each vertex gets an up normal and zero offsets, a straight vertical projection for
            // the flat plane.
            v1 = v1.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v1 = v1.ProjectNormals(settings.uvScale);
            
            v2 = v2.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v2 = v2.ProjectNormals(settings.uvScale);
            
            v3 = v3.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v3 = v3.ProjectNormals(settings.uvScale);
            
            v4 = v4.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v4 = v4.ProjectNormals(settings.uvScale);

            v5 = v5.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v5 = v5.ProjectNormals(settings.uvScale);

            v6 = v6.SetProjection(up, up, up, up, zero, zero, zero, zero);
            v6 = v6.ProjectNormals(settings.uvScale);
            
            // The inner triangle is emitted for every meshed cell.
            AddTriangle(v1, v2, v3);
            
            // Each strip and corner is drawn once, by the highest ranked of the cells sharing it
            // (see Rank); among equals the owner draws it as on land (strips NE, E and SE, corners
            // NE and E), and of two equals at a corner the one that has the other as its
            // neighbour in this direction.
            int rank = Rank(center);
            // Example: a wet in-map centre (3) next to a wet off-map neighbour (2) draws the
            // strip, and the neighbour, seeing 2 below 3, skips it; between two ranks of 3 the
            // strip comes from the side whose direction is NE, E or SE.
            int rank1 = Rank(neighbour);
            int rank2 = Rank(neighbourNext);
            if (rank > rank1 || (rank == rank1 && direction <= HexDirection.SE))
            {
                AddQuad(v2, v4, v5, v3);
            }
            // The corner needs a rank at least as high as neighbour's; with ranks 3, 3, 2 the
            // centre draws it, and with 3, 3, 3 only in directions NE and E.
            if (rank >= rank1 && (rank > rank2 || (rank == rank2 && rank == rank1 && direction <= HexDirection.E)))
            {
                AddTriangle(v3, v5, v6);
            }
        }

        /// <summary>
        /// Wet cells inside the map rank first, then wet cells outside it, then dry cells outside
        /// it (meshed when they touch water); dry cells inside the map are never meshed.
        /// </summary>
        private static int Rank(TerrainPoint point) => point.water > 0 ? (point.isWithinMap ? 3 : 2) : (point.isWithinMap ? 0 : 1);

        /// <summary>
        /// Leans each vertex with factor 1 only after all flat positions have been derived, then
        /// appends the triangle; AddQuad does the same for four vertices.
        /// </summary>
        private void AddTriangle(SplatVertice v0, SplatVertice v1, SplatVertice v2)
        {
            v0.position = translator.Lean(v0.position, 1);
            v1.position = translator.Lean(v1.position, 1);
            v2.position = translator.Lean(v2.position, 1);
            mesh.AddTriangle(v0, v1, v2);
        }
        
        private void AddQuad(
            SplatVertice v0, SplatVertice v1, SplatVertice v2, SplatVertice v3
        )
        {
            v0.position = translator.Lean(v0.position, 1);
            v1.position = translator.Lean(v1.position, 1);
            v2.position = translator.Lean(v2.position, 1);
            v3.position = translator.Lean(v3.position, 1);
            mesh.AddQuad(v0, v1, v2, v3);
        }
        
        /// <summary>
        /// Half the sum of the direction's two corners; corners (1,0,0) and (0.5,0,0.866) give a
        /// bridge of (0.75,0,0.433).
        /// </summary>
        private float3 GetBridge(HexDirection direction) {
            return (corners[(int) direction] + corners[(int) direction.Next()]) * blendFactor;
        }

        /// <summary>
        /// With both factors at 0.5, v4 = centre + 0.5·corner + 0.5·(corner + nextCorner);
        /// solidFactor moves the inner edge of the strip and blendFactor its width.
        /// </summary>
        private const float solidFactor = 0.5f;
        private const float blendFactor = 0.5f;
    }
}
