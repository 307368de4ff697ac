/*
 * Extension methods that treat HexDirection as a cycle of six values running from NE to NW. Next
 * and Previous wrap at the two ends, and Opposite shifts by three, so 1 becomes 4 and 4 becomes 1.
 * GetLightValue gives a fixed shade per direction: 1 for W, 0 for E, and 0 for any value outside
 * the six.
 */
namespace Fennelia.Cartography.Internal.Generators.Hexagon
{
    static class HexDirectionExtensions
    {
        public static HexDirection Opposite(this HexDirection direction) {
            return (int)direction < 3 ? (direction + 3) : (direction - 3);
        }

        public static HexDirection Previous(this HexDirection direction) {
            return direction == HexDirection.NE ? HexDirection.NW : (direction - 1);
        }

        public static HexDirection Next(this HexDirection direction)
        {
            return direction == HexDirection.NW ? HexDirection.NE : (direction + 1);
        }

        public static float GetLightValue(this HexDirection direction)
        {
            return direction == HexDirection.NE ? 0.4f
                 : direction == HexDirection.E ? 0
                 : direction == HexDirection.SE ? 0.4f
                 : direction == HexDirection.SW ? 0.75f
                 : direction == HexDirection.W ? 1
                 : direction == HexDirection.NW ? 0.75f : 0;
        }
    }
}
