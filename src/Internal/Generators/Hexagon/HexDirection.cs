/*
 * Six hexagon directions, clockwise from NE, valued 0 to 5 by default.
 */
namespace Fennelia.Cartography.Internal.Generators.Hexagon {
	public enum HexDirection {
		NE, E, SE, SW, W, NW
	}
}
