/*
 * Builds wall geometry for each tile by checking its four orthogonal neighbours. A side segment is
 * added toward each neighbour that has the same decoration at the same elevation. A tower piece is
 * added unless the wall runs straight through. Each piece is a model/decal mesh pair split across
 * two combiners, which CreateMeshes later merges into two containers that share one material
 * array. Initialize must run before Draw because it creates the combiners. Front towers also
 * instantiate a prefab under the given parent.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Walls")]
    public class WallsMeshBrush : TileBrush, ISimpleMeshTileBrush, IMeshTileBrush
    {
        [SerializeField] private AbstractMeshTileBrushSettings _modelMeshSettings;
        [SerializeField] private AbstractMeshTileBrushSettings _decalMeshSettings;
        /// <summary>
        /// Both the model container and the decal container get this same material array.
        /// </summary>
        [SerializeField] private Material[] _materials;
        [SerializeField] private Variant[] _variants;
        [SerializeField] private GameObject[] _towerPrefabs;
        /// <summary>
        /// Passed to both combiners and also multiplied into the tower prefab's scale.
        /// </summary>
        [SerializeField] private float _scale = 1f;


        private MeshCombiner _modelMeshCombiner;
        private MeshCombiner _decalMeshCombiner;

        public override void Initialize()
        {
            _modelMeshCombiner = new MeshCombiner(_scale);
            _decalMeshCombiner = new MeshCombiner(_scale);
        }

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, TileBrush.Modifier modifier, CartographyQuality quality, Transform parent)
        {
            // The upper bound of Random.Range is exclusive for ints, so this is a valid variant
            // index. The same number later drives the height offset and the prefab choice.
            int random = Random.Range(0, _variants.Length);
            Variant variant = _variants[random];

            // The height offset depends on the variant index: variant 0 sits 0.123 × HEIGHT_OFFSET
            // up and variant 2 sits 0.369 × HEIGHT_OFFSET up.
            float3 position = tile.position + (HEIGHT_OFFSET * (float)(random + 1) * 0.123f);
            Quaternion rotation = Quaternion.identity;
            Vector3 scale = Vector3.one * modifier.scale;

            // Captures the shared position, rotation and scale, so the model and the decal of a
            // pair always land with the same transform.
            void AddVariant(VariantPair pair)
            {
                _modelMeshCombiner.Add(pair.model, position, rotation, scale);
                _decalMeshCombiner.Add(pair.decals, position, rotation, scale);
            }

            // North is +y in grid space and east is +x.
            int2 above = tile.Point + new int2(0, 1);
            bool tileAbove = map.GetDecoration(above) == tile.Decoration;
            byte elevationAbove = map.GetElevation(above);

            int2 below = tile.Point + new int2(0, -1);
            bool tileBelow = map.GetDecoration(below) == tile.Decoration;
            byte elevationBelow = map.GetElevation(below);

            int2 left = tile.Point + new int2(-1, 0);
            bool tileLeft = map.GetDecoration(left) == tile.Decoration;
            byte elevationLeft = map.GetElevation(left);

            int2 right = tile.Point + new int2(1, 0);
            bool tileRight = map.GetDecoration(right) == tile.Decoration;
            byte elevationRight = map.GetElevation(right);

            // A tower shows unless the wall runs straight through on an axis: it is hidden only
            // when both opposite neighbours on an axis match at the tile's own height, so both join.
            bool shouldShowTower = (!(tileAbove && tileBelow) || elevationAbove != tile.Elevation || elevationBelow != tile.Elevation) && (!(tileLeft && tileRight) || elevationLeft != tile.Elevation || elevationRight != tile.Elevation);

            // A neighbour joins only at equal elevation. A matching wall one step higher or lower
            // gets no segment toward it.
            if (tileAbove && elevationAbove == tile.Elevation)
            {
                AddVariant(variant.north);
            }

            if (tileBelow && elevationBelow == tile.Elevation)
            {
                AddVariant(variant.south);
            }

            if (tileLeft && elevationLeft == tile.Elevation)
            {
                AddVariant(variant.west);
            }

            if (tileRight && elevationRight == tile.Elevation)
            {
                AddVariant(variant.east);
            }

            // For example, a tile joined north and south at its own height shows no tower. An L
            // corner joined north and east shows one.
            if (shouldShowTower)
            {
                // When the south neighbour joins, the back tower piece is used and no prefab is
                // spawned. Otherwise the front piece is used and a prefab is spawned.
                bool isBack = tileBelow && elevationBelow == tile.Elevation;

                AddVariant(isBack ? variant.towerBack : variant.towerFront);
                if (!isBack)
                {
                    SpawnTowerPrefab(tile, converter, modifier, parent, random);
                }
            }
        }

        private void SpawnTowerPrefab(Tile tile, ICartographyConverter converter, TileBrush.Modifier modifier, Transform parent, int random)
        {
            // The variant index wraps over the prefab list. With 4 variants and 2 prefabs,
            // variants 0 and 2 share prefab 0. An empty slot simply spawns nothing.
            int index = random % _towerPrefabs.Length;
            GameObject original = _towerPrefabs[index];
            if (original == null)
            {
                return;
            }

            // The world position is set afterwards to the tile's point, so the prefab gets none of
            // the height offset given to the meshes.
            GameObject instance = Instantiate(original, parent, true);
            instance.transform.localScale = modifier.scale * _scale * Vector3.one;
            instance.transform.position = converter.PointToWorld(tile.Point);
        }

        /// <summary>
        /// Combines everything queued by earlier Draw calls. The model container comes first and
        /// the decal container second.
        /// </summary>
        public MeshContainer[] CreateMeshes()
        {
            return new MeshContainer[]
            {
                CreateContainer(_modelMeshSettings, _modelMeshCombiner),
                CreateContainer(_decalMeshSettings, _decalMeshCombiner),
            };
        }

        private MeshContainer CreateContainer(AbstractMeshTileBrushSettings settings, MeshCombiner combiner)
        {
            Mesh mesh = combiner.Combine();
            // Both containers receive the same name.
            mesh.name = "Tiled Brush (" + name + ")";

            return new MeshContainer
            {
                Mesh = mesh,
                Materials = _materials,
                CastShadows = settings.castShadows,
                ReceiveShadows = settings.receiveShadows,
                Layer = settings.layer,
            };
        }

        /// <summary>
        /// Six model/decal pairs: front and back towers plus one segment for each orthogonal
        /// direction.
        /// </summary>
        [System.Serializable]
        private struct Variant
        {
            public VariantPair towerFront;
            public VariantPair towerBack;

            public VariantPair north;
            public VariantPair south;
            public VariantPair west;
            public VariantPair east;
        }

        [System.Serializable]
        private struct VariantPair
        {
            public Mesh model;
            public Mesh decals;
        }
    }
}
