/*
 * Computes a weight between 0 and 1 for each tile from its neighbours and hands it to subclasses
 * that place meshes. WeightedTileBrushSettings holds the tuning: additive terms for decorations,
 * theme, type, elevation and roads, a multiplier per water level, and the curves.
 * AbstractWeightedTileBrush.Draw sums the terms for each neighbour, scales each by the neighbour's
 * direction, normalises, applies the water multiplier and the weight curve, and checks for
 * diagonal passages on square grids. It then calls both DrawWeight overloads. Subclasses place
 * meshes through DrawMesh, which relies on the canvas and converter cached by Draw.
 */
using Fennelia.Cartography.Converter;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [System.Serializable]
    public class WeightedTileBrushSettings : AbstractMeshTileBrushSettings
    {
        [System.Serializable]
        public class WeightEntry
        {
            /// <summary>
            /// Compared against a neighbour's decoration byte, or its standalone decoration byte
            /// for entries in that list.
            /// </summary>
            public byte[] Indexes;
            /// <summary>
            /// Every entry contributes to each neighbour: Same when the byte is listed here,
            /// Different when it is not.
            /// </summary>
            [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
            public float Same;
            [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
            public float Different;

            /// <summary>
            /// Linear scan, so a byte listed twice changes nothing.
            /// </summary>
            public bool Contains(byte b)
            {
                for (int i = 0; i < Indexes.Length; i++)
                {
                    if (Indexes[i] == b)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Bounds the inspector range of every term. The water multipliers range over 0..100
        /// instead of ±100.
        /// </summary>
        private const float WEIGHT_CHANGE = 100;

        [Header("Colors")]
        public bool useRandomColors;
        /// <summary>
        /// Sampled at Random.value for each placed mesh when random colours are on.
        /// </summary>
        public Gradient colorGradient;

        [Header("Decorations")]
        public WeightEntry[] decorations;

        [Header("Standalone Decorations")]
        public WeightEntry[] standaloneDecorations;

        [Header("Theme")]
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float sameThemeMultiplier;
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float differentThemeMultiplier;

        [Header("Type")]
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float sameTypeMultiplier;
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float differentTypeMultiplier;

        [Header("Elevation")]
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float elevationBelowMultiplier;
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float elevationAboveMultiplier;

        [Header("Roads")]
        [Range(-WEIGHT_CHANGE, WEIGHT_CHANGE)]
        public float roadMultiplier;

        /// <summary>
        /// Water level 3 uses the edge multiplier, 1 uses shallow and 2 uses deep. Any other level
        /// leaves the weight unscaled.
        /// </summary>
        [Header("Water")]
        [Range(0, WEIGHT_CHANGE)]
        public float edgeWaterMultiplier;
        [Range(0, WEIGHT_CHANGE)]
        public float shallowWaterMultiplier;
        [Range(0, WEIGHT_CHANGE)]
        public float deepWaterMultiplier;

        [Header("Randomness")]
        public AnimationCurve positionRandomness = AnimationCurve.Linear(0, 0.5f, 1, 0.5f);

        [Header("Weights")]
        public AnimationCurve weightCurve = AnimationCurve.Linear(0, 0, 1, 1);
    }

    public abstract class AbstractWeightedTileBrush : AbstractMeshTileBrush, ISimpleMeshTileBrush
    {
        [System.Serializable]
        public struct OverrideSettings
        {
            public bool useRandomColors;
            public Gradient colorGradient;
        }

        private static readonly ProfilerMarker _drawSetupMarker = new ProfilerMarker("AbstractWeightedTileBrush.Draw.Setup");
        private static readonly ProfilerMarker _drawLoopMarker = new ProfilerMarker("AbstractWeightedTileBrush.Draw.Loop");
        private static readonly ProfilerMarker _drawTeardownMarker = new ProfilerMarker("AbstractWeightedTileBrush.Draw.Teardown");
        private static readonly ProfilerMarker _drawWeight = new ProfilerMarker("AbstractWeightedTileBrush.DrawWeight");

        /// <summary>
        /// When false, every neighbour counts with weight 1 instead of a weight based on its
        /// direction.
        /// </summary>
        [SerializeField] private bool _useAngleBasedWeight = true;
        [SerializeField] private OverrideSettings _overrideSettings;

        private float _weightPercent;
        /// <summary>
        /// -1 means not yet computed. A positive total is cached for good. A total of 0 is
        /// recomputed on every Draw and turns off neighbour weighting.
        /// </summary>
        private float _maximumWeight = -1;
        /// <summary>
        /// Both are cached from the latest Draw so that IsPositionFree can use them. DrawMesh is
        /// therefore only meaningful after Draw has run.
        /// </summary>
        private TileBrushCanvas _canvas;
        private ICartographyConverter _converter;
        /// <summary>
        /// Slot i matches neighbour i from AllNeighbouringPoints. The square diagonal check reads
        /// all eight slots.
        /// </summary>
        private bool[] _neighbourHasPassage = new bool[8];

        protected abstract WeightedTileBrushSettings _internalWeightSettings { get; }

        /// <summary>
        /// Sums the direction weights of every diagonal neighbour around the origin, with lean
        /// removed from their world points.
        /// </summary>
        private void TryCalculateMaxWeight(ICartographyConverter converter)
        {
            if (_maximumWeight > 0)
            {
                return;
            }

            _maximumWeight = 0;

            for (int i = 0; i < converter.Translator.diagonalNeighborCount; i++)
            {
                float3 tilePoint = converter.RemoveLean(converter.PointToWorld(converter.Translator.GetDiagonalNeighbor(int2.zero, i)));
                float neighbourWeight = GetNeighbourWeight(float3.zero, tilePoint);

                _maximumWeight += neighbourWeight;
            }
        }

        private float GetNeighbourWeight(float3 tile, float3 neighbour)
        {
            if (!_useAngleBasedWeight)
            {
                return 1;
            }

            // atan2(dx, -dz) / π lies in -1..1, so the weight lies in 0..2. A neighbour at -z
            // gives atan2(0, 1) = 0 and weight 0. A neighbour at +z gives π and weight 2. A
            // neighbour beside the tile at +x gives π/2 and weight 1.
            return (math.abs(math.atan2(neighbour.x - tile.x, -(neighbour.z - tile.z)) / math.PI)) * 2;
        }
        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, TileBrush.Modifier modifier, CartographyQuality quality, Transform parent)
        {
            if (!Enabled)
            {
                return;
            }

            bool isNextToEdge = false;

            // Must run before the _maximumWeight check below.
            TryCalculateMaxWeight(converter);
            _canvas = canvas;
            _converter = converter;

            NativeSlice<int2> neighbouringPoints = converter.AllNeighbouringPoints(tile.Point);
            float weightPercent = 0;

            // Bridges skip weighting, so their weight starts from zero before the water factors
            // and they have no passages.
            System.Array.Clear(_neighbourHasPassage, 0, _neighbourHasPassage.Length);
            if (_maximumWeight > 0 && tile.Bridge == 0)
            {
                // The sum of this tile's actual neighbour weights, used to normalise.
                // _maximumWeight only decides whether weighting runs at all.
                float maxWeight = 0;
                for (int i = 0; i < neighbouringPoints.Length; i++)
                {
                    int2 point = neighbouringPoints[i];
                    int index = map.PointToIndex(point);

                    float mod = 0;
                    bool hasPassage = false;

                    byte decoration = map.GetDecoration(index);
                    // A match in any decoration entry marks this neighbour as having a passage.
                    for (int j = 0; j < _internalWeightSettings.decorations.Length; j++)
                    {
                        WeightedTileBrushSettings.WeightEntry weightEntry = _internalWeightSettings.decorations[j];
                        bool contains = weightEntry.Contains(decoration);
                        mod += contains ? weightEntry.Same : weightEntry.Different;

                        if (contains)
                        {
                            hasPassage = true;
                        }
                    }

                    // The standalone list may be null and is then skipped; the decorations list
                    // has no such check.
                    if (_internalWeightSettings.standaloneDecorations != null)
                    {
                        byte standaloneDecoration = map.GetStandaloneDecoration(index);
                        for (int j = 0; j < _internalWeightSettings.standaloneDecorations.Length; j++)
                        {
                            WeightedTileBrushSettings.WeightEntry weightEntry = _internalWeightSettings.standaloneDecorations[j];
                            bool contains = weightEntry.Contains(standaloneDecoration);

                            mod += contains ? weightEntry.Same : weightEntry.Different;

                            if (contains)
                            {
                                hasPassage = true;
                            }
                        }
                    }

                    int drawnElevation = CartographyConverter.GetCombinedElevation(
                        tile.Elevation, tile.Water, tile.Bridge, tile.CustomType
                    );

                    // Both sides use the converter's combined elevation, which folds in water,
                    // bridge and custom type, so the two are compared on the same scale.
                    int elevationDifference = CartographyConverter.GetCombinedElevation(
                        map.GetElevation(index),
                        map.GetWater(index),
                        map.GetBridge(index),
                        map.GetCustomType(index)
                    ) - drawnElevation;

                    byte water = map.GetWater(index);
                    // True when exactly one of the two tiles has water.
                    bool waterChange = (tile.Water == 0 && water != 0) || (tile.Water != 0 && water == 0);

                    // A neighbour counts as connected only within one combined level and with the
                    // same water state. A difference of 1 is connected; a difference of 2 or -2
                    // counts as an edge.
                    if (math.abs(elevationDifference) < 2 && !waterChange)
                    {
                        bool sameTheme = map.GetTheme(index) == tile.Theme;
                        bool sameType = map.GetType(index) == tile.Type;
                        bool sameDecoration = decoration == tile.Decoration;

                        if (tile.Decoration == 0)
                        {
                            mod += sameTheme ? _internalWeightSettings.sameThemeMultiplier : 0;
                            mod += !sameTheme ? _internalWeightSettings.differentThemeMultiplier : 0;
                            mod += sameType ? _internalWeightSettings.sameTypeMultiplier : 0;
                            mod += !sameType ? _internalWeightSettings.differentTypeMultiplier : 0;
                        }
                        else
                        {
                            mod += sameDecoration ? _internalWeightSettings.sameThemeMultiplier : 0;
                            mod += !sameDecoration ? _internalWeightSettings.differentThemeMultiplier : 0;
                            mod += sameDecoration ? _internalWeightSettings.sameTypeMultiplier : 0;
                            mod += !sameDecoration ? _internalWeightSettings.differentTypeMultiplier : 0;
                        }

                        if (map.GetRoad(index) > 0)
                        {
                            mod += _internalWeightSettings.roadMultiplier;
                        }

                        mod += elevationDifference < 0 ? _internalWeightSettings.elevationBelowMultiplier : 0;
                        mod += elevationDifference > 0 ? _internalWeightSettings.elevationAboveMultiplier : 0;
                    }
                    else
                    {
                        // Edge neighbours get only the elevation terms and mark the tile as next
                        // to an edge.
                        mod += elevationDifference < 0 ? _internalWeightSettings.elevationBelowMultiplier : 0;
                        mod += elevationDifference > 0 ? _internalWeightSettings.elevationAboveMultiplier : 0;

                        isNextToEdge = true;
                    }

                    float3 neighbourPoint = converter.PointToWorld(point, index);
                    float neighbourWeight = GetNeighbourWeight(tile.position, neighbourPoint);
                    maxWeight += neighbourWeight;
                    // The direction weight scales the neighbour's terms. For example, mod 10 with
                    // weight 2 adds 20.
                    weightPercent += mod * neighbourWeight;
                    _neighbourHasPassage[i] = hasPassage;
                }

                // Example: neighbour weights 2 and 1 with mods 0.5 and -0.2 give (1.0 - 0.2) / 3 ≈
                // 0.27, then the clamp to 0..1.
                weightPercent = Mathf.Clamp01(weightPercent / maxWeight);
            }

            // At most one of these multipliers applies. A bridge tile keeps weight 0 here, but the
            // curve can still map 0 to a nonzero value.
            weightPercent *= tile.Water == 3 ? _internalWeightSettings.edgeWaterMultiplier : 1;
            weightPercent *= tile.Water == 1 ? _internalWeightSettings.shallowWaterMultiplier : 1;
            weightPercent *= tile.Water == 2 ? _internalWeightSettings.deepWaterMultiplier : 1;
            _weightPercent = _internalWeightSettings.weightCurve.Evaluate(weightPercent);

            // A passage counts as diagonal when an odd slot is set and both of its even neighbours
            // are clear. For example, slot 1 set with slots 0 and 2 clear gives NorthEast.
            bool containsDiagonalPassage = false;
            if (converter.Type == TranslatorType.SQUARE)
            {
                bool containsNorthEast = !_neighbourHasPassage[0] && _neighbourHasPassage[1] && !_neighbourHasPassage[2];
                bool containsEastSouth = !_neighbourHasPassage[2] && _neighbourHasPassage[3] && !_neighbourHasPassage[4];
                bool containsSouthWest = !_neighbourHasPassage[4] && _neighbourHasPassage[5] && !_neighbourHasPassage[6];
                bool containsWestNorth = !_neighbourHasPassage[6] && _neighbourHasPassage[7] && !_neighbourHasPassage[0];

                containsDiagonalPassage = containsNorthEast || containsEastSouth || containsSouthWest || containsWestNorth;
            }

            // Both overloads run on every call. A subclass overrides the one it needs; overriding
            // both would draw twice.
            DrawWeight(tile, converter, _weightPercent, modifier, quality, containsDiagonalPassage, isNextToEdge);
            DrawWeight(tile, converter, _weightPercent, modifier, quality, containsDiagonalPassage, isNextToEdge, map);
        }

        protected virtual void DrawWeight(Tile tile, ICartographyConverter converter, float weight, TileBrush.Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge)
        {
        }


        protected virtual void DrawWeight(Tile tile, ICartographyConverter converter, float weight, TileBrush.Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage, bool isNextToEdge, CartographyRenderer map)
        {
        }

        /// <summary>
        /// The position counts as free when the canvas value at its lean-removed x and z is below
        /// 0.1.
        /// </summary>
        private bool IsPositionFree(Vector3 position)
        {
            position = _converter.RemoveLean(position);
            return _canvas.GetValue(position.x, position.z) < 0.1f;
        }

        protected void DrawMesh(Mesh mesh, float3 position, float scale, bool mirrored)
        {
            // The occupancy check runs before the null-mesh check, and either one skips the
            // placement.
            if (!IsPositionFree(position))
            {
                return;
            }

            if (mesh == null)
            {
                return;
            }

            Quaternion rotation = Quaternion.identity;
            Vector3 size = Vector3.one * scale;

            if (mirrored)
            {
                size.x = -size.x;
            }

            // The override's flag wins. If only the settings flag is set, the settings' gradient
            // is used. One colour is sampled for each mesh.
            if (_overrideSettings.useRandomColors || _internalWeightSettings.useRandomColors)
            {
                Color color = (_overrideSettings.useRandomColors ? _overrideSettings.colorGradient : _internalWeightSettings.colorGradient).Evaluate(Random.value);
                _meshCombiner.Add(mesh, position + (HEIGHT_OFFSET * Random.value), rotation, size, color);
                return;
            }

            _meshCombiner.Add(mesh, position + (HEIGHT_OFFSET * Random.value), rotation, size);
        }
    }
}
