/*
 * Eight square-grid directions valued 1 to 8 clockwise from West, so the default value 0 matches
 * no member.
 */
namespace Fennelia.Cartography.Internal.Generators.Square {
	public enum Direction {
		West = 1,
		NorthWest = 2,
		North = 3,
		NorthEast = 4,
		East = 5,
		SouthEast = 6,
		South = 7,
		SouthWest = 8
	}
}
