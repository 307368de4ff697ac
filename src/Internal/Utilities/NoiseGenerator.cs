/*
 * Precomputes a square texture that holds four independent Perlin noise fields, one per colour
 * channel. Sample reads it bilinearly and returns four signed values scaled by the configured
 * strengths. The texture is built once in the constructor, so later changes to the settings affect
 * only the scale and strength applied in Sample.
 */
using Fennelia.Cartography.Common;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
	public class NoiseGenerator : INoiseGenerator
	{
		private INoiseSettings _settings;
		private Texture2D _texture;

		public Texture Texture => _texture;

		public NoiseGenerator(INoiseSettings settings)
		{
			_settings = settings;
			_texture = Generate(settings);
		}

		public Vector4 Sample(Vector2 point)
		{
			return Sample(point.x, point.y);
		}

		public Vector4 Sample(Vector3 point)
		{
			// Uses x and z, reading a 3D position on the horizontal plane.
			return Sample(point.x, point.z);
		}

		public Vector4 Sample(float x, float y)
		{
			// Coordinates are divided by the texture size and multiplied by the global scale to
			// form UVs.
			Vector4 noise = _texture.GetPixelBilinear(x / _texture.width * _settings.GlobalScale, y / _texture.height * _settings.GlobalScale);

			// Recentres each channel from 0..1 to -0.5..0.5 before scaling, e.g. 0.75 with
			// strength 2 and global strength 1 gives 0.5.
			noise.x = noise.x - 0.5f;
			noise.y = noise.y - 0.5f;
			noise.z = noise.z - 0.5f;
			noise.w = noise.w - 0.5f;

			noise.x *= _settings.Noise1.Strength * _settings.GlobalStrength;
			noise.y *= _settings.Noise2.Strength * _settings.GlobalStrength;
			noise.z *= _settings.Noise3.Strength * _settings.GlobalStrength;
			noise.w *= _settings.Noise4.Strength * _settings.GlobalStrength;

			return noise;
		}

		private static Texture2D Generate(INoiseSettings settings)
		{
			// At least 2 pixels per side.
			int resolution = Mathf.Max(2, settings.Resolution);

			Texture2D texture = new Texture2D(resolution, resolution, TextureFormat.ARGB32, false, true);

			int width = texture.width;
			int height = texture.height;
			Color[] noise = new Color[width * height];

			float globalScale = settings.GlobalScale;
			float noise1Scale = settings.Noise1.Scale;
			float noise2Scale = settings.Noise2.Scale;
			float noise3Scale = settings.Noise3.Scale;
			float noise4Scale = settings.Noise4.Scale;

			// Float counters make i / width a float division.
			for (float j = 0f; j < height; j++)
			{
				for (float i = 0f; i < width; i++)
				{
					// Each channel uses its own scale and a different offset, so the four fields
					// differ.
					float r = Mathf.PerlinNoise(   0f + i / width * noise1Scale * globalScale,       0f + j / height * noise1Scale * globalScale);
					float g = Mathf.PerlinNoise( 0.5f + i / width * noise2Scale * globalScale,       0f + j / height * noise2Scale * globalScale);
					float b = Mathf.PerlinNoise(   0f + i / width * noise3Scale * globalScale, 0.5f + j / height * noise3Scale * globalScale);
					float a = Mathf.PerlinNoise(0.25f + i / width * noise4Scale * globalScale, 0.75f + j / height * noise4Scale * globalScale);

					noise[(int)j * width + (int)i] = new Color(r, g, b, a);
				}
			}
			
			texture.SetPixels(noise);

			texture.Apply(true);

			return texture;
		}
	}
}
