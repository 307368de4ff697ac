/*
 * Picks a mesh for each tile from the tile's seed and variation instead of from weights,
 * optionally mirrors it, and queues it into the mesh combiner. Initialize builds the
 * TileRandomness from the single serialized randomness value, so it must run before Draw. Draw
 * does nothing while the brush is disabled.
 */
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Random (Strict)")]
    public class StrictRandomMeshBrush : AbstractMeshTileBrush, ISimpleMeshTileBrush
    {
        private static readonly Vector3 _mirrorScale = new Vector3(-1, 1, 1);

        [SerializeField] private AbstractMeshTileBrushSettings _meshSettings;

        [SerializeField] private bool _allowMirroring = true;
        [SerializeField] private float3 _offset = float3.zero;
        [SerializeField] private float _randomness;
        [SerializeField] private Mesh[] _meshes;

        private TileRandomness _tileRandomness;

        public override void Initialize()
        {
            // Only the randomness amount comes from the inspector. Spread, distance from center
            // and vertical offset are fixed at zero.
            _tileRandomness = new TileRandomness
            {
                randomness = _randomness,
                minSpread = new float2(0, 0),
                distanceFromCenter = 0,
                verticalOffset = 0,
            };
            base.Initialize();
        }

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _meshSettings;

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, TileBrush.Modifier modifier, CartographyQuality quality, Transform parent)
        {
            if (!Enabled)
            {
                return;
            }

            // The same seed picks both the mesh and the mirroring. With 3 meshes, seed 7 gives
            // index 7 % 3 = 1 and (7 / 3) % 2 = 0, so it is not mirrored. Seed 10 gives index 1
            // and 10 / 3 = 3, which is odd, so it is mirrored.
            uint seed = tile.GetRandomSeed(false) + tile.Variation;
            // One randomized point is requested and only the first is used.
            float3 position = converter.PointToRandomWorld(tile.Point, 1, _tileRandomness)[0];
            Mesh mesh = _meshes[seed % _meshes.Length];
            Vector3 scale = Vector3.one;
            if (_allowMirroring && ((seed / _meshes.Length) % 2) == 1)
            {
                scale = _mirrorScale;
            }

            scale *= modifier.scale;

            // The height jitter still comes from Random.value, so only the mesh choice and the
            // mirroring follow the seed.
            _meshCombiner.Add(mesh, position + _offset + (HEIGHT_OFFSET * Random.value), Quaternion.identity, scale);
        }
    }
}
