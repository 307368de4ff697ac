/*
 * Spawns waterfall prefabs on the edges where a tile stands higher than one of its four
 * neighbours. Draw compares the tile's elevation with each neighbour. For each lower one, it calls
 * SpawnPrefab with that side's settings and a direction vector. SpawnPrefab picks a prefab
 * variant, then places and stretches the instance between the two tiles according to the elevation
 * drop.
 */
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Waterfall")]
    public class WaterfallTileBrush : TileBrush, IPrefabTileBrush
    {
        /// <summary>
        /// Per-side prefab variants, plus the factors that turn the elevation drop into extra
        /// offset and scale along the side's direction.
        /// </summary>
        [System.Serializable]
        private class Settings
        {
            public GameObject[] prefabs;
            public float elevationScale;
            public float elevationOffset;
        }

        [Space(16)]
        [SerializeField] private Settings _north;
        [SerializeField] private Settings _east;
        [SerializeField] private Settings _west;
        [SerializeField] private Settings _south;
        [SerializeField] private bool _applyCurvedWorldPosition = true;
        [SerializeField] private float _yOffset = 0;

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, TileBrush.Modifier modifier)
        {
            Tile northTile = map.GetTile(tile.Point + new Unity.Mathematics.int2(0, -1));
            // Only a strictly lower neighbour spawns a waterfall, and several sides can spawn on
            // one tile.
            if (tile.Elevation > northTile.Elevation)
            {
                SpawnPrefab(tile, northTile, parent, converter, Vector3.forward, _north);
            }

            Tile westTile = map.GetTile(tile.Point + new Unity.Mathematics.int2(-1, 0));
            if (tile.Elevation > westTile.Elevation)
            {
                SpawnPrefab(tile, westTile, parent, converter, Vector3.right, _east);
            }

            Tile eastTile = map.GetTile(tile.Point + new Unity.Mathematics.int2(1, 0));
            if (tile.Elevation > eastTile.Elevation)
            {
                SpawnPrefab(tile, eastTile, parent, converter, Vector3.left, _west);
            }

            Tile southTile = map.GetTile(tile.Point + new Unity.Mathematics.int2(0, 1));
            if (tile.Elevation > southTile.Elevation)
            {
                SpawnPrefab(tile, southTile, parent, converter, Vector3.back, _south);
            }
        }

        private void SpawnPrefab(Tile centerTile, Tile extentTile, Transform parent, ICartographyConverter converter, Vector3 scaleDirection, Settings settings)
        {
            // A side without prefabs throws instead of spawning nothing.
            if (settings.prefabs is null || settings.prefabs.Length == 0)
            {
                throw new System.Exception("Found no prefab");
            }
            // The variant is fixed by the tile's variation and seed; e.g. Variation 3 and seed 10
            // with four prefabs give index 13 % 4 = 1.
            int variationIndex = (int)((centerTile.Variation + centerTile.GetRandomSeed(AllowVariations)) % (uint)settings.prefabs.Length);
            GameObject prefab = settings.prefabs[variationIndex];

            GameObject instance = GameObject.Instantiate(prefab, parent, true);

            int elevationDifference = centerTile.Elevation - extentTile.Elevation;

            Vector3 centerPosition = converter.PointToWorld(centerTile.Point, -1);
            Vector3 extentPosition = converter.PointToWorld(extentTile.Point, -1);

            // Placed halfway between the two tile positions, at the lower tile's height plus
            // _yOffset. It is then pushed along the direction by drop/8 times elevationOffset, so
            // a drop of 4 with an offset of 2 moves it 1 unit.
            Vector3 instancePosition = Vector3.Lerp(centerPosition, extentPosition, 0.5f);
            instancePosition.y = extentPosition.y + _yOffset;
            instancePosition += scaleDirection * (elevationDifference / 8f * settings.elevationOffset);

            instance.transform.position = instancePosition;

            Vector3 instanceScale = Vector3.one;
            // Height scale is half the drop, e.g. 2 for a drop of 4. The direction term adds
            // drop/8 times elevationScale on that axis, which subtracts for the left and back
            // vectors.
            instanceScale.y = elevationDifference / 2f;
            instanceScale += scaleDirection * (elevationDifference / 8f * settings.elevationScale);

            instance.transform.localScale = instanceScale;

            if (_applyCurvedWorldPosition)
            {
                // The curved-world component is added only when the flag is set.
                instance.AddComponent<CurvedWorldTranslatorBehavior>();
            }
        }
    }
}
