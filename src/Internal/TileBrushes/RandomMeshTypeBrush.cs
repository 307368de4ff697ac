/*
 * Places one weighted-random mesh per tile and queues it into the inherited mesh combiner at a
 * jittered position. Any tile with water draws from the water pool. Other tiles draw from the pool
 * for their land type. Initialize marks all five pools dirty before base initialization runs, and
 * Draw does nothing while the brush is disabled.
 */
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Geometry;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Random Single Typed")]
    public class RandomMeshTypeBrush : AbstractMeshTileBrush, ISimpleMeshTileBrush
    {
        [SerializeField] private AbstractMeshTileBrushSettings _meshSettings;
        [SerializeField] private TileRandomness _randomness;

        [SerializeField] private MeshWeights _water;
        [SerializeField] private MeshWeights _arid;
        [SerializeField] private MeshWeights _dry;
        [SerializeField] private MeshWeights _temperate;
        [SerializeField] private MeshWeights _wet;

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _meshSettings;

        public override void Initialize()
        {
            _water.SetDirty();
            _arid.SetDirty();
            _dry.SetDirty();
            _temperate.SetDirty();
            _wet.SetDirty();
            base.Initialize();
        }

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, TileBrush.Modifier modifier, CartographyQuality quality, Transform parent)
        {
            if (!Enabled)
            {
                return;
            }

            IWeightedValue<float, Mesh> weightedValue;
            // Any water level above zero overrides the land type, so an arid tile with water still
            // draws from the water pool.
            if (tile.Water > 0)
            {
                weightedValue = _water.GetRandom();
            }
            else
            {
                // ARID_ONE and ARID_TWO share the arid pool. Any type not listed here throws, so a
                // new TileType needs its own pool and case.
                weightedValue = tile.Type switch
                {
                    TileType.ARID_ONE => _arid.GetRandom(),
                    TileType.ARID_TWO => _arid.GetRandom(),
                    TileType.DRY => _dry.GetRandom(),
                    TileType.TEMPERATE => _temperate.GetRandom(),
                    TileType.WET => _wet.GetRandom(),
                    _ => throw new System.NotImplementedException($"There is no implementation present for type {tile.Type}"),
                };
            }

            // The vertical jitter is HEIGHT_OFFSET scaled by Random.value, which lies in 0..1, and
            // the modifier's offset is added after the randomized tile point.
            Vector3 position = converter.PointToRandomWorld(tile.Point, _randomness) + (HEIGHT_OFFSET * Random.value) + modifier.offset;
            Quaternion rotation = Quaternion.identity;
            Vector3 scale = Vector3.one * modifier.scale;
            // Mirroring is fixed per weighted entry rather than rolled: a mirrorable entry always
            // has its x scale negated.
            scale.x = weightedValue.mirrorable ? -scale.x : scale.x;

            _meshCombiner.Add(weightedValue.value, position, rotation, scale);
        }
    }
}
