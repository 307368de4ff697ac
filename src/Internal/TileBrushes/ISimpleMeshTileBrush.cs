/*
 * Declares a tile brush that draws one tile as a mesh, given the converter, map renderer, canvas,
 * modifier, quality level and parent transform.
 */
using UnityEngine;
using Fennelia.Cartography.Rendering;

namespace Fennelia.Cartography.Internal.TileBrushes
{
	public interface ISimpleMeshTileBrush : IMeshTileBrush
	{
		void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, TileBrush.Modifier modifier, CartographyQuality quality, Transform parent);
	}
}
