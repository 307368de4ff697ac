/*
 * Stores the cartography quality setting in PlayerPrefs under the "CartographyQuality" key and
 * raises onQualityChanged whenever the setter writes a different value.
 */
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography
{
    public static class CartographyConstants
    {
        public static event System.Action onQualityChanged;

        public static CartographyQuality qualityDefault = CartographyQuality.High;

        public static CartographyQuality quality
        {
            get
            {
                
                // When nothing is stored yet, the fallback is the cast of qualityDefault, so an
                // unset preference reads back as that default.
                int quality = PlayerPrefs.GetInt("CartographyQuality", (int)qualityDefault);
                
                // A stored 100 is treated as a marker for the default setting rather than a real
                // quality value.
                if (quality == 100)
                {
                    return qualityDefault;
                }
                else if (quality < 20) // we changed values, so need to update to the new lowest value.
                {
                    // The stored value is rewritten in place, so later reads no longer take this
                    // branch.
                    PlayerPrefs.SetInt("CartographyQuality", 20);
                    return CartographyQuality.High;
                }

                return (CartographyQuality)quality;
            }
            set
            {
                // Comparing through the getter means a stored value below 20 is rewritten before
                // the comparison, and the event fires only on a real change.
                if (value != quality)
                {
                    PlayerPrefs.SetInt("CartographyQuality", (int)value);
                    onQualityChanged?.Invoke();
                }
            }
        }
    }
}
