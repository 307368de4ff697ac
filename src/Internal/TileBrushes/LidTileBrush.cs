/*
 * Places one lid mesh per tile as its own GameObject under the given parent. The mesh comes from
 * the short list for elevation 0 and from the tall list for any higher elevation. Each call clones
 * the chosen mesh and gives every vertex the same white colour, whose alpha rises with world
 * height. It then attaches a MeshFilter and a MeshRenderer that uses the single material. All
 * random choices read UnityEngine.Random's shared state, so the result depends on whatever seeded
 * it before.
 */
using System.Linq;
using Fennelia.Cartography.Rendering;
using Unity.Mathematics;
using UnityEngine;

using Random = UnityEngine.Random;

namespace Fennelia.Cartography.Internal.TileBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Tile/Lid")]
    public class LidTileBrush : TileBrush, IPrefabTileBrush
    {
        [SerializeField, Space(16f)]
        private Material _material;

        [SerializeField]
        private Mesh[] _shortMeshes;

        [SerializeField]
        private Mesh[] _tallMeshes;

        [SerializeField]
        private float _randomScale;
        
        public void Draw(Tile tile, ICartographyConverter converter, CartographyRenderer map, Transform parent, Modifier modifier)
        {
            if (!tile.IsWithinMap)
            {
                return;
            }
            
            // Returns early when the pool for this elevation is empty, because Random.Range(0, 0)
            // returns 0 and indexing an empty array at 0 would throw.
            if (tile.Elevation == 0 && _shortMeshes.Length == 0 || tile.Elevation > 0 && _tallMeshes.Length == 0)
            {
                return;
            }
            
            Vector3 position = converter.PointToWorld(tile.Point) + HEIGHT_OFFSET * Random.value;
            position.y += 0.005f;
            
            var maxHeight = converter.ElevationStep * 3f;
            // Alpha runs from 0.33 at height 0 to 0.8 at three elevation steps and above. For
            // example, a height of 1.5 steps gives lerp(0.33, 0.8, 0.5) = 0.565.
            var alpha = math.lerp(0.33f, 0.8f, math.clamp(position.y / maxHeight, 0f, 1f));
            alpha = math.clamp(alpha, 0f, 1f);
            
            var color = new Color(1f, 1f, 1f, alpha);
            
            var mesh = tile.Elevation == 0 ? _shortMeshes[Random.Range(0, _shortMeshes.Length)] : _tallMeshes[Random.Range(0, _tallMeshes.Length)];
            // A fresh Mesh is built so that writing per-vertex colours does not change the shared
            // asset mesh that other lids also use.
            var clone = new Mesh
            {
                vertices = mesh.vertices,
                triangles = mesh.triangles,
                uv = mesh.uv,
                normals = mesh.normals,
                
                colors = Enumerable.Repeat(color, mesh.vertexCount).ToArray(),
                
                tangents = mesh.tangents,
            };
            
            var go = new GameObject();
            go.transform.SetParent(parent);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            var randomScale = Random.value * _randomScale;
            // The final uniform scale is modifier.scale plus a random extra between 0 and
            // _randomScale.
            go.transform.localScale = (modifier.scale + randomScale) * Vector3.one;
            var oFilter = go.AddComponent<MeshFilter>();
            oFilter.mesh = clone;
            var oRenderer = go.AddComponent<MeshRenderer>();
            oRenderer.material = _material;
        }
    }
}
