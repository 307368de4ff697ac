/*
 * Tile brush whose output is an array of mesh containers.
 */
using Fennelia.Cartography.Common;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    public interface IMeshTileBrush
    {
        MeshContainer[] CreateMeshes();
    }
}
