/*
 * Builds the terrain mesh of a hexagonal grid chunk by running HexagonalTerrainJob and waiting for
 * it to finish. The constructor fixes the settings and copies the translator's world-space corners
 * into a persistent native array once. Every Generate call then hands that array and a shared
 * two-slot output buffer to a new job, and reads back the counts the job wrote. InternalDispose
 * frees both arrays, so no Generate call may follow it.
 */
using System;
using System.Runtime.CompilerServices;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using float4 = Unity.Mathematics.float4;

namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    public class HexagonalTerrainGenerator : AbstractChunkGenerator
    {
        [Serializable]
        public struct Settings
        {
            public float smoothnessAngle;
            public float uvScale;
            public int divisions; //How much should each tile be subdivided
            public float  maxHeight;
        }

        /// <summary>
        /// maxHeight is this many elevation steps, so an ElevationStep of 0.5 gives a maxHeight of
        /// 1.5.
        /// </summary>
        public const int maxHeightMod = 3;
        
        private Settings _settings;
        private NativeArray<int> _output;
        private NativeArray<float3> _nativeCorners;
        private byte[] _ignoreForDecorations;

        public HexagonalTerrainGenerator(CartographySettings cartographySettings, ICartographyConverter converter, CartographyRenderer map, float smoothnessAngle, float uvScale, int divisions)
            : base(cartographySettings, converter, map)
        {
            _settings = new Settings
            {
                smoothnessAngle = smoothnessAngle,
                uvScale = uvScale,
                divisions = divisions,
                maxHeight = converter.ElevationStep * maxHeightMod
            };

            // Slot 0 receives the vertex count and slot 1 the triangle count; the array is reused
            // by every job until InternalDispose.
            _output = new NativeArray<int>(2, Allocator.Persistent);
            _ignoreForDecorations = new byte[] {6, 7, 8, 11};
            
            // Corner positions are copied here once, so each job reads the same native buffer
            // instead of asking the translator on every call.
            _nativeCorners = new NativeArray<float3>(_converter.Translator.cornerCount, Allocator.Persistent);
            for (int i = 0; i < _converter.Translator.cornerCount; i++)
                _nativeCorners[i] = _converter.Translator.GetWorldSpaceCorner(i);
        }

        protected override float smoothnessAngle => _settings.smoothnessAngle;
        protected override byte[] ignoredDecorations => _ignoreForDecorations;

        protected override GenerationResult Generate(NativeList<TerrainPointContainer> nativePoints,
            NativeMesh nativeMesh, int wantedPointCount)
        {
            var job = new HexagonalTerrainJob
            {
                translator = _converter.Translator,
                terrainPoints = nativePoints.AsArray(),
                corners = _nativeCorners,
                wantedPointCount = wantedPointCount,
                settings = _settings,
                mesh = nativeMesh,
                output = _output
            };

            // Complete blocks until the job has run, so the counts read below are this call's.
            var jobHandle = job.Schedule();
            jobHandle.Complete();

            return new GenerationResult
            {
                vertexCount = job.output[0],
                triangleCount = job.output[1],
            };
        }

        protected override void InternalDispose()
        {
            // Both arrays use Allocator.Persistent and are freed nowhere else.
            _output.Dispose();
            _nativeCorners.Dispose();
        }
    }
}
