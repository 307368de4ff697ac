/*
 * Eight-way neighbour lookup on a square grid. The offset table runs clockwise from west, with
 * positive y as north, and the Direction values index into it directly.
 */
using Unity.Mathematics;

namespace Fennelia.Cartography
{
    public class SquareNeighbourProvider : INeighbourProvider
    {
        private static readonly int2[] NEIGHBOURS = new int2[]{
            new int2(-1, 0),
            new int2(-1, 1),
            new int2(0, 1),
            new int2(1, 1),
            new int2(1, 0),
            new int2(1, -1),
            new int2(0, -1),
            new int2(-1, -1),
        };

        /// <summary>
        /// GetNeighboursOf returns this one shared array, so each call overwrites the result of the
        /// previous call.
        /// </summary>
        private int2[] _tmpNeighbourArray = new int2[NEIGHBOURS.Length];

        public int2[] GetNeighboursOf(int2 point)
        {
            for (int i = 0; i < NEIGHBOURS.Length; i++)
            {
                _tmpNeighbourArray[i] = point + NEIGHBOURS[i];
            }

            return _tmpNeighbourArray;
        }

        public int2 GetNeighbourInDirection(int2 point, Direction direction)
        {
            return point + NEIGHBOURS[(int)direction];
        }

        public enum Direction
        {
            West = 0,
            NorthWest = 1,
            North = 2,
            NorthEast = 3,
            East = 4,
            SouthEast = 5,
            South = 6,
            SouthWest = 7,
        }
    }
}
