/*
 * Base class for brushes that gather mesh pieces into one MeshCombiner and return them as a single
 * combined mesh. Initialize builds the combiner from the serialized scale, so it has to run before
 * a subclass adds pieces or CreateMeshes is called. CreateMeshes merges everything added so far
 * and pairs the result with the materials and with the subclass's layer and shadow settings.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Rendering;
using Fennelia.Cartography.Internal.Utilities;
using UnityEngine;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    public abstract class AbstractMeshTileBrush : TileBrush, IMeshTileBrush
    {
        [SerializeField, Space(16f)]
        protected Material[] _materials;

        [SerializeField]
        protected float _scale = 1f;

        protected MeshCombiner _meshCombiner;

        protected abstract AbstractMeshTileBrushSettings _internalMeshSettings { get; }

        public override void Initialize()
        {
            // A new combiner is created on every call, so any pieces added before a
            // re-initialisation are dropped.
            _meshCombiner = new MeshCombiner(_scale);
        }

        public virtual MeshContainer[] CreateMeshes()
        {
            var mesh = _meshCombiner.Combine();
            mesh.name = $"Tiled Brush ({name})";
            var container = new MeshContainer
            {
                Mesh = mesh,
                Materials = _materials,
                CastShadows = _internalMeshSettings.castShadows,
                ReceiveShadows = _internalMeshSettings.receiveShadows,
                Layer = _internalMeshSettings.layer
            };

            return new[] {container};
        }
    }
}
