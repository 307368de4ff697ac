/*
 * Lays random meshes along the sides of a tile that face a neighbour with no decoration or water
 * and no higher elevation. For each corner, DrawWeight picks the matching neighbour from the
 * converter's list. TryDrawNeighboringEdge then spreads edgeResolution points along that side,
 * keeps each point by a fill chance and sets its height from the neighbour's elevation. Settings
 * come only from the external settings asset.
 */
using System;
using System.Linq;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Fennelia.Grid;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Edge")]
    public class TileEdgeBrush : AbstractWeightedTileBrush
    {
        [SerializeField] private float _amountMultiplier = 1;
        [SerializeField] private TileEdgeBrushSettingsObject _externalSettings;
        [SerializeField] private MeshWeights _meshes;

        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _externalSettings.settings;

        protected override WeightedTileBrushSettings _internalWeightSettings => _externalSettings.settings;

        private TileEdgeBrushSettings settings => _externalSettings.settings;

        protected override void DrawWeight(Tile tile, ICartographyConverter converter, float weight,
            TileBrush.Modifier modifier, CartographyQuality quality, bool containsDiagonalPassage,
            bool isNextToEdge, CartographyRenderer map)
        {
            var points = converter.AllNeighbouringPoints(tile.Point);
            // The side from corner i to corner i+1 faces every (points / corners)-th neighbour:
            // square N, E, S, W of its eight, hexagonal each of its six.
            for (var index = 0; index < converter.Translator.cornerCount; index++)
            {
                TryDrawNeighboringEdge(tile, converter.Translator, map, modifier, index, points[index * points.Length / converter.Translator.cornerCount]);
            }
        }

        private void TryDrawNeighboringEdge(Tile tile, Translator translator,
            CartographyRenderer map, TileBrush.Modifier modifier, int neighborIndex, int2 neighbouringPoint)
        {
            // A neighbour with decoration, with water or at a higher elevation gets no edge meshes
            // on this side.
            if (map.GetDecoration(neighbouringPoint) > 0)
                return;

            if (map.GetWater(neighbouringPoint) > 0)
                return;

            var elev = map.GetElevation(neighbouringPoint);
            if (elev > tile.Elevation)
                return;


            var isWithinMap = map.IsWithinMap(neighbouringPoint);
            // The extra vertical offset applies only when this tile is inside the map and the
            // neighbour is outside it.
            var outSideOfMap = tile.IsWithinMap && !isWithinMap;
            var elevation = translator.elevationStep * elev;

            var start = translator.GetWorldSpaceCorner(neighborIndex);
            var end = translator
                .GetWorldSpaceCorner(neighborIndex + 1 >= translator.cornerCount ? 0 : neighborIndex + 1);

            var step = 1.0f / settings.edgeResolution;

            // Points run from the start corner toward the end corner without including it, because
            // the end corner begins the next side.
            var points = Enumerable.Range(0, settings.edgeResolution)
                .Select((j) => math.lerp(start, end, j * step))
                .ToArray();

            // Meshes are picked for every point before any point is skipped, so a skipped point
            // leaves its mesh unused.
            var meshes = _meshes.GetRandom(points.Length);

            for (var i = 0; i < points.Length; i++)
            {
                // The fill chance is edgeFillChange.x for neighbours inside the map and .y for
                // those outside. A point is dropped when the random draw exceeds the chance.
                var fillAmount = isWithinMap ? settings.edgeFillChange.x : settings.edgeFillChange.y;
                fillAmount *= _amountMultiplier;
                if (translator.random.NextFloat() > fillAmount)
                    continue;

                var mesh = meshes[i];
                var position = tile.position + points[i];
                var random = translator.random.NextFloat(settings.edgeMod.x, settings.edgeMod.y);

                // The random factor plus the identifier decide how far from the centre the mesh
                // lands. With edgeMod (0.9, 1) and identifier 0.1, it lands at about 1.0 to 1.1
                // times the point's offset.
                var newPosition = math.lerp(tile.position, position, random + mesh.identifier);
                newPosition.z += settings.edgeDepthOffset;
                // The height is replaced rather than offset, so each mesh sits at the neighbour's
                // elevation.
                newPosition.y = elevation + (outSideOfMap ? settings.edgeOutsideOfMapOffset : 0);

                DrawMesh(mesh.value, newPosition, modifier.scale, mesh.mirrorable);
            }
        }
    }

    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Edge (Settings)")]
    public class TileEdgeBrushSettingsObject : ScriptableObject
    {
        public TileEdgeBrushSettings settings;
    }

    [Serializable]
    public class TileEdgeBrushSettings : WeightedTileBrushSettings
    {
        public float edgeDepthOffset;
        [Header("Distribution")]
        public int edgeResolution = 2;
        public float2 edgeMod = 1;
        public float2 edgeFillChange = 0.25f;
        public float edgeOutsideOfMapOffset = 0.1f;
    }
}
