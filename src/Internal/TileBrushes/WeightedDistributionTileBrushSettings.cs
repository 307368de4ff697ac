/*
 * Adds curves that map a tile's weight to spread and count limits. By default, as weight goes from
 * 0 to 1, spread rises from 0.15 to 0.65 and the count range from 1–2 to 3–5.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes {
    [Serializable]
    public class WeightedDistributionTileBrushSettings : WeightedTileBrushSettings {
        [Header("Distribution")]
        public AnimationCurve spreadX = AnimationCurve.Linear(0.0f, 0.15f, 1.0f, 0.65f);

        public AnimationCurve spreadY = AnimationCurve.Linear(0.0f, 0.15f, 1.0f, 0.65f);

        public AnimationCurve countDistributionMin = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 3.0f);

        public AnimationCurve countDistributionMax = AnimationCurve.Linear(0.0f, 2.0f, 1.0f, 5.0f);
    }
}
