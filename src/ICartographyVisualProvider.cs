/*
 * Extends the map data and minimap contracts with lookups from tile layer values to visual assets:
 * texture sets, terrain texture indices and brushes. Brushes come in tile, chunk and world forms.
 * They are keyed by theme, type, decoration, effect, bridge, water, standalone decoration or
 * custom type, and a permanent set takes no key.
 */
using Fennelia.Cartography.Internal.ChunkBrushes;
using Fennelia.Cartography.Internal.TileBrushes;

namespace Fennelia.Cartography
{
    public interface ICartographyVisualProvider : ICartographyProvider, IMinimapGeneratorProvider
    {
        int TypesPerThemeCount { get; }

        TextureSet GetTextureSet(byte theme, byte type, byte road);
        int GetTerrainTextureIndex(byte theme, byte type);
        int GetTerrainCustomTextureIndex(byte customType);

        ChunkBrush[] GetThemeChunkBrushes(byte theme);
        WorldBrush[] GetThemeWorldBrushes(byte theme);

        /// <summary>
        /// Type, decoration and water lookups also need the theme, while effect, bridge, standalone
        /// decoration and custom type lookups take only their own byte.
        /// </summary>
        TileBrush[] GetTypeTileBrushes(byte theme, byte type);
        TileBrush[] GetCustomTypeTileBrushes(byte customType);
        ChunkBrush[] GetTypeChunkBrushes(byte theme, byte type);
        WorldBrush[] GetTypeWorldBrushes(byte theme, byte type);

        TileBrush[] GetDecorationTileBrushes(byte theme, byte type, byte decoration);
        ChunkBrush[] GetDecorationChunkBrushes(byte theme, byte type, byte decoration);
        WorldBrush[] GetDecorationWorldBrushes(byte theme, byte type, byte decoration);

        TileBrush[] GetEffectTileBrushes(byte effect);
        /// <summary>
        /// Bridges have only tile brushes; no chunk or world lookup is declared for them.
        /// </summary>
        TileBrush[] GetBridgeTileBrushes(byte bridge);
        ChunkBrush[] GetEffectChunkBrushes(byte effect);
        WorldBrush[] GetEffectWorldBrushes(byte effect);

        TileBrush[] GetWaterTileBrushes(byte theme, byte water);
        ChunkBrush[] GetWaterChunkBrushes(byte theme, byte water);
        WorldBrush[] GetWaterWorldBrushes(byte theme, byte water);

        TileBrush[] GetStandaloneDecorationTileBrushes(byte decoration);
        ChunkBrush[] GetStandaloneDecorationChunkBrushes(byte decoration);
        WorldBrush[] GetStandaloneDecorationWorldBrushes(byte decoration);

        ChunkBrush[] GetPermanentChunkBrushes();
        WorldBrush[] GetPermanentWorldBrushes();

        ChunkBrush[] GetCustomTypeChunkBrushes(byte customType);
        WorldBrush[] GetCustomTypeWorldBrushes(byte customType);
    }
}
