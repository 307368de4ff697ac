/*
 * Supplies what a minimap needs: theme counts and textures, a tile for each point made of four
 * byte layers, and custom type colors by index.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public interface IMinimapGeneratorProvider
    {
        public int themeCount { get; }
        public int maxThemeCount { get; }
        public Texture2D GetThemeTexture(int theme);
        public MinimapTile GetTile(int2 point);

        public int customTypeCount { get; }
        public Color GetCustomTypeColor(int index);
    }
	public struct MinimapTile
	{
        public byte theme;
        public byte type;
        public byte decoration;
        public byte customType;
    }
}
