/*
 * On every enable, builds a single fog strip centred on the object's origin and puts it on the
 * MeshFilter. The shared FogSettings are combined with this component's multipliers, the mesh job
 * runs synchronously, and the native buffers are released before the method returns. Tile size,
 * ground offset, animation speed, texture scale and padding are passed through unscaled.
 */
using Fennelia.Cartography.Common;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Packages.Cartography.Fog
{
    [RequireComponent(typeof(MeshFilter))]
    public class SimpleFogPlaneBehavior : MonoBehaviour
    {
        [SerializeField] private Unity.Mathematics.float2 _tileSize = new(1f, 1f);
        [SerializeField] private float _tiltMultiplier = 1f;
        [SerializeField] private float _fillMultiplier = 1f;
        [SerializeField] private float _instanceCountMultiplier = 1f;
        [SerializeField] private float _densityMultiplier = 1f;
        [SerializeField] private Color _colorMultiplier = Color.white;
        [SerializeField] private float _alphaMultiplier = 1f;

        [SerializeField] private FogSettings _settings;
        private Mesh _mesh;

        private void OnEnable()
        {
            var mesh = new NativeMesh(32, Allocator.TempJob);
            // Two positions form exactly one strip, _tileSize.x wide; _tileSize.y becomes its
            // depth through tileSize.z.
            NativeList<float3> worldPositions = new NativeList<float3>(2, Allocator.TempJob)
                {
                    new(-_tileSize.x * 0.5f, 0, 0),
                    new(_tileSize.x * 0.5f, 0, 0)
                };
                
            // Colours are multiplied per channel, alpha included, and alpha is then scaled again.
            // Example: alpha 0.8, tint alpha 1 and _alphaMultiplier 0.5 give 0.4.
            var c1 = _settings.color1 * _colorMultiplier;
            c1.a *= _alphaMultiplier;
            var c2 = _settings.color2 * _colorMultiplier;
            c2.a *= _alphaMultiplier;
            var job = new FogMeshGeneratorJob()
            {
                tileSize = new Unity.Mathematics.float3(_tileSize.x, 0, _tileSize.y),
                textureScale = _settings.textureScale,
                tilt = _settings.tilt * _tiltMultiplier,
                fill = _settings.fill * _fillMultiplier,
                instanceCount = (int)math.round(_settings.instanceCount * _instanceCountMultiplier),
                instanceDensity = _settings.instanceDensity * _densityMultiplier,
                groundOffset = _settings.groundOffset,
                animationSpeed = _settings.animationSpeed,
                color1 = c1,
                color2 = c2,
                worldPositions = worldPositions,
                mesh = mesh,
                padding = _settings.padding,
            };

            // Completing at once lets the TempJob buffers be read and disposed within this call.
            JobHandle handle = job.Schedule();
            handle.Complete();
            
            // ToMesh copies the data out, after which the native buffers are disposed. A new mesh
            // is created on every enable, and the one the enable before made is destroyed.
            Destroy(_mesh);
            _mesh = mesh.ToMesh(30f);
            GetComponent<MeshFilter>().mesh = _mesh;
            mesh.Dispose();
            worldPositions.Dispose();
        }
    }
}
