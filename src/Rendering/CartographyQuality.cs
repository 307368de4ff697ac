/*
 * Ranks render quality levels, with lower values for higher quality; Lowest carries the low-end
 * mobile content profile attribute.
 */
using Fennelia.Utilities;

namespace Fennelia.Cartography.Rendering
{
	public enum CartographyQuality
	{
		High = 20,
		Medium = 30,
		Low = 40,
		[ContentProfile(ContentProfileType.MobileLowEnd)]
		Lowest = 50,
	}
}
