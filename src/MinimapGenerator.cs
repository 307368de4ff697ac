/*
 * Renders a minimap texture with one pixel per world tile. The constructor copies every theme
 * texture's pixels and each custom type colour into persistent native arrays, which Dispose frees.
 * Generate caches the theme textures as a [theme, row, column] colour table. Draw colours each
 * tile either from its custom type or by looking up its theme, type and decoration in that table.
 * FixColors can afterwards snap every pixel to the nearest theme palette colour.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using System.Collections.Generic;

namespace Fennelia.Cartography
{
    public class MinimapGenerator : System.IDisposable
    {
        private const int SCALE = 1;
        private readonly IMinimapGeneratorProvider _provider;
        private readonly int2 _worldSize;
        private Color[,,] _colors;

        private Texture2D _texture;
        /// <summary>
        /// Allocated with Allocator.Persistent, so Dispose must be called to release it.
        /// </summary>
        private NativeArray<float3> _nativePalette;
        private NativeArray<float3> _nativeCustomTypePalette;

        public MinimapGenerator(int2 worldSize, IMinimapGeneratorProvider provider)
        {
            _worldSize = worldSize;
            _provider = provider;
            CreateColorPalette();
            CreateCustomTypePalette();
        }

        /// <summary>
        /// Flattens all theme textures, column by column, into one list of RGB values; alpha is
        /// dropped.
        /// </summary>
        private void CreateColorPalette()
        {
            var palette = new List<float3>();
            for (var theme = 0; theme < _provider.themeCount; theme++)
            {
                var themeTexture = _provider.GetThemeTexture(theme);
                for (var x = 0; x < themeTexture.width; x++)
                for (var y = 0; y < themeTexture.height; y++)
                {
                    var sample = themeTexture.GetPixel(x, y);
                    palette.Add(new float3(sample.r, sample.g, sample.b));
                }
            }
            
            _nativePalette = new NativeArray<float3>(palette.Count, Allocator.Persistent);
            for (var index = 0; index < palette.Count; index++)
            {
                _nativePalette[index] = palette[index];
            }
        }
        
        private void CreateCustomTypePalette()
        {
            var palette = new List<float3>();
            for (var index = 0; index < _provider.customTypeCount; index++)
            {
                var color = _provider.GetCustomTypeColor(index);
                palette.Add(new float3(color.r, color.g, color.b));
            }
            
            _nativeCustomTypePalette = new NativeArray<float3>(palette.Count, Allocator.Persistent);
            for (var index = 0; index < palette.Count; index++)
            {
                _nativeCustomTypePalette[index] = palette[index];
            }
        }
        
        /// <summary>
        /// Returns null when the provider has no themes; otherwise each call builds a new texture
        /// of worldSize.
        /// </summary>
        public Texture2D Generate()
        {
            if (_provider.themeCount == 0)
            {
                return null;
            }
            
            for (var theme = 0; theme < _provider.themeCount; theme++)
            {
                var theTexture = _provider.GetThemeTexture(theme);

                // The table is sized once, from the first theme texture on the first call. Every
                // theme is read with those dimensions, so all theme textures are expected to share
                // one size.
                if (_colors == null)
                {
                    _colors = new Color[_provider.themeCount, theTexture.height, theTexture.width];
                }
                
                for (var y = 0; y < _colors.GetLength(1); y++)
                for (var x = 0; x < _colors.GetLength(2); x++)
                {
                    _colors[theme, y, x] = theTexture.GetPixel(x, y);
                }
            }
            
            _texture = new Texture2D(_worldSize.x, _worldSize.y, TextureFormat.RGB24, false, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            
            Draw();
            return _texture;
        }

        private void Draw()
        {
            for (var x = 0; x < _texture.width; x++)
            for (var y = 0; y < _texture.height; y++)
            {
                var tile = _provider.GetTile(new int2(x, y));
                
                // customType is one-based here: 0 means none, and a value of 3 uses custom colour
                // index 2.
                if (tile.customType > 0)
                {
                    _texture.SetPixel(x, y, _provider.GetCustomTypeColor(tile.customType - 1));
                }
                else
                {
                    // A theme texture works as a lookup grid: type selects the row (y) and
                    // decoration the column (x). Theme 1, type 2, decoration 5 reads pixel (5, 2)
                    // of theme 1's texture.
                    _texture.SetPixel(x, y, _colors[tile.theme, tile.type, tile.decoration]);
                }
            }
            
            // Apply uploads the SetPixel changes; without it, the rendered texture keeps its old
            // contents.
            _texture.Apply();
        }
        
        private void FixColors()
        {
            for (var x = 0; x < _texture.width; x++)
            for (var y = 0; y < _texture.height; y++)
            {
                var original = _texture.GetPixel(x, y);
                _texture.SetPixel(x, y, FindClosestColor(original));
            }
            
            _texture.Apply();
        }
        
        /// <summary>
        /// Linear search by Euclidean RGB distance over the whole theme palette. Equal distances
        /// also replace the current pick, so ties go to the later palette entry.
        /// </summary>
        private Color FindClosestColor(Color original)
        {
            var originFloat3 = new float3(original.r, original.g, original.b);
            var finalFloat3 = originFloat3;
            var smallestDistance = float.MaxValue;
            
            for (var index = 0; index < _nativePalette.Length; index++)
            {
                var sample = _nativePalette[index];
                var distance = math.distance(originFloat3, sample);
                if (distance > smallestDistance)
                {
                    continue;
                }

                finalFloat3 = sample;
                smallestDistance = distance;
            }

            return new Color(finalFloat3.x, finalFloat3.y, finalFloat3.z, 1);
        }

        // Implement IDisposable
        public void Dispose()
        {
            Object.Destroy(_texture);
            _colors = null;
            _nativePalette.Dispose();
            _nativeCustomTypePalette.Dispose();
        }
    }
}
