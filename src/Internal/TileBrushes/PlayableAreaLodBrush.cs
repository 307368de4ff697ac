/*
 * Chooses one of three level-of-detail settings, each a modifier plus brushes, for a tile from its
 * distance to the converter's area of interest.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes {
    [Serializable]
    public struct LodSettings : ILodSettings {
        [SerializeField] private TileBrush.Modifier _modifier;
        [SerializeField] private TileBrush[] _brushes;

        public TileBrush.Modifier modifier => _modifier;
        public TileBrush[] brushes => _brushes;
    }

    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Playable Area LOD Brush")]
    public class PlayableAreaLodBrush : TileBrush, IPlayableAreaLodBrush {
        [SerializeField] private LodSettings _far;
        [SerializeField] private LodSettings _near;
        [SerializeField] private LodSettings _inside;
        [SerializeField] private float _distance;

        public ILodSettings GetBrush(Tile tile, ICartographyConverter converter) {
            var distance = converter.GetDistanceFromAreaOfInterest(tile.Point);

            // Any distance within 0.01 of zero, of either sign, counts as inside.
            if (Math.Abs(distance) < 0.01f) {
                return _inside;
            }
            
            // Tiles at or below the area's top row are near at any distance, and only tiles past
            // yMax use the threshold: with _distance 8, a distance of 5 is near and 10 is far.
            if (tile.Point.y <= converter.AreaOfInterest.yMax) {
                return _near;
            }
            
            return distance < _distance ? _near : _far;
        }
    }
}
