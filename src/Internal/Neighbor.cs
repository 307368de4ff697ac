/*
 * Offset tables for the 4 and 8 neighbours of a square grid and the 6 neighbours of a hexagon
 * grid. GetOffsetAt adds 1 to x for shifted entries on odd rows: the entry (0,1) at (4,3) gives
 * (1,1), while at (4,2) it stays (0,1). In C#, -3 % 2 is -1, so negative odd rows are also
 * shifted.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal
{
    public readonly struct Neighbor
    {
        private readonly int2 _offset;
        private readonly bool _shifted;

        public static readonly Neighbor[] Square =
        {
            new(new (-1, 0), false),
            new(new (0, -1), false),
            new(new (1, 0), false),
            new(new (0, 1), false)
        };

        public static readonly Neighbor[] SquareDiagonal =
        {
            new(new (-1, 0), false),
            new(new (-1, -1), false),
            new(new (0, -1), false),
            new(new (1, -1), false),
            new(new (1, 0), false),
            new(new (1, 1), false),
            new(new (0, 1), false),
            new(new (-1, 1), false)
        };

        public static readonly Neighbor[] Hexagon =
        {
            new(new (0, 1), true),
            new(new (1, 0), false),
            new(new (0, -1), true),
            new(new (-1, -1), true),
            new(new (-1, 0), false),
            new(new (-1, 1), true)
        };

        public Neighbor(int2 offset, bool shifted)
        {
            _offset = offset;
            _shifted = shifted;
        }

        public int2 GetOffsetAt(int2 point) => _offset + (_shifted ? new(point.y % 2 == 0 ? 0 : 1, 0) : int2.zero);
    }
}
