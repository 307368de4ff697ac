/*
 * Checks that CartographyConstants.quality reads its level back from PlayerPrefs, replaces stored
 * values that are not valid levels, and raises onQualityChanged only when the level actually
 * changes. The quality is restored to High at the end.
 */
using Fennelia.Cartography;
using Fennelia.Cartography.Rendering;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cartography.Tests
{
    public class QualityTests
    {
        [Fact]
        public void StoredQualityIsNormalisedAndChangesAreAnnouncedOnce()
        {
            PlayerPrefs.SetInt("CartographyQuality", 5);
            Assert.Equal(CartographyQuality.High, CartographyConstants.quality);
            // A stored 5 is read as High and written back as 20, the value High is stored as.
            Assert.Equal(20, PlayerPrefs.GetInt("CartographyQuality", 0));

            PlayerPrefs.SetInt("CartographyQuality", 100);
            // A value far out of range falls back to qualityDefault.
            Assert.Equal(CartographyConstants.qualityDefault, CartographyConstants.quality);

            int raised = 0;
            System.Action count = () => raised++;
            CartographyConstants.onQualityChanged += count;
            try
            {
                CartographyConstants.quality = CartographyQuality.Low;
                // Assigning the level it already has raises no event, so the count stays at 1.
                CartographyConstants.quality = CartographyQuality.Low;
                Assert.Equal(1, raised);
                Assert.Equal((int)CartographyQuality.Low, PlayerPrefs.GetInt("CartographyQuality", 0));
            }
            finally
            {
                CartographyConstants.onQualityChanged -= count;
                // Quality is process-wide static state and is put back for later tests.
                CartographyConstants.quality = CartographyQuality.High;
            }
        }
    }
}
