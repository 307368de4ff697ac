/*
 * Maps each CartographyQuality to a scale factor from 1 down to 0; any unlisted value falls back
 * to 1, the same as High.
 */
namespace Fennelia.Cartography.Rendering
{
    public static class CartographyQualityExtensions
    {
        public static float GetFidelityModifier(this CartographyQuality quality)
        {
            return quality switch
            {
                CartographyQuality.High => 1f,
                CartographyQuality.Medium => 0.66f,
                CartographyQuality.Low => 0.33f,
                CartographyQuality.Lowest => 0,
                _ => 1,
            };
        }
    }
}
