/*
 * Converts a layer bitmask to the index of its highest set bit, returning 31 for zero or negative
 * masks.
 */
namespace Fennelia.Cartography.Internal.Utilities
{
    public static class SingleLayerUtility
    {
        public static int ConvertToLayer(int bitmask)
        {
            // Find the first 1-bit (leftmost) in the bitmask
            int layerNum = bitmask > 0 ? 0 : 31;
            // Example: 8 shifts three times to reach 1, giving 3; 12 also gives 3, because only
            // the highest bit counts.
            while (bitmask > 1)
            {
                bitmask = bitmask >> 1;
                layerNum++;
            }

            return layerNum;
        }
    }
}
