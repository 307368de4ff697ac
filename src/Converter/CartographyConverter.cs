/*
 * Turns map points into world positions and back by handing a Translator struct the combined
 * elevation of each cell, which adds water, bridge and custom-type adjustments to the provider's
 * base elevation. The neighbour, circle and line queries each build a Burst job, schedule it and
 * complete it at once; the job writes into a native buffer and a one-element length array, and the
 * caller then reads both back. The neighbour queries reuse one persistent buffer, so each call
 * overwrites the slice the previous call returned. Raycasts test horizontal planes one level at a
 * time, from the top level down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography.Converter.Jobs;
using Fennelia.Cartography.Internal;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Math = Unity.Mathematics.math;
using Random = Unity.Mathematics.Random;

namespace Fennelia.Cartography.Converter
{
    /// <summary>
    /// Converts between map points and world positions using a Translator resized to the
    /// provider's size on every reload. Owns native buffers, so Dispose must be called.
    /// </summary>
    public class CartographyConverter : ICartographyConverter, IDisposable
    {
        /// <summary>
        /// Top plane level that Raycast tries first; MaxElevations exposes the same value.
        /// </summary>
        private const int MAX_ELEVATIONS = 8;

        /// <summary>
        /// Held by value, so the setters below change this field in place, and each job gets its
        /// own copy when it is created.
        /// </summary>
        private Translator _translator;
        /// <summary>
        /// Used only for the bounds test in IsWithinAreaOfInterest, and only after
        /// SetAreaOfInterest has set it.
        /// </summary>
        private Translator _areaOfInterestTranslator;
        private readonly ICartographyProvider _provider;
        private readonly int _chunkSize;
        private readonly List<float3> _tmpListFloat3 = new(1024);
        private TranslatorType _translatorType;
        private Plane _plane;
        /// <summary>
        /// Neighbour results are compacted into the front of this buffer; _nativeLength receives
        /// how many slots are filled.
        /// </summary>
        private NativeArray<int2> _nativeNeighborPoints;
        private NativeArray<int> _nativeLength;
        private PointToRandomWorld _pointToRandomWorld;
        /// <summary>
        /// Null means no area has been set, so the whole map counts as the area.
        /// </summary>
        private RectInt? _areaOfInterest;

        public CartographyConverter(TranslatorType translatorType, ICartographyProvider provider, int chunkSize = 16)
        {
            _translatorType = translatorType;
            // _translator is still default here, so the buffer size comes from a default
            // Translator, not the one set up in HandleProviderReload below.
            _nativeNeighborPoints = new NativeArray<int2>(_translator.diagonalNeighborCount, Allocator.Persistent);
            // A job struct can't return a value, so its result count comes back through this
            // one-slot array.
            _nativeLength = new NativeArray<int>(1, Allocator.Persistent);
            _provider = provider;
            _chunkSize = chunkSize;
            _plane = new Plane(Vector3.up, Vector3.zero);
            // The helper keeps a reference to this converter so it can read the Translator and the
            // combined elevations.
            _pointToRandomWorld = new PointToRandomWorld(this);
            
            // Subscribes before the first set-up so later provider reloads also resize the
            // translator.
            _provider.OnReload += HandleProviderReload;
            HandleProviderReload();
        }

        public void Dispose()
        {
            // Unsubscribing comes first so a later provider reload can't reach a converter whose
            // buffers are gone.
            _provider.OnReload -= HandleProviderReload;
            
            _pointToRandomWorld.Dispose();

            // The IsCreated checks skip arrays that hold no allocation.
            if(_nativeNeighborPoints.IsCreated)
                _nativeNeighborPoints.Dispose();

            if(_nativeLength.IsCreated)
                _nativeLength.Dispose();
        }

        private void HandleProviderReload()
        {
            // Only the type and size are set, so offset, elevation step, lean setting and random
            // state set earlier are kept on each reload.
            _translator.type = _translatorType;
            _translator.size = new(_provider.Width, _provider.Height);
        }

        public TranslatorType Type => _translator.type;

        public Translator Translator => _translator;

        public void SetRandomSeed(uint seed) => _translator.random = new(seed);

        /// <summary>
        /// Reads the provider on each call, not the size stored in the translator.
        /// </summary>
        public int2 WorldSize => new(_provider.Width, _provider.Height);
        
        public int2 Offset
        {
            get => _translator.offset;
            set => _translator.offset = value;
        }

        public RectInt AreaOfInterest => _areaOfInterest ?? new(0, 0, WorldSize.x, WorldSize.y);

        /// <summary>
        /// Builds a separate translator whose size is the area's size and whose offset is the
        /// area's origin. For the area (10, 5, 20, 8), the point (12, 6) is tested as (2, 1) inside
        /// a 20 by 8 grid. Elevation step and lean are not set because only the bounds test uses
        /// this translator.
        /// </summary>
        public void SetAreaOfInterest(RectInt area)
        {
            _areaOfInterest = area;
            _areaOfInterestTranslator = new()
            {
                type = _translatorType,
                size = new(area.width, area.height),
                offset = new(area.x, area.y)
            };
        }

        public int2 WorldToPoint(float3 world) => _translator.WorldToPoint(world);

        /// <summary>
        /// With index &gt;= 0, the elevation is read by flat index while the position still comes
        /// from point, so the caller must pass an index that matches point.
        /// </summary>
        public float3 PointToWorld(int2 point, int index = -1)
        {
            var elevation = index >= 0 ? GetCombinedElevation(index) : GetCombinedElevation(point);

            return _translator.PointToWorld(point, elevation);
        }

        /// <summary>
        /// The cast to int2 truncates toward zero, so the point (3.7, 2.2) reads the elevation of
        /// cell (3, 2), and an x of -0.5 reads column 0.
        /// </summary>
        public float3 PointToWorld(float2 point)
        {
            var elevation = GetCombinedElevation((int2)point);

            return _translator.PointToWorld(point, elevation);
        }

        public float3 PointToRandomWorld(int2 point, TileRandomness randomness) =>
            PointToRandomWorld(point, randomness.randomness, randomness.distanceFromCenter, randomness.verticalOffset);

        private float3 PointToRandomWorld(int2 point, float randomness, float distanceFromCenter, float verticalOffset)
        {
            var elevation = GetCombinedElevation(point);

            var value = _translator.PointToRandomWorld(point, randomness, distanceFromCenter, elevation);
            // The offset is added after the translator runs, so it is a fixed world-space lift
            // that the elevation step does not scale.
            value.y += verticalOffset;
            return value;
        }

        /// <summary>
        /// The returned slice views the helper's internal list, which the helper's next call
        /// overwrites.
        /// </summary>
        public NativeSlice<float3> PointToRandomWorld(int2 point, int count, TileRandomness randomness, float[] countRandomness = null, float2[] countSpread = null) =>
            _pointToRandomWorld.Get(point, count, randomness, countRandomness, countSpread);

        public NativeSlice<int2> NeighbouringPoints(int2 point) =>
            NeighbouringPoints(point, false);

        public NativeSlice<int2> AllNeighbouringPoints(int2 point) =>
            NeighbouringPoints(point, true);

        /// <summary>
        /// The job gets a copy of the translator as it is at this call. It is completed before
        /// returning, so the buffer is filled when the slice is taken.
        /// </summary>
        private NativeSlice<int2> NeighbouringPoints(int2 point, bool includeOutsideOfMap)
        {
            var job = new NeighbouringPointsJob()
            {
                point = point,
                includeOutsideMap = includeOutsideOfMap,
                translator = _translator,
                points = _nativeNeighborPoints,
                length = _nativeLength
            };
            var handle = job.Schedule();
            handle.Complete();

            return _nativeNeighborPoints.Slice(0, _nativeLength[0]);
        }

        /// <summary>
        /// The radius is rounded to an integer, and the buffer covers the square of side 2r+1
        /// around the circle: a radius of 2.4 gives r = 2 and 25 slots. Results are copied to a
        /// managed array so the temporary buffers can be freed before returning.
        /// </summary>
        public int2[] PointsInCircle(int2 point, float radius)
        {
            var r = (int)math.round(radius);
            var size = r * 2 + 1;
            var points = new NativeArray<int2>(size * size, Allocator.TempJob);
            var length = new NativeArray<int>(1, Allocator.TempJob);
            var job = new PointsInCircleJob()
            {
                point = point,
                radius = r,
                translator = _translator,
                points = points,
                length = length
            };
            var handle = job.Schedule();
            handle.Complete();

            var data = points.Slice(0, length[0]).ToArray();
            points.Dispose();
            length.Dispose();
            return data;
        }

        /// <summary>
        /// Equal endpoints return the single point without scheduling a job. Otherwise the capacity
        /// is three times the straight-line distance, rounded up and at least 2: from (0,0) to
        /// (3,4) the distance is 5, which gives 15 slots.
        /// </summary>
        public int2[] PointsInLine(int2 start, int2 end)
        {
            if (math.all(start == end))
                return new[] { start };

            var maxSize = (int)math.ceil(math.distance((float2)start, (float2)end) * 3f);
            var points = new NativeArray<int2>(math.max(2, maxSize), Allocator.TempJob);
            var length = new NativeArray<int>(1, Allocator.TempJob);
            var job = new PointsInLineJob()
            {
                start = start,
                end = end,
                translator = _translator,
                points = points,
                length = length
            };
            var handle = job.Schedule();
            handle.Complete();

            var data = points.Slice(0, length[0]).ToArray();
            points.Dispose();
            length.Dispose();
            return data;
        }

        public int Distance(int2 a, int2 b) => _translator.Distance(a, b);

        public int DistancePythagorean(int2 a, int2 b) => _translator.DistancePythagorean(a, b);

        public bool Raycast(Ray ray, out float3 hit) =>
            Raycast(ray, out _, out _, out hit);

        public bool Raycast(Ray ray, out int2 hit, out int elevation) =>
            Raycast(ray, out hit, out elevation, out _);
        
        /// <summary>
        /// Planes run from level 8 down to -2, spaced by elevationStep. The first hit inside the
        /// map wins if that cell's combined elevation, floored at -2, is at least the plane's
        /// level, so the topmost surface along the ray is found. A cell at elevation 3 is missed on
        /// planes 8 to 4 and accepted on plane 3. A cell whose custom type lowers it to -16 is
        /// floored to -2, so it can still be hit on the lowest plane.
        /// </summary>
        private bool Raycast(Ray ray, out int2 hit, out int elevation, out float3 world)
        {
            for (var i = MAX_ELEVATIONS; i >= -2; i--)
            {
                var point = Vector3.up * i * _translator.elevationStep;

                // Reuses one Plane field instead of allocating a new plane for each level.
                _plane.SetNormalAndPosition(Vector3.up, point);
                // Plane.Raycast returns false when the ray is parallel to the plane or points away
                // from it, so that level is skipped.
                if (_plane.Raycast(ray, out var enter))
                {
                    var hitPoint = ray.origin + ray.direction * enter;
                    var point2 = _translator.WorldToPoint(hitPoint);

                    if (_translator.IsWithinMap(point2) && Math.max(-2, GetCombinedElevation(point2)) >= i)
                    {
                        hit = point2;
                        elevation = i;
                        world = hitPoint;
                        return true;
                    }
                }
            }

            // On a miss, all outputs are zeroed.
            hit = int2.zero;
            elevation = 0;
            world = float3.zero;

            return false;
        }

        /// <summary>
        /// Changing the step also moves the planes that Raycast tests.
        /// </summary>
        public float ElevationStep
        {
            get => _translator.elevationStep;
            set => _translator.elevationStep = value;
        }

        public int MaxElevations => MAX_ELEVATIONS;

        public bool EnableLean
        {
            get => !_translator.disableLean;
            set => _translator.disableLean = !value;
        }

        public float3 ApplyLean(float3 original) => _translator.Lean(original, 1);

        public float3 RemoveLean(float3 leaned) => _translator.Unlean(leaned);

        public int GetElevationAt(int2 point) => GetCombinedElevation(point);

        public int ChunkSize => _chunkSize;

        public bool IsWithinMap(int2 point) => _translator.IsWithinMap(point);
        
        /// <summary>
        /// Points are in map space, so the area offset is removed before the bounds test. With no
        /// area set, the area is the whole map.
        /// </summary>
        public bool IsWithinAreaOfInterest(int2 point) => _areaOfInterest.HasValue
            ? _areaOfInterestTranslator.IsWithinMap(point - _areaOfInterestTranslator.offset)
            : IsWithinMap(point);

        /// <summary>
        /// Only the translator type and chunk size carry over, so offset, elevation step, lean,
        /// seed and area of interest start fresh. The copy subscribes to newProvider and needs its
        /// own Dispose call.
        /// </summary>
        public ICartographyConverter Copy(ICartographyProvider newProvider) =>
            new CartographyConverter(_translator.type, newProvider, _chunkSize);

        /// <summary>
        /// The index overload and the point overload read the same four provider values and sum the
        /// same adjustments.
        /// </summary>
        public int GetCombinedElevation(int index)
        {
            return _provider.GetElevation(index)
                   + GetWaterElevation(_provider.GetWater(index))
                   + GetBridgeElevation(_provider.GetBridge(index))
                   + GetCustomElevation(_provider.GetCustomType(index));
        }

        public int GetCombinedElevation(int2 point)
        {
            return _provider.GetElevation(point)
                   + GetWaterElevation(_provider.GetWater(point))
                   + GetBridgeElevation(_provider.GetBridge(point))
                   + GetCustomElevation(_provider.GetCustomType(point));
        }

        /// <summary>
        /// Example: elevation 5, water 1, bridge 1 and custom 0 give 5 - 2 + 1 + 0 = 4.
        /// </summary>
        public static int GetCombinedElevation(int elevation, byte water, byte bridge, byte customType)
        {
            return elevation
                   + GetWaterElevation(water)
                   + GetBridgeElevation(bridge)
                   + GetCustomElevation(customType);
        }
        
        /// <summary>
        /// Zero or less gives 0, values 1 and 3 lower the cell by 2, and any other positive value
        /// lowers it by 3.
        /// </summary>
        private static int GetWaterElevation(int water)
        {
            return -(water switch
            {
                <= 0 => 0,
                1 or 3 => 2,
                _ => 3
            });
        }

        /// <summary>
        /// Only value 1 raises the cell, by one level; every other value adds nothing.
        /// </summary>
        private static int GetBridgeElevation(int bridge)
        {
            return bridge switch
            {
                1 => 1,
                2 => 0,
                _ => 0
            };
        }

        /// <summary>
        /// Custom type 3 lowers the cell by 16 levels; every other value leaves it unchanged.
        /// </summary>
        public static int GetCustomElevation(int custom) => custom == 3 ? -16 : 0;

        /// <summary>
        /// Needs a points buffer with at least diagonalNeighborCount slots. Out-of-map neighbours
        /// are skipped unless includeOutsideMap is set, and the kept ones are packed from index 0.
        /// </summary>
        [BurstCompile]
        private struct NeighbouringPointsJob : IJob
        {
            [ReadOnly] public int2 point;
            [ReadOnly] public bool includeOutsideMap;
            [ReadOnly] public Translator translator;
            [WriteOnly] public NativeArray<int2> points;
            [WriteOnly] public NativeArray<int> length;

            public void Execute()
            {
                var index = 0;
                for (var i = 0; i < translator.diagonalNeighborCount; i++)
                {
                    var neighbor = translator.GetDiagonalNeighbor(point, i);
                    if (!includeOutsideMap && !translator.IsWithinMap(neighbor))
                        continue;

                    points[index] = neighbor;
                    index++;
                }

                length[0] = index;
            }
        }

        /// <summary>
        /// Passes the rounded radius to the translator and stores the point count it reports.
        /// </summary>
        [BurstCompile]
        private struct PointsInCircleJob : IJob
        {
            [ReadOnly] public int2 point;
            [ReadOnly] public int radius;
            [ReadOnly] public Translator translator;
            [WriteOnly] public NativeArray<int2> points;
            [WriteOnly] public NativeArray<int> length;

            public void Execute()
            {
                translator.PointsInCircle(point, radius, points, out var l);
                length[0] = l;
            }
        }

        /// <summary>
        /// Passes both endpoints to the translator and stores the point count it reports.
        /// </summary>
        [BurstCompile]
        private struct PointsInLineJob : IJob
        {
            [ReadOnly] public int2 start;
            [ReadOnly] public int2 end;
            [ReadOnly] public Translator translator;
            [WriteOnly] public NativeArray<int2> points;
            [WriteOnly] public NativeArray<int> length;

            public void Execute()
            {
                translator.PointsInLine(start, end, points, out var l);
                length[0] = l;
            }
        }
    }
}
