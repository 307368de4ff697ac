/*
 * Scatters weighted random meshes over a tile and, depending on SpreadMode, over its neighbours,
 * adding each one to the inherited MeshCombiner. For each point, a count is drawn from _count and
 * scaled by the modifier amount, and optionally by the quality fidelity. The converter turns that
 * count into the same number of random world positions, and _meshes picks one weighted entry per
 * position. Optional mirroring flips the x scale. A non-zero _centerShift pushes positions away
 * from the area-of-interest centre on x, but only inside a z band.
 */
using System;
using System.Collections.Generic;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Utilities;
using Fennelia.Cartography.Rendering;
using Unity.Collections;
using UnityEngine;
using Unity.Mathematics;
using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Random")]
    public class RandomMeshBrush : AbstractMeshTileBrush, ISimpleMeshTileBrush
    {
        public enum SpreadMode
        {
            None,
            Neighbours,
            NeighboursExcludingCenter
        }
        
        [SerializeField]
        private AbstractMeshTileBrushSettings _meshSettings;
        
        [SerializeField]
        private bool _useRandomColors;
        
        [SerializeField]
        private Gradient _colorGradient;
        
        [SerializeField]
        private TileRandomness _randomness;
        
        [SerializeField]
        private float _mirroringChance = 0.5f;
        
        [SerializeField]
        private bool _allowMirroring;

        [SerializeField]
        private SpreadMode _mode;

        [SerializeField]
        private int2 _count;

        [SerializeField]
        private bool _allowChangesToFidelity;
        
        [SerializeField]
        private float _centerShift;

        [SerializeField]
        private MeshWeights _meshes;

        /// <summary>
        /// This list is reused across calls and cleared at the start of each Draw.
        /// </summary>
        private List<int2> _neighbours = new List<int2>();

        /// <summary>
        /// A negative x scale mirrors the mesh across its YZ plane.
        /// </summary>
        private static Vector3 _mirrorScale = new Vector3(-1f, 1f, 1f);
        
        protected override AbstractMeshTileBrushSettings _internalMeshSettings => _meshSettings;

        public override void Initialize()
        {
            _meshes.SetDirty();
            base.Initialize();
        }

        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, TileBrushCanvas canvas, Modifier modifier, CartographyQuality quality, Transform parent)
        {
            int2 ToInt2(Vector2Int val) => new int2(val.x, val.y);

            if (!Enabled)
            {
                return;
            }
            
            _neighbours.Clear();

            switch (_mode)
            {
                case SpreadMode.None:
                    _neighbours.Add(tile.Point);
                    break;
                case SpreadMode.Neighbours:
                    _neighbours.Add(tile.Point);
                    _neighbours.AddRange(converter.NeighbouringPoints(tile.Point));
                    break;
                case SpreadMode.NeighboursExcludingCenter:
                    _neighbours.AddRange(converter.NeighbouringPoints(tile.Point));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            // The centre and the z band are computed only when the shift is larger than 0.001 in
            // either direction.
            var shiftCenter = math.abs(_centerShift) > 0.001f;
            var center = shiftCenter ? converter.PointToWorld(converter.AreaOfInterest.center) : default;
            // The band runs between the z of the area's min corner minus 2 and the z of its max
            // corner minus 1.
            var centerMax = shiftCenter ? (converter.PointToWorld(ToInt2(converter.AreaOfInterest.max), -1).z - 1f) : 0f;
            var centerMin = shiftCenter ? (converter.PointToWorld(ToInt2(converter.AreaOfInterest.min), -1).z - 2f) : 0f;
            
            for (var i = 0; i < _neighbours.Count; i++)
            {
                var neighbourPoint = _neighbours[i];

                // Any point at (0,0) is skipped, including the tile itself when it sits at the
                // origin.
                if (math.all(neighbourPoint == int2.zero))
                {
                    continue;
                }
                
                var fidelityModifier = _allowChangesToFidelity ? quality.GetFidelityModifier() : 1f;
                // The integer Random.Range excludes _count.y. For example, with _count (2,5) and
                // an amount of 1.5, draws of 2 to 4 become 3 to 6 after ceil. A negative product
                // is clamped to 0.
                var amount = (int)math.ceil(math.max(0f, Random.Range(_count.x, _count.y) * modifier.amount * fidelityModifier));
                
                if (amount == 0)
                {
                    // Important brushes always place at least one mesh per point, even when the
                    // scaled count rounds to 0.
                    if (IsImportant)
                    {
                        amount = 1;
                    }
                    else
                    {
                        // Only this point is skipped; the neighbours not yet handled still draw.
                        continue;
                    }
                }
                
                NativeSlice<float3> positions = converter.PointToRandomWorld(neighbourPoint, amount, _randomness);
                var targetMeshes = _meshes.GetRandom(positions.Length);
                // Mirroring is decided once per point, and that scale is shared by all meshes
                // placed at the point.
                var scale = (_allowMirroring && Random.value < _mirroringChance) ? _mirrorScale : Vector3.one;
                scale *= modifier.scale;

                for (var meshIndex = 0; meshIndex < positions.Length; meshIndex++)
                {
                    var targetMesh = targetMeshes[meshIndex];

                    // A null mesh entry leaves its position empty, so fewer meshes than positions
                    // can be drawn.
                    if (targetMesh.value == null)
                    {
                        continue;
                    }
                
                    // Because scale is reused within the loop, each mirrorable mesh may flip the
                    // current sign of x. A later mesh's orientation therefore depends on earlier
                    // flips.
                    scale.x = (targetMesh.mirrorable && Random.value > 0.5f) ? -scale.x : scale.x;
                    var position = positions[meshIndex];
                    if (shiftCenter)
                    {
                        if (position.z > centerMin && position.z < centerMax)
                        {
                            // Inside the band, positions right of the centre move further right by
                            // _centerShift, and the others move left by the same amount.
                            position.x += position.x > center.x ? _centerShift : -_centerShift;
                        }
                    }

                    var heightOffset = HEIGHT_OFFSET * Random.value;
                    
                    if (_useRandomColors)
                    {
                        var color = _colorGradient.Evaluate(Random.value);
                        _meshCombiner.Add(targetMesh.value, position: position + heightOffset, rotation: Quaternion.identity, scale: scale, color: color);
                    }
                    else
                    {
                        _meshCombiner.Add(targetMesh.value, position: position + heightOffset, rotation: Quaternion.identity, scale: scale);
                    }
                }
            }
        }
    }
}
