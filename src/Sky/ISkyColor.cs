/*
 * Read-only sky palette: dark and bright sky colors, matching cloud colors, a fog color and a wind
 * value.
 */
using UnityEngine;

namespace Fennelia.Cartography.Sky
{
	public interface ISkyColor
	{
		Color Dark { get; }
		Color Bright { get; }
		Color CloudDark { get; }
		Color CloudBright { get; }
		Color Fog { get; }
		float Wind { get; }
	}

}
