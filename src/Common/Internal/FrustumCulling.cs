/*
 * Batches objects for per-camera visibility tests. Callers register ICullable objects with
 * AddObject, which snapshots their bounds. Apply then takes the camera's six frustum planes, runs
 * a Burst parallel job that tests each box against them, writes IsVisible back, and empties the
 * batch. Objects must therefore be added again before every Apply. The native arrays are
 * persistent and are released only by Dispose.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Common.Internal
{
    public class FrustumCulling : IDisposable
    {
        private ICullable[] _cullables;
        private NativeArray<Plane> _planes;
        private NativeArray<Bounds> _bounds;
        private NativeArray<byte> _results;
        private int _objectCount;

        private Plane[] _cameraFrustumPlanes = new Plane[6];

        /// <summary>
        /// maxObjects caps how many objects one batch can hold; adding more than that overruns the
        /// arrays.
        /// </summary>
        public FrustumCulling(int maxObjects)
        {
            _cullables = new ICullable[maxObjects];
            _planes = new NativeArray<Plane>(6, Allocator.Persistent);
            _bounds = new NativeArray<Bounds>(maxObjects, Allocator.Persistent);
            _results = new NativeArray<byte>(maxObjects, Allocator.Persistent);
        }

        public void AddObject(ICullable cullable)
        {
            _cullables[_objectCount] = cullable;
            // Bounds are copied at add time, so movement after AddObject is not seen by this
            // Apply.
            _bounds[_objectCount] = cullable.Bounds;
            _objectCount++;
        }

        public void Apply(Camera camera)
        {
            GeometryUtility.CalculateFrustumPlanes(camera, _cameraFrustumPlanes);
            for (int i = 0; i < _cameraFrustumPlanes.Length; i++)
            {
                _planes[i] = _cameraFrustumPlanes[i];
            }

            CullJob job = new()
            {
                planes = _planes,
                bounds = _bounds,
                results = _results
            };

            // Complete blocks until every index is written, so the results can be read on the next
            // lines.
            JobHandle handle = job.Schedule(_objectCount, 64);
            handle.Complete();

            for (int i = 0; i < _objectCount; i++)
            {
                _cullables[i].IsVisible = _results[i] > 0;
            }

            // Resetting the count makes the next frame start from an empty batch; the stale
            // entries are overwritten by later adds.
            _objectCount = 0;
        }

        public void Dispose()
        {
            _planes.Dispose();
            _bounds.Dispose();
            _results.Dispose();
            _cameraFrustumPlanes = null;
            _cullables = null;
        }
        
        [BurstCompile]
        private struct CullJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Plane> planes;
            [ReadOnly] public NativeArray<Bounds> bounds;
            [WriteOnly] public NativeArray<byte> results;

            public void Execute(int index)
            {
                results[index] = TestPlanesAABB(bounds[index]);
            }

            private byte TestPlanesAABB(Bounds b)
            {
                for (int p = 0; p < planes.Length; p++)
                {
                    Plane plane = planes[p];

                    // The sign of the normal picks the box corner lying furthest along the plane's
                    // inward normal. If even that corner gives dot plus distance below 0, the
                    // whole box is outside, so one such plane is enough to return 0.
                    Unity.Mathematics.float3 n = Unity.Mathematics.math.sign(plane.normal);

                    if (
                        Unity.Mathematics.math.dot((Unity.Mathematics.float3) b.center + (Unity.Mathematics.float3) b.extents * n, plane.normal) +
                        plane.distance <
                        0
                    )
                    {
                        return 0;
                    }
                }

                return 1
                    ;
            }
        }
    }
}
