/*
 * Counts how many of a chunk's tiles have each theme, type, decoration, effect, standalone
 * decoration and custom type, and fills a ChunkStatistics sized to the chunk's tile total. Tiles
 * are fetched from the renderer at the chunk origin plus each local offset and gathered into a
 * reused list. Each counter is then a separate pass over that list.
 */
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography.Rendering;

namespace Fennelia.Cartography.Internal
{
    public class ChunkStatisticsBuilder
    {
        /// <summary>
        /// Reused across Build calls and cleared at the start of each call.
        /// </summary>
        private List<Tile> _tiles = new();

        public ChunkStatistics Build(TileChunk chunk, CartographyRenderer cartography)
        {
            _tiles.Clear();
            for (var x = 0; x < chunk.Size.x; x++)
            {
                for (var y = 0; y < chunk.Size.y; y++)
                {
                    _tiles.Add(cartography.GetTile(chunk.Point + new Unity.Mathematics.int2(x, y)));
                }
            }

            var value = ChunkStatistics.Create(chunk.Size.x * chunk.Size.y);

            for (var theme = 0; theme < ChunkStatistics.MaxThemeCount; theme++)
            {
                value.ThemeCounts[theme] = _tiles.Count(x => x.Theme == theme);
                // Slot 0 counts the water tiles of a theme whatever their type. Slots from 1 up
                // count only dry tiles, so a dry tile of type 0 lands in no type slot.
                value.TypeCounts[theme, 0] = _tiles.Count(x => x.Theme == theme && x.Water > 0);

                for (var type = 1; type < ChunkStatistics.MaxTypeCount; type++)
                {
                    value.TypeCounts[theme, type] = _tiles.Count(x => x.Theme == theme && x.Type == type && x.Water == 0);
                }

                for (var decoration = 0; decoration < ChunkStatistics.MaxDecorationCount; decoration++)
                {
                    value.DecorationCounts[theme, decoration] = _tiles.Count(x => x.Theme == theme && x.Decoration == decoration);
                }
            }

            for (var effect = 0; effect < ChunkStatistics.MaxEffectCount; effect++)
            {
                value.EffectCounts[effect] = _tiles.Count(x => x.Effect == effect);
            }

            for (int decoration = 0; decoration < ChunkStatistics.MaxStandaloneDecorationCount; decoration++)
            {
                value.StandaloneDecorationCounts[decoration] = _tiles.Count(x => x.StandaloneDecoration == decoration);
            }

            for (int customType = 0; customType < ChunkStatistics.MaxCustomTypeCount; customType++)
            {
                value.CustomTypeCounts[customType] = _tiles.Count(x => x.CustomType == customType);
            }

            return value;
        }
    }
}
