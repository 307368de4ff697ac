/*
 * Exposes a tile brush modifier together with an array of tile brushes.
 */
namespace Fennelia.Cartography.Internal.TileBrushes {
    public interface ILodSettings {
		TileBrush.Modifier modifier { get; }
		TileBrush[] brushes { get; }
	}
}
