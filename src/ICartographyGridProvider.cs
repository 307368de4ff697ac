/*
 * Supplies a grid entry for each tile point, with settable callbacks for a full reload and for a
 * set of changed points.
 */
using System;
using Unity.Mathematics;
namespace Fennelia.Cartography
{
    public interface ICartographyGridProvider
    {
        public Action OnReload { get; set; }
        public Action<int2[]> OnPositionChanged { get; set; }

        public GridEntry GetGrid(int2 point);
    }
}
