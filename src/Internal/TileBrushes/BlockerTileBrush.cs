/*
 * Decorates a blocked tile with weighted random meshes. Below a weight of 0.9 it first lays a ring
 * of small meshes along the tile's sides, and in every case it scatters medium, large and huge
 * meshes inside the tile. The count for each size comes from a four-point curve in the settings,
 * sampled around the weight and scaled by the modifier's amount and the count override.
 * GetRandomMeshes fills one reused list. DrawRandomContents shuffles that list and pairs it, index
 * by index, with per-mesh randomness and spread factors and with the positions returned by the
 * converter.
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
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Blocker")]
    public class BlockerTileBrush : AbstractWeightedTileBrush
    {
        [Header("Settings")]
        [SerializeField] protected float _verticalOffset;
        [SerializeField] protected BlockerTileBrushSettings _settings;
        [SerializeField] protected BlockerTileBrushSettingsObject _externalSettings;

        [Header("Overrides")]
        [SerializeField] private float _countOverride = 1;

        [Header("Meshes")]
        [SerializeField] private MeshWeights _small;
        [SerializeField] private MeshWeights _medium;
        [SerializeField] private MeshWeights _large;
        [SerializeField] private MeshWeights _huge;

        #region NonSerialized

        /// <summary>
        /// Shared buffer that GetRandomMeshes returns and clears on every call, so its contents
        /// hold only until the next call. It is not serialized with the asset.
        /// </summary>
        [NonSerialized] private List<IWeightedValue<float, Mesh>> _randomList =
            new List<IWeightedValue<float, Mesh>>(32);

        #endregion

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => settings;

        protected override WeightedTileBrushSettings _internalWeightSettings => settings;

        /// <summary>
        /// An assigned external settings asset takes precedence over the inline settings.
        /// </summary>
        private BlockerTileBrushSettings settings =>
            _externalSettings != null ? _externalSettings.settings : _settings;

        public override void Initialize()
        {
            _small.SetDirty();
            _medium.SetDirty();
            _large.SetDirty();
            _huge.SetDirty();
            base.Initialize();
        }

        private List<IWeightedValue<float, Mesh>> GetRandomMeshes(float weight, float countModifier, float randomSpread)
        {
            countModifier *= _countOverride;

            // The weight is widened by randomSpread on each side, and each size's count is drawn
            // between the curve's values at both ends, then scaled and rounded. Example: weight
            // 0.5, spread 0.25 and medium (0, 2, 4, 6) give 1.5 at 0.25 and 4.5 at 0.75, so
            // roughly 2 to 4 medium meshes at modifier 1.
            var min = weight - randomSpread;
            var max = weight + randomSpread;

            var m = (int)math.round(RandomEvaluation(settings.medium, min, max) * countModifier);
            var l = (int)math.round(RandomEvaluation(settings.large, min, max) * countModifier);
            var h = (int)math.round(RandomEvaluation(settings.huge, min, max) * countModifier);
            _randomList.Clear();

            // Sizes are appended huge first, then large, then medium. Small meshes are used only
            // by DrawEdge.
            if (h > 0)
                _randomList.AddRange(_huge.GetRandom(h));

            if (l > 0)
                _randomList.AddRange(_large.GetRandom(l));

            if (m > 0)
                _randomList.AddRange(_medium.GetRandom(m));
            return _randomList;
        }

        /// <summary>
        /// Returns a random value between the curve evaluated at the low end and at the high end of
        /// the weight range.
        /// </summary>
        private float RandomEvaluation(float4 value, float time, float time2)
        {
            var eval = Evaluate(new[] { value.x, value.y, value.z, value.w }, time);
            var eval2 = Evaluate(new[] { value.x, value.y, value.z, value.w }, time2);
            return Random.Range(eval, eval2);
        }

        /// <summary>
        /// Piecewise-linear interpolation over evenly spaced control values; four values sit at
        /// times 0, 1/3, 2/3 and 1, and times outside 0..1 clamp to the ends. Example: time 0.5
        /// gives index1 = floor(3 × 0.5) = 1, index2 = 2 and fraction (0.5 − 1/3) / (1/3) = 0.5,
        /// which is the midpoint of values[1] and values[2].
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

        protected override void DrawWeight(Tile tile, ICartographyConverter converter, float weight,
            TileBrush.Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge)
        {
            // The edge ring is skipped at weights of 0.9 and above, while the random contents are
            // always drawn.
            if (weight < 0.9f)
                DrawEdge(tile, converter, weight, modifier);
            DrawRandomContents(tile, converter, weight, modifier);
        }

        private void DrawEdge(Tile tile, ICartographyConverter converter, float weight, TileBrush.Modifier modifier)
        {
            // Walks each side from corner i toward the next corner, wrapping the last side back to
            // corner 0, and places edgeResolution points on it. The end corner is excluded because
            // it starts the next side, so a square at resolution 2 yields its four corners and
            // four side midpoints.
            var positions = Enumerable.Range(0, converter.Translator.cornerCount)
                .SelectMany((i) =>
                {
                    var startPos = converter.Translator.GetWorldSpaceCorner(i);
                    var endPos = converter.Translator.GetWorldSpaceCorner((i + 1) % converter.Translator.cornerCount);
                    var step = 1.0f / settings.edgeResolution;

                    return Enumerable.Range(0, settings.edgeResolution)
                        .Select((j) => math.lerp(startPos, endPos, j * step));
                })
                .ToArray();

            var meshes = _small.GetRandom(positions.Length);

            for (var index = 0; index < positions.Length; index++)
            {
                var mesh = meshes[index];
                var position = tile.position + positions[index];

                // Pulls each point toward the tile centre by the mesh's identifier. With edgeMod
                // 1, identifier 0 sits on the edge and identifier 0.25 sits three quarters of the
                // way out.
                var newPosition = math.lerp(tile.position, position, settings.edgeMod - mesh.identifier);
                newPosition.z += settings.edgeDepthOffset;

                DrawMesh(mesh.value, newPosition, modifier.scale, mesh.mirrorable);
            }
        }

        private void DrawRandomContents(Tile tile, ICartographyConverter converter, float weight,
            TileBrush.Modifier modifier)
        {
            var meshes = GetRandomMeshes(weight, modifier.amount, settings.randomSpread);
            // Shuffling before the factors are built keeps each factor aligned with its mesh while
            // mixing the sizes across the positions.
            Shuffle(meshes);
            var randomnessMod = settings.positionRandomness.Evaluate(weight);

            // A higher identifier gives a mesh less random jitter and a wider spread; identifier 1
            // removes its randomness factor entirely.
            var randomMods = meshes
                .Select((x) => settings.randomness * (1 - x.identifier) * randomnessMod)
                .ToArray();

            var spreadMods = meshes
                .Select((x) => new float2(settings.spread.x * x.identifier, settings.spread.y * x.identifier))
                .ToArray();
            var positionArray = converter.PointToRandomWorld(tile.Point, meshes.Count, new TileRandomness
            {
                randomness = settings.positionRandomness.Evaluate(weight),
                minSpread = settings.spread,
                verticalOffset = _verticalOffset
            }, randomMods, spreadMods);

            for (var index = 0; index < positionArray.Length; index++)
            {
                var mesh = meshes[index];
                var depthOffset = settings.centerDepthOffsetWeighted.Evaluate(mesh.identifier);
                var position = positionArray[index];
                position.z += depthOffset;

                DrawMesh(mesh.value, position, modifier.scale, mesh.mirrorable);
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
    }

    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Blocker (Settings)")]
    public class BlockerTileBrushSettingsObject : ScriptableObject
    {
        public BlockerTileBrushSettings settings;
    }

    [Serializable]
    public class BlockerTileBrushSettings : WeightedTileBrushSettings
    {
        [Header("Distribution")]
        public float randomness = 1;
        public float2 spread = new float2(1, 0.50f);
        public float randomSpread = 0.25f;
        public float edgeDepthOffset;
        public int edgeResolution = 2;
        public float edgeMod = 1;

        public AnimationCurve centerDepthOffsetWeighted = AnimationCurve.Linear(0, 0, 1, 1);

        /// <summary>
        /// Four control values per size, read by Evaluate at weights 0, 1/3, 2/3 and 1 to give mesh
        /// counts.
        /// </summary>
        public float4 medium;
        public float4 large;
        public float4 huge;
    }
}
