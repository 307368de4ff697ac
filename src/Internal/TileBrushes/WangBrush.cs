/*
 * Chooses a prefab for each tile from a 4-bit neighbour code and instantiates it under the parent.
 * A bit is set for north (1), east (2), south (4) and west (8) when that neighbour has the same
 * bridge value at the same elevation. The code selects one prefab container. A prefab inside that
 * container is picked using the tile's seed, then placed at the tile's world point.
 */
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Wang")]
    public class WangBrush : TileBrush, IPrefabTileBrush
    {
        [SerializeField] private PrefabContainer[] _containers;
        [SerializeField] private float _scale = 1;

        [System.Serializable]
        public struct PrefabContainer
        {
            public GameObject[] prefabs;
        }

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, Modifier modifier)
        {
            int index = CalculateScore(tile, map);

            // An isolated tile (code 0) shares the slot of a fully joined tile (code 15). The
            // containers array therefore holds 15 entries indexed by code minus one. For example,
            // north plus east gives 1 + 2 = 3, which reads _containers[2].
            if (index == 0)
            {
                index = 15;
            }


            // The pick inside the container is seeded from the tile rather than from
            // UnityEngine.Random.
            _containers[index - 1].prefabs.GetRandom(out GameObject prefab, (int)tile.GetRandomSeed(true));
            GameObject instance = Instantiate(prefab, parent, true);
            // Only the brush's own scale applies here; the modifier's scale and offset are not
            // used.
            instance.transform.localScale = _scale * Vector3.one;
            instance.transform.position = converter.PointToWorld(tile.Point);
        }

        private int CalculateScore(Tile tile, CartographyRenderer map)
        {
            int2 north = tile.Point + new int2(0, 1);
            bool tileNorth = map.GetBridge(north) == tile.Bridge;
            byte elevationNorth = map.GetElevation(north);
    
            int2 south = tile.Point + new int2(0, -1);
            bool tileSouth = map.GetBridge(south) == tile.Bridge;
            byte elevationSouth = map.GetElevation(south);

            int2 west = tile.Point + new int2(-1, 0);
            bool tileWest = map.GetBridge(west) == tile.Bridge;
            byte elevationWest = map.GetElevation(west);

            int2 east = tile.Point + new int2(1, 0);
            bool tileEast = map.GetBridge(east) == tile.Bridge;
            byte elevationEast = map.GetElevation(east);

            int code = 0;
            // Neighbours are matched on bridge value, not decoration, and only at equal elevation.
            if (tileNorth && elevationNorth == tile.Elevation) code += 1;
            if (tileSouth && elevationSouth == tile.Elevation) code += 4;
            if (tileWest && elevationWest == tile.Elevation) code += 8;
            if (tileEast && elevationEast == tile.Elevation) code += 2;
            return code;
        }
    }
}
