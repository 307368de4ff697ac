/*
 * Builds a flat, upward-facing mesh with one colored polygon per grid cell. Add converts each cell
 * to a world position and stores it beside its color in persistent native lists. Generate runs a
 * Burst job to completion that writes into a reused NativeMesh, converts it with ToMesh and
 * empties every native buffer. Square translators take the four-corner quad path; any other type
 * is fanned into triangles around the cell center. Dispose releases the persistent allocations.
 */
using System;
using Fennelia.Cartography.Common;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    public class SimpleTileMeshGenerator : ISimpleMeshGenerator, IDisposable
    {
        [BurstCompile]
        private struct Job : IJob
        {
            private static readonly float3 up = new float3(0, 1, 0);

            public NativeMesh nativeMesh;
            
            [ReadOnly]
            public NativeList<float3> worldPoints;
            [ReadOnly]
            public NativeList<Color> colors;

            [ReadOnly]
            public Translator translator;

            public void Execute()
            {
                for (var n = 0; n < worldPoints.Length; n++)
                {
                    var worldPoint = worldPoints[n];
                    // colors is read in step with worldPoints; Add keeps both lists the same
                    // length.
                    var color = colors[n];
                    // One triangle per edge from the center: a six-corner cell gives six
                    // triangles.
                    for (var corner = 0; corner < translator.cornerCount; corner++)
                    {
                        var a = worldPoint + translator.GetWorldSpaceCorner(corner);
                        // The last corner pairs with corner 0 to close the fan.
                        var b = worldPoint + translator.GetWorldSpaceCorner(corner < translator.cornerCount - 1 ? corner + 1 : 0);
                        nativeMesh.AddTriangle(worldPoint, a, b, color);
                        nativeMesh.AddTriangleNormal(up, up, up);
                    }
                }
            }
        }
        
        [BurstCompile]
        private struct QuadJob : IJob
        {
            private static readonly float3 up = new float3(0, 1, 0);

            public NativeMesh nativeMesh;
            
            [ReadOnly]
            public NativeList<float3> worldPoints;
            [ReadOnly]
            public NativeList<Color> colors;

            [ReadOnly]
            public Translator translator;

            public void Execute()
            {
                for (var n = 0; n < worldPoints.Length; n++)
                {
                    var worldPoint = worldPoints[n];
                    // Corners 0 to 3 are used directly, so this path fits four-cornered cells
                    // only.
                    var a = worldPoint + translator.GetWorldSpaceCorner(0);
                    var b = worldPoint + translator.GetWorldSpaceCorner(1);
                    var c = worldPoint + translator.GetWorldSpaceCorner(2);
                    var d = worldPoint + translator.GetWorldSpaceCorner(3);
                    nativeMesh.AddQuad(a, b, c, d, colors[n]);
                    nativeMesh.AddQuadNormals(up, up, up, up);
                }
            }
        }

        private ICartographyConverter _converter;
        
        private NativeMesh _nativeMesh;
        private NativeList<float3> _nativeWorldPoints;
        private NativeList<Color> _nativeColors;
        
        public SimpleTileMeshGenerator(ICartographyConverter converter)
        {
            _converter = converter;
            // Persistent buffers are reused by each Generate and freed only in Dispose.
            _nativeMesh = new NativeMesh(1024, Allocator.Persistent);
            _nativeWorldPoints = new NativeList<float3>(Allocator.Persistent);
            _nativeColors = new NativeList<Color>(Allocator.Persistent);
        }
        
        /// <summary>
        /// Drops pending cells but leaves _nativeMesh, which Generate clears itself.
        /// </summary>
        public void Clear()
        {
            _nativeWorldPoints.Clear();
            _nativeColors.Clear();
        }

        public void Add(int2 point)
        {
            Add(point, Color.white);
        }
        
        public void Add(int2 point, Color color)
        {
            _nativeWorldPoints.Add(_converter.PointToWorld(point, -1));
            _nativeColors.Add(color);
        }

        public Mesh Generate()
        {
            JobHandle handle;
            
            if (_converter.Type == TranslatorType.Square)
            {
                var job = new QuadJob
                {
                    nativeMesh = _nativeMesh,
                    worldPoints = _nativeWorldPoints,
                    colors = _nativeColors,
                    translator = _converter.Translator
                };
                
                handle = default;
                handle = job.Schedule(handle);
                
                // Complete blocks until the job has written _nativeMesh, which is read below.
                handle.Complete();
            }
            else
            {
                var job = new Job
                {
                    nativeMesh = _nativeMesh,
                    worldPoints = _nativeWorldPoints,
                    colors = _nativeColors,
                    translator = _converter.Translator
                };
                
                handle = default;
                handle = job.Schedule(handle);
                handle.Complete();
            }

            var mesh = _nativeMesh.ToMesh(30f, 0, 0);
            // Resetting all three buffers makes each Generate cover just the cells added since the
            // previous call.
            _nativeMesh.Clear();
            _nativeWorldPoints.Clear();
            _nativeColors.Clear();
            return mesh;
        }

        public void Dispose()
        {
            _nativeMesh.Dispose();
            // IsCreated skips lists that are not allocated, so a second Dispose does not free them
            // again.
            if (_nativeWorldPoints.IsCreated)
            {
                _nativeWorldPoints.Dispose();
            }

            if (_nativeColors.IsCreated)
            {
                _nativeColors.Dispose();
            }
        }
    }
}
