/*
 * Spawns prefab instances for one tile under a new container placed at the tile's world position,
 * at random points the converter picks. The instance count, yaw, scale and offsets come from
 * serialized fields and the caller's modifier, and instances near the area of interest's centre
 * line can be pushed sideways. An optional default prefab is added at the container's origin, and
 * each spawned object is sent the tile's team colour.
 */
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes {
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Prefab")]
    public class PrefabTileBrush : TileBrush, IPrefabTileBrush {
        private static int2 ToInt2(Vector2Int val) => new int2(val.x, val.y);

        [Space(16), SerializeField] private GameObject[] _defaultPrefabs;
        [Space(16), SerializeField] private GameObject[] _prefabs;
        [SerializeField] private TileRandomness _positionRandomness;
        [SerializeField] private float _scale = 1.0f;
        [SerializeField] private Vector3 _worldSpaceScale = Vector3.one;
        [SerializeField] private Vector3 _worldSpaceOffset = Vector3.zero;
        [SerializeField] private bool _applyCurvedWorldPosition = true;
        [Range(0.0f, 1.0f), SerializeField] private float _rotationRandomness = 0.0f;
        [SerializeField] private int2 _count = new int2(1, 1);
        [SerializeField] private float _centerShift;

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, Modifier modifier) {
            if (_prefabs.Length == 0) {
                Debug.LogWarning("Prefab brush (" + name + ") has no prefabs assigned!");
                return;
            }

            var containerObject = new GameObject("Container");
            containerObject.transform.SetParent(parent);
            containerObject.transform.position = converter.PointToWorld(tile.Point);

            // Centering turns on for any shift larger than 0.001 in magnitude. The band limits are
            // the world z of the area's min and max points, lowered by 2 and by 1.
            var isCentered = math.abs(_centerShift) > 0.001f;
            var centerOffset = isCentered ? converter.PointToWorld(converter.AreaOfInterest.center) : float3.zero;

            var centerMax = isCentered ? converter.PointToWorld(ToInt2(converter.AreaOfInterest.max)).z - 1.0f : 0.0f;
            var centerMin = isCentered ? converter.PointToWorld(ToInt2(converter.AreaOfInterest.min)).z - 2.0f : 0.0f;

            // Integer Random.Range excludes the upper bound, so (1,1) gives 1 and (2,5) gives 2 to
            // 4.
            int count = Mathf.Max(0, Random.Range(_count.x, _count.y));
            var instances = converter.PointToRandomWorld(tile.Point, count, _positionRandomness);

            int index = 0;

            foreach (var position in instances) {
                float3 translation = float3.zero;

                if (isCentered) {
                    // Only instances strictly inside the z band move, away from the centre's x:
                    // with a shift of 0.5, an instance at x 3 beside a centre at x 1 ends at x
                    // 3.5.
                    if (position.z > centerMin && position.z < centerMax) {
                        translation.x += position.x > centerOffset.x ? _centerShift : -_centerShift;
                    }
                }

                // Yaw is scaled by _rotationRandomness, so 0.5 allows up to 90 degrees either way
                // and 0 allows none.
                var rotation = Quaternion.Euler(0.0f, Random.Range(-180.0f, 180.0f) * _rotationRandomness, 0.0f);
                // The first instance follows the tile's stored variation, and later ones combine a
                // random index with the tile's seed, modulo the prefab count.
                int variation = tile.Variation % _prefabs.Length;

                if (index > 0) {
                    variation = (int)(((uint)Random.Range(0, _prefabs.Length) + tile.GetRandomSeed(AllowVariations)) % (uint)_prefabs.Length);
                }

                index++;

                var instanceObject = Instantiate(_prefabs[variation], containerObject.transform, true);
                instanceObject.transform.localScale = modifier.scale * _scale * Vector3.one;
                // Position is set in world space after parenting, summing the random point, the
                // centre shift, the modifier offset and _worldSpaceOffset.
                instanceObject.transform.position = position + translation + modifier.offset;
                instanceObject.transform.position += _worldSpaceOffset;
                instanceObject.transform.rotation = rotation;

                if (_applyCurvedWorldPosition) {
                    instanceObject.AddComponent<CurvedWorldTranslatorBehavior>();
                }

                // Objects without a SetColorDelayedSimple receiver ignore the message.
                instanceObject.SendMessage("SetColorDelayedSimple", tile.TeamColorIndex, SendMessageOptions.DontRequireReceiver);
            }
            
            // This is reached only when _prefabs is non-empty, because of the early return. A null
            // default entry ends the call without spawning anything.
            if (_defaultPrefabs != null && _defaultPrefabs.Length > 0)
            {
                var prefabIndex = Random.Range(0, _defaultPrefabs.Length);
                var defaultPrefab = _defaultPrefabs[prefabIndex];
                if (defaultPrefab == null)
                {
                    return;
                }
                
                var instanceObject = Instantiate(defaultPrefab, containerObject.transform, true);
                instanceObject.transform.localPosition = Vector3.zero;

                if (_applyCurvedWorldPosition) {
                    instanceObject.AddComponent<CurvedWorldTranslatorBehavior>();
                }

                instanceObject.SendMessage("SetColorDelayedSimple", tile.TeamColorIndex, SendMessageOptions.DontRequireReceiver);
            }
        }
    }
}
