/*
 * Extension helpers that measure how far a grid point lies outside a converter's area of interest,
 * test a neighbour list for a point, and turn grid points into world positions under a
 * shared-elevation rule. Both distance overloads share one adjustment: for the pointy translator
 * type, a point right of the area's centre on an odd row is moved one column further right before
 * measuring. The distance itself comes from RectExtensions.Distance, so any point inside the
 * rectangle measures 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public static class CartographyConverterExtensions
    {
        /// <summary>
        /// Example: pointy type, centre x 5, point (7,3); y is odd, so x becomes 8 before Distance
        /// runs. A negative odd y gives a remainder of -1, which is also not 0, so it shifts as
        /// well.
        /// </summary>
        public static float GetDistanceFromAreaOfInterest(this ICartographyConverter converter, int2 point)
        {
            if (converter.Type == TranslatorType.Pointy)
            {
                if (point.x > converter.AreaOfInterest.center.x)
                {
                    point.x += point.y % 2 == 0 ? 0 : 1;
                }
            }

            return converter.AreaOfInterest.Distance(point.x, point.y);
        }

        public static float GetDistanceFromAreaOfInterest(this ICartographyConverter converter, int2 point, int offset)
        {
            if (converter.Type == TranslatorType.Pointy)
            {
                if (point.x > converter.AreaOfInterest.center.x)
                {
                    point.x += point.y % 2 == 0 ? 0 : 1;
                }
            }

            // The rectangle grows by offset on every side before measuring, e.g. (0,0,10,10) with
            // offset 2 becomes (-2,-2,14,14); a negative offset shrinks it.
            return new RectInt(converter.AreaOfInterest.x - offset, converter.AreaOfInterest.y - offset, converter.AreaOfInterest.width + offset * 2, converter.AreaOfInterest.height + offset * 2).Distance(point.x, point.y);
        }

        public static bool ContainsPoint(this IEnumerable<NeighborPoint> points, int2 point)
        {
            // Linear scan comparing only the point, so the index stored with each entry is
            // ignored.
            return points.Any(x => math.all(x.point == point));
        }

        public static float3[] PointsToWorldWithRestriction(this ICartographyConverter converter, int2[] points, ElevationRestriction restriction)
        {
            // None lets each point keep its own elevation; the other modes pick one elevation and
            // pass it to Translator.PointToWorld for every point, flattening the result. On an
            // empty array FromFirst fails on points[0], and Max and Min throw.
            switch (restriction)
            {
                case ElevationRestriction.None:
                    return points.Select(x => converter.PointToWorld(x)).ToArray();
                case ElevationRestriction.FromFirst:
                    {
                        int firstElevation = converter.GetElevationAt(points[0]);

                        return points.Select(x => converter.Translator.PointToWorld(x, firstElevation)).ToArray();
                    }
                case ElevationRestriction.FromHighest:
                    {
                        int highestElevation = points.Max(converter.GetElevationAt);

                        return points.Select(x => converter.Translator.PointToWorld(x, highestElevation)).ToArray();
                    }
                case ElevationRestriction.FromLowest:
                    {
                        int lowestElevation = points.Min(converter.GetElevationAt);

                        return points.Select(x => converter.Translator.PointToWorld(x, lowestElevation)).ToArray();
                    }
                default:
                    // Any enum value without a case ends here.
                    throw new NotImplementedException($"Missing implementation for {restriction}");
            }
        }
    }
}
