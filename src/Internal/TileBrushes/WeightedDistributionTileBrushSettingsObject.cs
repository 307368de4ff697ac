/*
 * An asset holding distribution settings, which a weighted distribution brush uses instead of its
 * inline settings.
 */
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes {
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Weighted (Settings)")]
    public class WeightedDistributionTileBrushSettingsObject : ScriptableObject {
        public WeightedDistributionTileBrushSettings settings;
    }
}
