/*
 * A serializable weighted table of float values keyed by size. Initialize fills the base class's
 * list by casting each FloatEntry to the weighted-value interface.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    [Serializable]
    public class FloatWeights : WeightedValues<float, float>
    {
        [Serializable]
        public struct FloatEntry : IWeightedValue<float, float>
        {
            public float size;
            public float value;
            [Range(0, 1)]
            public float weight;
            public bool mirrorable;

            /// <summary>
            /// Explicit implementations map the serialized fields onto the interface, with size
            /// acting as the identifier.
            /// </summary>
            float IWeightedValue<float, float>.identifier => size;
            float IWeightedValue<float, float>.value => value;
            float IWeightedValue<float, float>.weight => weight;
            bool IWeightedValue<float, float>.mirrorable => mirrorable;
        }

        public FloatEntry[] Values;

        public FloatWeights(FloatEntry[] values)
        {
            Values = values;
        }

        protected override void Initialize()
        {
            // FloatEntry is a struct, so each cast boxes a copy; later edits to Values are not
            // seen by this list until Initialize runs again.
            _originalValues = Values.Cast<IWeightedValue<float, float>>().ToList();
        }
    }
}
