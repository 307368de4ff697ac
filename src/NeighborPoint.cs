/*
 * Pairs a grid point with an int index; ContainsPoint compares only the point.
 */
using Unity.Mathematics;

namespace Fennelia.Cartography
{
    public struct NeighborPoint
    {
        public int index;
        public int2 point;

        public NeighborPoint(int index, int2 point)
        {
            this.index = index;
            this.point = point;
        }
    }
}
