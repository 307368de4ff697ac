/*
 * Distance to a grid rectangle, and random cells inside one.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public static class RectExtensions
    {
        public static float Distance(this RectInt rect, int x, int y)
        {
            // max is exclusive, so the +1 makes the last column measure 0. Example: x from 0 to
            // 10, point 12: 12 - 10 + 1 = 3.
            var dx = math.max(0, math.max(rect.min.x - x, x - rect.max.x + 1));
            var dy = math.max(0, math.max(rect.min.y - y, y - rect.max.y + 1));
            return math.sqrt(dx * dx + dy * dy);
        }

        public static int2 RandomPosition(this RectInt rect)
        {
            // The integer Range excludes its upper bound, so the cell always lies inside the
            // rectangle.
            var x = UnityEngine.Random.Range(rect.xMin, rect.xMax);
            var y = UnityEngine.Random.Range(rect.yMin, rect.yMax);
            return new int2(x, y);
        }
    }
}
