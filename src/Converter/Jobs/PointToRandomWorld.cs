/*
 * Produces random world positions scattered around one map cell by running a Burst job that is
 * completed before Get returns. Get clears three persistent native lists, copies any per-point
 * randomness and spacing values into two of them, and reads the cell's combined elevation on the
 * main thread. The job either keeps every draw, or draws up to eight times count candidates and
 * keeps only those far enough from every point already kept. The returned slice views the same
 * list, which the next Get call overwrites.
 */
using System;
using System.Collections.Generic;
using Fennelia.Grid;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

namespace Fennelia.Cartography.Converter.Jobs
{
    public class PointToRandomWorld : IDisposable
    {
        private static readonly ProfilerMarker _profilerMarker = new($"{nameof(PointToRandomWorld)}.Get");

        private readonly CartographyConverter _converter;
        private NativeList<float3> _points;
        private NativeList<float> _countRandomness;
        private NativeList<float2> _countSpread;

        /// <summary>
        /// The capacities are starting sizes; the lists grow when Add goes past them.
        /// </summary>
        public PointToRandomWorld(CartographyConverter converter)
        {
            _converter = converter;
            _points = new(1024, Allocator.Persistent);
            _countRandomness = new(32, Allocator.Persistent);
            _countSpread = new(32, Allocator.Persistent);
        }

        public NativeSlice<float3> Get(
            int2 point,
            int count,
            TileRandomness randomness,
            IReadOnlyList<float> countRandomness = null,
            IReadOnlyList<float2> countSpread = null)
        {
            _points.Clear();
            _countRandomness.Clear();
            _countSpread.Clear();

            if (countRandomness != null)
            {
                for (var i = 0; i < countRandomness.Count; i++)
                    _countRandomness.Add(countRandomness[i]);
            }

            if (countSpread != null)
            {
                for (var i = 0; i < countSpread.Count; i++)
                    _countSpread.Add(countSpread[i]);
            }

            // The elevation is computed here, before scheduling, because the job only receives
            // plain values.
            var elevation = _converter.GetCombinedElevation(point);

            var job = new PointToRandomWorldJob()
            {
                points = _points,
                countRandomness = _countRandomness,
                countSpread = _countSpread,

                translator = _converter.Translator,
                point = point,
                elevation = elevation,
                count = count,
                randomness = randomness
            };
            var handle = job.Schedule();
            handle.Complete();

            // The slice covers exactly the points the job kept, which can be fewer than count.
            return _points.AsArray().Slice(0, _points.Length);
        }

        public void Dispose()
        {
            _points.Dispose();
            _countRandomness.Dispose();
            _countSpread.Dispose();
        }
    }

    [BurstCompile]
    public struct PointToRandomWorldJob : IJob
    {
        public NativeList<float3> points;
        [ReadOnly] public NativeList<float> countRandomness;
        [ReadOnly] public NativeList<float2> countSpread;
        public Translator translator;
        public int2 point;
        public int elevation;
        public int count;
        public TileRandomness randomness;

        public void Execute()
        {
            // Without per-count randomness and with no spacing, default or per count (or only one
            // point), points are taken as drawn and no spacing checks run.
            if (countRandomness.Length == 0
            && ((math.length(randomness.minSpread) <= 0f && countSpread.Length == 0) || count == 1))
            {
                for (var i = 0; i < count; i++)
                {
                    var p = translator.PointToRandomWorld(
                        point,
                        randomness.randomness,
                        randomness.distanceFromCenter,
                        elevation);

                    p.y += randomness.verticalOffset;
                    points.Add(p);
                }

                return;
            }

            // c counts kept points and also indexes the per-point lists, so any non-empty list
            // needs at least count entries.
            var c = 0;
            // The attempts are capped at count * 8 (24 for a count of 3), so a tight spacing can
            // return fewer points than asked for.
            for (var i = 0; i < count * 8; i++)
            {
                var p = countRandomness.Length > 0
                ? translator.PointToRandomWorld(
                    point,
                    countRandomness[c],
                    randomness.distanceFromCenter,
                    elevation)
                : translator.PointToRandomWorld(
                    point,
                    randomness.randomness,
                    randomness.distanceFromCenter,
                    elevation);

                p.y += randomness.verticalOffset;

                // The first candidate has nothing to compare against, so it is always kept.
                if (points.Length == 0)
                {
                    points.Add(p);
                    ++c;
                }
                else
                {
                    var add = true;
                    for (var j = 0; j < points.Length; j++)
                    {
                        // The spacing is chosen by c, the slot being filled, not by the kept point
                        // it is compared with.
                        var spread = countSpread.Length > 0
                        ? countSpread[c]
                        : randomness.minSpread;

                        // A candidate is rejected only when both gaps are too small: the x gap is
                        // compared with spread.y and the z gap with spread.x. With a spread of
                        // (0.5, 0.3), gaps of 0.2 in x and 0.4 in z reject the candidate; a z gap
                        // of 0.6 keeps it.
                        if (math.abs(p.x - points[j].x) < spread.y
                        && math.abs(p.z - points[j].z) < spread.x)
                        {
                            add = false;
                            break;
                        }
                    }

                    if (add)
                    {
                        points.Add(p);
                        ++c;
                    }
                }

                if (c == count)
                    break;
            }
        }
    }
}
