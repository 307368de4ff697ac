/*
 * Declares a noise source that can be sampled at 2D or 3D points, with four channels per sample,
 * and that exposes a texture.
 */
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
	public interface INoiseGenerator
	{
		Vector4 Sample(float x, float y);
		Vector4 Sample(Vector2 point);
		Vector4 Sample(Vector3 point);
		Texture Texture { get; }
	}
}
