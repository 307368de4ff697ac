/*
 * A serializable weighted table of meshes keyed by mesh size. Initialize fills the base class's
 * list from the MeshEntry array.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    [Serializable]
    public class MeshWeights : WeightedValues<float, Mesh>
    {
        [Serializable]
        public class MeshEntry : IWeightedValue<float, Mesh>
        {
            public float meshSize;
            public Mesh mesh;
            [Range(0, 1)]
            public float weight;
            public bool mirrorable;

            /// <summary>
            /// Explicit implementations map the serialized fields onto the interface, with meshSize
            /// acting as the identifier.
            /// </summary>
            float IWeightedValue<float, Mesh>.identifier => meshSize;
            Mesh IWeightedValue<float, Mesh>.value => mesh;
            float IWeightedValue<float, Mesh>.weight => weight;
            bool IWeightedValue<float, Mesh>.mirrorable => mirrorable;
        }

        public MeshEntry[] Values;

        public MeshWeights(MeshEntry[] values)
        {
            Values = values;
        }

        protected override void Initialize()
        {
            // MeshEntry is a class, so the list shares the same entry objects as Values, and later
            // field edits are visible through it.
            _originalValues = Values.Cast<IWeightedValue<float, Mesh>>().ToList();
        }
    }
}
