/*
 * Applies an ISkyColor palette to the sky or resets it, and exposes a material.
 */
using UnityEngine;

namespace Fennelia.Cartography.Sky
{
	public interface ISkyRenderer
	{
		void ResetColor();
		void SetColor(ISkyColor color);
		Material material { get; }
	}
}
