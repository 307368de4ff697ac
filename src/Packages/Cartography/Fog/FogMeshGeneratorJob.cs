/*
 * Burst job that builds layered fog quads into a NativeMesh. It reads worldPositions two at a time
 * as the left and right ends of a strip, expands each pair into a rectangle tileSize.z deep, and
 * pushes the corners outward by padding. Each rectangle is then stacked instanceCount times at
 * rising heights. The colour and atlas quarter of each layer come from a hash of the strip
 * position. Every triangle gets projected UVs with fill in the third channel, and a second UV set
 * holding atlas coordinates, a billboard value and a speed; the stored normals all point up.
 */
using Fennelia.Cartography.Common;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Packages.Cartography.Fog
{
    [BurstCompile]
    public struct FogMeshGeneratorJob : IJob
    {
        public float2 textureScale;
        public float3 tileSize;
        public float tilt;
        public float fill;
        public int instanceCount;
        public float instanceDensity;
        public float groundOffset;
        public float animationSpeed;
        [ReadOnly] public NativeList<float3> worldPositions;
        public NativeMesh mesh;
        public Color color1;
        public Color color2;
        public float2 padding;

        public void Execute()
        {
            float3 halfTile = tileSize * 0.5f;
            float3 paddingOffset = tileSize * new float3(padding.x, 0, padding.y);
            // Two positions are consumed per strip, so i steps by 2 and reads i+1.
            for (int i = 0; i < worldPositions.Length; i += 2)
            {
                float3 p1 = worldPositions[i];
                // The near corners move back half the depth and the far corners sit a full depth
                // beyond them, centring the quad on the input positions; with tileSize.z 1 and z 0
                // the corners lie at -0.5 and 0.5.
                p1.z -= halfTile.z;
                float3 p2 = p1 + new float3(0f, 0f, tileSize.z);
                float3 p3 = worldPositions[i + 1];
                p3.z -= halfTile.z;
                float3 p4 = p3 + new float3(0f, 0f, tileSize.z);

                // Padding is a fraction of the tile size, and each corner moves away from the
                // centre. With padding (0.1,0.2) and tileSize (1,0,1), p1 shifts by (-0.1,0,-0.2).
                p1 += new float3(-1f, 0, -1f) * paddingOffset;
                p2 += new float3(-1f, 0, 1f) * paddingOffset;
                p4 += new float3(1f, 0, 1f) * paddingOffset;
                p3 += new float3(1f, 0, -1f) * paddingOffset;

                for (int j = 0; j < instanceCount; j++)
                {
                    // The hash uses only the rounded x and y of p1, so a strip gets the same
                    // colours on every run. Adding j varies the layers, and the & 63 result always
                    // lies between 0 and 63, even for a negative hash.
                    int hash = Hash((int)math.round(p1.x), (int)math.round(p1.y)) + j;
                    Color planeColor = Color.Lerp(color1, color2, (hash & 63) / 64f);
                    // Layers rise by instanceDensity each, starting at groundOffset; hash & 3
                    // picks one of four atlas quarters.
                    AddPlane(p1, p2, p4, p3, groundOffset + (instanceDensity * j), hash & 3, planeColor);
                }
            }
        }

        /// <summary>
        /// Multiplications overflow and wrap, which spreads nearby integer inputs over the whole
        /// int range.
        /// </summary>
        static int Hash(int x, int y)
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return h ^ (h >> 16);
        }

        private void AddPlane(float3 v1, float3 v2, float3 v3, float3 v4, float verticalOffset, int uvVariant, Color planeColor)
        {
            float3 totalOffset = v1;
            // Speed is taken from v1 before the vertical offset and depends only on its z, so
            // every layer of a strip shares one speed.
            float speed = CalculateSpeed(v1, animationSpeed * textureScale.x);
            v1.y += verticalOffset;
            v2.y += verticalOffset;
            v3.y += verticalOffset;
            v4.y += verticalOffset;
            // The variant selects a 0.5 by 0.5 atlas quarter. Example: variant 3 gives column 1
            // and row 1, so the UVs span (0.5,0.5) to (1,1).
            int column = uvVariant % 2;
            int row = uvVariant < 2 ? 0 : 1;
            float2 muv1 = new float2(0.5f * column, 0.5f * row);
            float2 muv2 = new float2(0.5f * column, 0.5f * (row + 1));
            float2 muv3 = new float2(0.5f * (column + 1), 0.5f * (row + 1));
            float2 muv4 = new float2(0.5f * (column + 1), 0.5f * row);
            AddQuad(
                totalOffset, speed,
                v1, planeColor, muv1,
                v2, planeColor, muv2,
                v3, planeColor, muv3,
                v4, planeColor, muv4
            );
        }

        private void AddQuad(
            float3 origin, float speed,
            float3 v1, Color c1, float2 muv1,
            float3 v2, Color c2, float2 muv2,
            float3 v3, Color c3, float2 muv3,
            float3 v4, Color c4, float2 muv4
        )
        {
            // Both triangles share the v1 to v3 diagonal. AddPlane passes p1, p2, p4, p3, so v1 to
            // v4 run around the rectangle rather than across it.
            AddTriangle(origin, speed, v1, c1, muv1, v2, c2, muv2, v3, c3, muv3);
            AddTriangle(origin, speed, v1, c1, muv1, v3, c3, muv3, v4, c4, muv4);
        }

        private void AddTriangle(
            float3 origin, float speed,
            float3 v1, Color c1, float2 muv1,
            float3 v2, Color c2, float2 muv2,
            float3 v3, Color c3, float2 muv3
        )
        {
            // The computed normal only steers the UV projection; the normals stored in the mesh
            // are always up.
            var normal = NativeMeshExtensions.CalculateNormal(v1, v2, v3);
            var uv1 = NativeMeshExtensions.GetUvProjection(v1, textureScale, normal, float3.zero);
            var uv2 = NativeMeshExtensions.GetUvProjection(v2, textureScale, normal, float3.zero);
            var uv3 = NativeMeshExtensions.GetUvProjection(v3, textureScale, normal, float3.zero);

            mesh.AddTriangle(v1, v2, v3);
            mesh.AddTriangleColor(c1, c2, c3);
            mesh.AddTriangleUv(new float3(uv1.x, uv1.y, fill), new float3(uv2.x, uv2.y, fill), new float3(uv3.x, uv3.y, fill));
            mesh.AddTriangleUv2(
                new float4(muv1.x, muv1.y, CalculateBillboard(v1, origin, tilt), speed),
                new float4(muv2.x, muv2.y, CalculateBillboard(v2, origin, tilt), speed),
                new float4(muv3.x, muv3.y, CalculateBillboard(v3, origin, tilt), speed)
            );
            mesh.AddTriangleNormal(up, up, up);
        }

        private static readonly float3 up = new(0f, 1f, 0f);

        /// <summary>
        /// The result reduces to height above origin minus z offset times tilt. Example: height
        /// 0.2, 1 unit further in z, tilt 0.5 gives 0.2 - 0.5 = -0.3.
        /// </summary>
        private static float CalculateBillboard(float3 v, float3 orig, float tilt)
        {
            var up = v.y - orig.y;
            var o = (v.z - orig.z) * tilt;
            return up + (-o * 2f + o);
        }

        private static float CalculateSpeed(float3 pos, float speed)
        {
            // The result stays between half and the full speed. Example: speed 2 at z 0 gives 1 +
            // 0.5 = 1.5.
            return (speed * 0.5f) + ((math.sin(pos.z) + 1f) * speed * 0.25f);
        }
    }
}
