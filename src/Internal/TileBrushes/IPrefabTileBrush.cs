/*
 * Draws a tile under a parent transform, given the converter, the renderer and a brush modifier.
 */
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    public interface IPrefabTileBrush
    {
        void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, TileBrush.Modifier modifier);
    }
}
