/*
 * Returns LOD settings for a tile, using the given converter.
 */
namespace Fennelia.Cartography.Internal.TileBrushes {
    public interface IPlayableAreaLodBrush {
        ILodSettings GetBrush(Tile tile, ICartographyConverter converter);
    }
}
