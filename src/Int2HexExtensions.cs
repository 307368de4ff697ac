/*
 * Hex-grid helpers on axial int2 coordinates, with z = -x - y as the implied third cube
 * coordinate. Length, half-sextant and skew all split the plane into regions by the same sign
 * tests on x and y, so points on an axis fall into the same region in each of them. Rotation works
 * in 60-degree steps by permuting and negating the three cube coordinates, after normalising the
 * step count into 0 to 5.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public static class Int2HexExtensions
    {
        /// <summary>
        /// Returns the hex distance from the origin, equal to the largest absolute cube coordinate.
        /// Example: (-3,1) has z 2, and the second branch returns 3; (2,-1) falls through to the
        /// last test and returns 2.
        /// </summary>
        public static int AxialLength(this int2 coord)
        {
            if (coord.x == 0 && coord.y == 0)
            {
                return 0;
            }

            if (coord.x > 0 && coord.y >= 0)
            {
                return coord.x + coord.y;
            }

            if (coord.x <= 0 && coord.y > 0)
            {
                if (-coord.x >= coord.y)
                {
                    return -coord.x;
                }

                return coord.y;
            }

            if (coord.x < 0)
            {
                return -coord.x - coord.y;
            }

            if (-coord.y <= coord.x)
            {
                return coord.x;
            }

            return -coord.y;
        }

        /// <summary>
        /// Returns a wedge index from 0 to 11, two for each sextant region tested below. Example:
        /// (2,1) gives 0 and (1,2) gives 1, and the origin falls into the first region and returns
        /// 1.
        /// </summary>
        public static int HalfSextant(this int2 coord)
        {
            if ((coord.x > 0 && coord.y >= 0) || (coord.x == 0 && coord.y == 0))
            {
                if (coord.x <= coord.y)
                {
                    return 1;
                }

                return 0;
            }

            if (coord.x <= 0 && coord.y > 0)
            {
                if (-coord.x >= coord.y)
                {
                    if (coord.x <= -2 * coord.y)
                    {
                        return 5;
                    }

                    return 4;
                }

                if (coord.y <= -2 * coord.x)
                {
                    return 3;
                }

                return 2;
            }

            if (coord.x < 0)
            {
                if (coord.x >= coord.y)
                {
                    return 7;
                }

                return 6;
            }

            if (-coord.y <= coord.x)
            {
                if (coord.x >= -2 * coord.y)
                {
                    return 11;
                }

                return 10;
            }

            if (coord.y >= -2 * coord.x)
            {
                return 9;
            }

            return 8;
        }

        public static int2 SextantRotation(this int2 coord, int sextants)
        {
            if (coord.Equals(int2.zero))
            {
                return coord;
            }

            // A negative step count wraps, so -1 is handled as 5.
            sextants = NormalizeRotationIndex(sextants, 6);

            switch (sextants)
            {
                case 0:
                    return coord;
                case 1:
                    // One step maps (x,y) to (-y, x+y); for example (1,0) becomes (0,1), then two
                    // steps give (-1,1), and three give (-1,0).
                    return new int2(-coord.y, -coord.GetZ());
                case 2:
                    return new int2(coord.GetZ(), coord.x);
                case 3:
                    return new int2(-coord.x, -coord.y);
                case 4:
                    return new int2(coord.y, coord.GetZ());
                default: //case 5:
                    return new int2(-coord.GetZ(), -coord.x);
            }
        }

        /// <summary>
        /// In the x&gt;0, y&gt;=0 region the result is min(x,y), e.g. (3,1) and (1,3) both give 1;
        /// the other regions take a minimum over their own offsets.
        /// </summary>
        public static int AxialSkew(this int2 coord)
        {
            if (coord.x == 0 && coord.y == 0)
            {
                return 0;
            }

            if (coord.x > 0 && coord.y >= 0)
            {
                if (coord.x >= coord.y)
                {
                    return coord.y;
                }

                return coord.x;
            }

            if (coord.x <= 0 && coord.y > 0)
            {
                if (-coord.x >= coord.y)
                {
                    return Mathf.Min(coord.y, -coord.x - coord.y);
                }

                return Mathf.Min(-coord.x, coord.x + coord.y);
            }

            if (coord.x < 0)
            {
                if (coord.x <= coord.y)
                {
                    return -coord.y;
                }

                return -coord.x;
            }

            if (-coord.y <= coord.x)
            {
                return Mathf.Min(-coord.y, coord.x + coord.y);
            }

            return Mathf.Min(coord.x, -coord.x - coord.y);
        }

        public static int GetZ(this int2 coord)
        {
            return -coord.x - coord.y;
        }

        public static int NormalizeRotationIndex(int index, int cycle = 6)
        {
            // Adding cycle after the first remainder turns negative remainders positive: ((-1 % 6)
            // + 6) % 6 = 5. A cycle of 0 would divide by zero.
            return ((index % cycle) + cycle) % cycle;
        }
    }
}
