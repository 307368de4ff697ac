/*
 * Scatters weighted random tree meshes of four sizes over a tile. The count for each size comes
 * from a four-point curve sampled around the tile's weight, and tiles with a diagonal passage get
 * a boosted weight and amount. The converter then returns one position per mesh, shaped by
 * per-mesh randomness and spread factors. The quality level trims the list, and the remaining
 * mesh–position pairs are shuffled together before drawing with the modifier's offset and scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using float4 = Unity.Mathematics.float4;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Tree")]
    public class TreeTileBrush : AbstractWeightedTileBrush
    {
        [Header("Settings")]
        [SerializeField] protected float _verticalOffset;
        [SerializeField] protected TreeTileBrushSettings _settings;
        [SerializeField] protected TreeTileBrushSettingsObject _externalSettings;

        [Header("Overrides")]
        [SerializeField] private float _countOverride = 1;

        [Header("Meshes")]
        [SerializeField] private MeshWeights _small;
        [SerializeField] private MeshWeights _medium;
        [SerializeField] private MeshWeights _large;
        [SerializeField] private MeshWeights _huge;

        #region NonSerialized

        /// <summary>
        /// Reused buffer that GetRandomMeshes returns after clearing it on every call.
        /// </summary>
        [NonSerialized] private List<IWeightedValue<float, Mesh>> _randomList =
            new List<IWeightedValue<float, Mesh>>(32);

        #endregion

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _treeTileBrushSettings;

        protected override WeightedTileBrushSettings _internalWeightSettings => _treeTileBrushSettings;

        private TreeTileBrushSettings _treeTileBrushSettings =>
            _externalSettings != null ? _externalSettings.settings : _settings;

        public override void Initialize()
        {
            _small.SetDirty();
            _medium.SetDirty();
            _large.SetDirty();
            _huge.SetDirty();
            base.Initialize();
        }

        private List<IWeightedValue<float, Mesh>> GetRandomMeshes(float weight, float countModifier, float randomSpread,
            CartographyQuality quality)
        {
            var min = weight - randomSpread;
            var max = weight + randomSpread;

            // Low weights triple the top of the range. Example: weight 0.1 with spread 0.25 spans
            // −0.15 to 1.05, which Evaluate clamps to the first and last control values.
            if (weight < 0.25f)
                max *= 3f;

            var s = (int)math.round(
                RandomEvaluation(_treeTileBrushSettings.small, min, max) * countModifier * _countOverride);
            var m = (int)math.round(
                RandomEvaluation(_treeTileBrushSettings.medium, min, max) * countModifier * _countOverride);
            var l = (int)math.round(
                RandomEvaluation(_treeTileBrushSettings.large, min, max) * countModifier * _countOverride);
            var h = (int)math.round(
                RandomEvaluation(_treeTileBrushSettings.huge, min, max) * countModifier * _countOverride);
            _randomList.Clear();

            // Sizes are appended from huge down to small, and this order decides which meshes
            // survive the fidelity cut in DrawWeight.
            if (h > 0)
                _randomList.AddRange(_huge.GetRandom(h));

            if (l > 0)
                _randomList.AddRange(_large.GetRandom(l));

            if (m > 0)
                _randomList.AddRange(_medium.GetRandom(m));

            if (s > 0)
                _randomList.AddRange(_small.GetRandom(s));

            return _randomList;
        }

        private float RandomEvaluation(float4 value, float time, float time2)
        {
            var eval = Evaluate(new[] { value.x, value.y, value.z, value.w }, time);
            var eval2 = Evaluate(new[] { value.x, value.y, value.z, value.w }, time2);
            return Random.Range(eval, eval2);
        }

        /// <summary>
        /// Piecewise-linear interpolation through four control values at times 0, 1/3, 2/3 and 1;
        /// times outside 0..1 clamp to the ends. Example: time 0.8 gives index1 = 2 and fraction
        /// (0.8 − 2/3) / (1/3) = 0.4, so the result is 60% of values[2] plus 40% of values[3].
        /// </summary>
        private static float Evaluate(IReadOnlyList<float> values, float time)
        {
            if (time <= 0)
            {
                return values[0];
            }

            if (time >= 1)
            {
                return values[values.Count - 1];
            }

            var step = 1.0f / (values.Count - 1);
            var index1 = (int)math.floor((values.Count - 1) * time);
            var index2 = math.clamp(index1 + 1, 0, values.Count - 1);

            var index1Time = step * index1;
            var index2Time = step * index2;
            var value = (time - index1Time) / (index2Time - index1Time);

            var a = values[index1];
            var b = values[index2];

            return math.lerp(a, b, value);
        }

        /// <summary>
        /// Share of the meshes kept at each quality level; any unlisted value keeps all of them.
        /// </summary>
        private float GetFidelity(CartographyQuality quality)
        {
            switch (quality)
            {
                case CartographyQuality.High:
                    return 1;
                case CartographyQuality.Medium:
                    return 0.8f;
                case CartographyQuality.Low:
                    return 0.65f;
                case CartographyQuality.Lowest:
                    return 0.5f;
                default:
                    return 1;
            }
        }

        protected override void DrawWeight(Tile tile, ICartographyConverter converter, float weight,
            TileBrush.Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge)
        {
            var amount = modifier.amount;

            // A diagonal passage raises the weight by 23%, with a floor of 0.55, and raises the
            // amount by 23%. Weight 0.3 becomes 0.55 and weight 0.6 becomes 0.738.
            if (containsDiagonalPassage)
            {
                weight = math.max(0.55f, weight * 1.23f);
                amount *= 1.23f;
            }

            var meshes = GetRandomMeshes(weight, amount, _treeTileBrushSettings.randomSpread, quality);
            var wantedRandomness = _treeTileBrushSettings.randomness.Evaluate(weight);
            // Next to an edge, the position randomness is multiplied by
            // nextToEdgeRandomnessModifier.
            var randomnessMod = _treeTileBrushSettings.positionRandomness.Evaluate(weight) *
                                (isNextToEdge ? _treeTileBrushSettings.nextToEdgeRandomnessModifier : 1);

            // A mesh's jitter shrinks as its identifier grows, while its spread grows with the
            // identifier. Both arrays follow the mesh order, so index i of each belongs to mesh i.
            var randomMods = meshes
                .Select((x) => wantedRandomness * (1 - x.identifier) * randomnessMod)
                .ToArray();

            var spreadMods = meshes
                .Select((x) => new float2(_treeTileBrushSettings.spread.x * x.identifier,
                    _treeTileBrushSettings.spread.y * x.identifier))
                .ToArray();

            var positionArray = converter.PointToRandomWorld(tile.Point, meshes.Count, new TileRandomness
            {
                randomness = _treeTileBrushSettings.positionRandomness.Evaluate(weight),
                minSpread = _treeTileBrushSettings.spread,
                verticalOffset = _verticalOffset
            }, randomMods, spreadMods);

            var fidelity = GetFidelity(quality);
            // Only the first ceil(count × fidelity) meshes are kept. Seven meshes at Low keep
            // ceil(4.55) = 5, and because the list runs from huge to small, small meshes are
            // dropped first.
            var maxCount = (int)math.ceil(meshes.Count * fidelity);

            var positions = new List<MeshPositionContainer>(meshes.Count);
            // The minimum keeps the index inside both the mesh list and the returned position
            // array.
            var iterationCount = math.min(maxCount, math.min(meshes.Count, positionArray.Length));
            for (var index = 0; index < iterationCount; index++)
            {
                positions.Add(new MeshPositionContainer
                {
                    mesh = meshes[index],
                    position = positionArray[index]
                });
            }

            // Shuffling the pairs rather than the meshes alone mixes the draw order while each
            // mesh keeps its own position.
            Shuffle(positions);
            for (var index = 0; index < positions.Count; index++)
            {
                var positionContainer = positions[index];
                DrawMesh(positionContainer.mesh.value, positionContainer.position + modifier.offset, modifier.scale,
                    positionContainer.mesh.mirrorable);
            }
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. Integer Random.Range excludes its upper bound, so r runs
        /// from i to count − 1.
        /// </summary>
        private static void Shuffle<T>(IList<T> ts)
        {
            var count = ts.Count;
            var last = count - 1;
            for (var i = 0; i < last; ++i)
            {
                var r = Random.Range(i, count);
                var tmp = ts[i];
                ts[i] = ts[r];
                ts[r] = tmp;
            }
        }

        private struct MeshPositionContainer
        {
            public IWeightedValue<float, Mesh> mesh;
            public float3 position;
        }
    }

    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Tree (Settings)")]
    public class TreeTileBrushSettingsObject : ScriptableObject
    {
        public TreeTileBrushSettings settings;
    }

    [Serializable]
    public class TreeTileBrushSettings : WeightedTileBrushSettings
    {
        [Header("Distribution")]
        public AnimationCurve randomness;

        public float2 spread = new float2(1, 0.50f);
        public float randomSpread = 0.25f;
        public float nextToEdgeRandomnessModifier = 1;

        /// <summary>
        /// Four control values per size, read at weights 0, 1/3, 2/3 and 1 to give mesh counts.
        /// </summary>
        public float4 small;
        public float4 medium;
        public float4 large;
        public float4 huge;
    }
}
