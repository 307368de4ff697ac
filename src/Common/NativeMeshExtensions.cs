/*
 * Appends geometry to a NativeMesh by pushing entries onto its parallel lists: Vertices,
 * Triangles, Colors, Normals and Uv1 to Uv3. The triangle helpers are the base. The quad helpers
 * split four corners into two triangles and reuse them, so every quad except AddSimpleQuad appends
 * six unshared vertices. Each list is appended separately, so every new vertex needs its matching
 * colour, normal or UV entries from the same call or a following one. The richest overloads derive
 * three UV channels by planar projection: each vertex is rotated into the frame of a per-channel
 * normal, scaled, shifted and tagged with a texture index.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Common
{
    public static class NativeMeshExtensions
    {
        #region Triangle

        /// <summary>
        /// Appends three unshared vertices and one triangle. The indices are offset from
        /// vertexCount, which is read before the appends, so with vertexCount 10 the triangle is
        /// 10, 11, 12.
        /// </summary>
        public static void AddTriangle(this NativeMesh mesh, float3 v1, float3 v2, float3 v3)
        {
            var start = mesh.vertexCount;
            mesh.Vertices.Add(ref v1);
            mesh.Vertices.Add(ref v2);
            mesh.Vertices.Add(ref v3);

            mesh.Triangles.Add(ref start);
            mesh.Triangles.Add(start + 1);
            mesh.Triangles.Add(start + 2);
        }

        /// <summary>
        /// Writes one flat colour for all three corners, so Colors gets one entry per new vertex.
        /// </summary>
        public static void AddTriangle(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, Color c)
        {
            AddTriangle(mesh, v1, v2, v3);
            AddTriangleColor(mesh, c, c, c);
        }
        
        /// <summary>
        /// The UV overloads add no vertices, so they belong right after the matching AddTriangle.
        /// Each writes one Uv1 entry per corner and fills the unused float4 components with zero.
        /// </summary>
        public static void AddTriangleUv(this NativeMesh mesh, float2 uv1, float2 uv2, float2 uv3)
        {
            mesh.Uv1.Add(new float4(uv1.x, uv1.y, 0, 0));
            mesh.Uv1.Add(new float4(uv2.x, uv2.y, 0, 0));
            mesh.Uv1.Add(new float4(uv3.x, uv3.y, 0, 0));
        }
        
        public static void AddTriangleUv(this NativeMesh mesh, float3 uv1, float3 uv2, float3 uv3)
        {
            mesh.Uv1.Add(new float4(uv1.x, uv1.y, uv1.z, 0));
            mesh.Uv1.Add(new float4(uv2.x, uv2.y, uv2.z, 0));
            mesh.Uv1.Add(new float4(uv3.x, uv3.y, uv3.z, 0));
        }

        public static void AddTriangleUv(this NativeMesh mesh, float4 uv1, float4 uv2, float4 uv3)
        {
            mesh.Uv1.Add(uv1);
            mesh.Uv1.Add(uv2);
            mesh.Uv1.Add(uv3);
        }
        /// <summary>
        /// The Uv2 and Uv3 variants store the given float4 values unchanged.
        /// </summary>
        public static void AddTriangleUv2(this NativeMesh mesh, float4 uv1, float4 uv2, float4 uv3)
        {
            mesh.Uv2.Add(uv1);
            mesh.Uv2.Add(uv2);
            mesh.Uv2.Add(uv3);
        }
        public static void AddTriangleUv3(this NativeMesh mesh, float4 uv1, float4 uv2, float4 uv3)
        {
            mesh.Uv3.Add(uv1);
            mesh.Uv3.Add(uv2);
            mesh.Uv3.Add(uv3);
        }
        
        /// <summary>
        /// Projection channel k takes normal nk, texture tk and projectionOffsetk, and all three
        /// channels share the same three uvOffsets. As a result each new vertex gets a Uv1, Uv2,
        /// Uv3 and colour entry besides its position.
        /// </summary>
        public static void AddTriangle(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 n1, float3 n2, float3 n3, int t1, int t2, int t3, float2 ts1, float2 ts2, float2 ts3, float oc1, float oc2, float oc3, float scale, float3 projectionOffset1, float3 projectionOffset2, float3 projectionOffset3, float2 uvOffset1, float2 uvOffset2, float2 uvOffset3)
        {
            AddTriangle(mesh, v1, v2, v3);
            AddTriangleUvProjection(mesh, v1, v2, v3, n1, scale, 1, t1, projectionOffset1, uvOffset1, uvOffset2, uvOffset3);
            AddTriangleUvProjection(mesh, v1, v2, v3, n2, scale, 2, t2, projectionOffset2, uvOffset1, uvOffset2, uvOffset3);
            AddTriangleUvProjection(mesh, v1, v2, v3, n3, scale, 3, t3, projectionOffset3, uvOffset1, uvOffset2, uvOffset3);
            // The 1 - length(ts) term sits in red for the first corner, green for the second and
            // blue for the third, and ts fills the other two channels in order. For example, ts1
            // (0.3, 0.4) has length 0.5, which gives (0.5, 0.3, 0.4, oc1).
            Color c1 = new Color(1-math.length(ts1), ts1.x, ts1.y, oc1);
            Color c2 = new Color(ts2.x, 1-math.length(ts2), ts2.y, oc2);
            Color c3 = new Color(ts3.x, ts3.y, 1-math.length(ts3), oc3);
            AddTriangleColor(mesh, c1, c2, c3);
        }
        
        public static void AddTriangleColor(this NativeMesh mesh, Color c1, Color c2, Color c3)
        {
            mesh.Colors.Add(ref c1);
            mesh.Colors.Add(ref c2);
            mesh.Colors.Add(ref c3);
        }
        
        public static void AddTriangleNormal(this NativeMesh mesh, float3 n1, float3 n2, float3 n3)
        {
            mesh.Normals.Add(ref n1);
            mesh.Normals.Add(ref n2);
            mesh.Normals.Add(ref n3);
        } 
        
        /// <summary>
        /// LookRotation(-n) gives a rotation whose forward axis is -n, and its inverse turns -n
        /// onto +z. The rotated x and y are therefore planar coordinates, and z is then overwritten
        /// by the texture index.
        /// </summary>
        private static void AddTriangleUvProjection(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 n, float scale, int uvChannel, int texture, float3 offset, float2 uvOffset1, float2 uvOffset2, float2 uvOffset3)
        {
            // If the normal is Vector3.zero, calculate the normal
            if (Math.Abs(math.length(n)) < 0.01f)
            {
                // The 0.01 threshold treats near-zero normals as missing. CalculateNormal's result
                // is unnormalised, but LookRotation only uses its direction.
                n = CalculateNormal(v1, v2, v3);
            }
            var rotation = Quaternion.LookRotation(-n);
            // Apply the per-channel offset AFTER projecting
            float3 projectedPosition1 = (float3)(Quaternion.Inverse(rotation) * (Vector3)(v1 + offset)) * scale;
            projectedPosition1.x += uvOffset1.x; // Apply u offset to the planar UVs
            projectedPosition1.y += uvOffset1.y; // Apply v offset to the planar UVs
            projectedPosition1.z = texture;
            float3 projectedPosition2 = (float3)(Quaternion.Inverse(rotation) * (Vector3)(v2 + offset)) * scale;
            projectedPosition2.x += uvOffset2.x; // Apply u offset to the planar UVs
            projectedPosition2.y += uvOffset2.y; // Apply v offset to the planar UVs
            projectedPosition2.z = texture;
            float3 projectedPosition3 = (float3)(Quaternion.Inverse(rotation) * (Vector3)(v3 + offset)) * scale;
            projectedPosition3.x += uvOffset3.x; // Apply u offset to the planar UVs
            projectedPosition3.y += uvOffset3.y; // Apply v offset to the planar UVs
            projectedPosition3.z = texture;
            
            // The value xyzz stores u, v, texture, texture, so w repeats the texture index.
            // AddTriangle passes channels 1, 2 and 3 in turn.
            switch (uvChannel)
            {
                case 1:
                    mesh.Uv1.Add(projectedPosition1.xyzz);
                    mesh.Uv1.Add(projectedPosition2.xyzz);
                    mesh.Uv1.Add(projectedPosition3.xyzz);
                    break;
                case 2:
                    mesh.Uv2.Add(projectedPosition1.xyzz);
                    mesh.Uv2.Add(projectedPosition2.xyzz);
                    mesh.Uv2.Add(projectedPosition3.xyzz);
                    break;
                case 3:
                    mesh.Uv3.Add(projectedPosition1.xyzz);
                    mesh.Uv3.Add(projectedPosition2.xyzz);
                    mesh.Uv3.Add(projectedPosition3.xyzz);
                    break;
                default:
                    throw new InvalidOperationException($"{uvChannel} is not a valid uvChannel. Must be 1, 2 or 3!");
            }
        }
        
        /// <summary>
        /// Uses the same rotation as AddTriangleUvProjection, but scale is per axis (x for u, y for
        /// v). A zero normal is not replaced here, and any uvOffset is left to the caller.
        /// </summary>
        public static float2 GetUvProjection(float3 position, float2 scale, float3 normal, float3 offset)
        {
            // Determine the rotation needed to align the mesh's normal with the forward vector
            Quaternion rotation = Quaternion.LookRotation(-normal);
            
            float3 projectedPosition = (float3)(Quaternion.Inverse(rotation) * (Vector3)(position + offset)) * scale.xyy;
            return new float2(projectedPosition.x, projectedPosition.y);
        }
        #endregion
        
        #region Quad
        
        /// <summary>
        /// Splits along the v2-v4 diagonal into (v1, v2, v4) and (v4, v2, v3). The UVs follow the
        /// same corner order, so each corner keeps its own UV in both triangles.
        /// </summary>
        public static void AddQuad(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 v4, Color c, float2 uv1, float2 uv2, float2 uv3, float2 uv4)
        {
            AddTriangle(mesh, v1, v2, v4, c);
            AddTriangle(mesh, v4, v2, v3, c);
                
            AddTriangleUv(mesh, uv1, uv2, uv4);
            AddTriangleUv(mesh, uv4, uv2, uv3);
        }
        
        /// <summary>
        /// Unflipped splits along v2-v4; isFlipped splits along v1-v3 into (v1, v2, v3) and (v1,
        /// v3, v4). Both keep the corners' v1 to v4 winding.
        /// </summary>
        public static void AddQuad(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 v4, Color c, bool isFlipped = false)
        {
            if (!isFlipped)
            {
                AddTriangle(mesh, v1, v2, v4, c);
                AddTriangle(mesh, v4, v2, v3, c);
            }
            else
            {
                AddTriangle(mesh, v1, v2, v3, c);
                AddTriangle(mesh, v1, v3, v4, c);
            }
        }

        public static void AddQuad(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 v4, float3 n1, float3 n2, float3 n3, float3 n4, int t1, int t2, int t3, int t4, float2 ts1, float2 ts2, float2 ts3, float2 ts4, float oc1, float oc2, float oc3, float oc4, float scale, float3 projectionOffset1, float3 projectionOffset2, float3 projectionOffset3, float3 projectionOffset4, float2 uvOffset1, float2 uvOffset2, float2 uvOffset3, float2 uvOffset4, bool isFlipped=false)
        {
            // Zero-length values among n1 to n4 are replaced by the face normal of v1, v2, v3.
            var normal = CalculateNormal(v1, v2, v3);
            n1 = math.length(n1)>0 ? n1 : normal;
            n2 = math.length(n2)>0 ? n2 : normal;
            n3 = math.length(n3)>0 ? n3 : normal;
            n4 = math.length(n4)>0 ? n4 : normal;
            
            // Here the unflipped case splits along v1-v3 and isFlipped along v2-v4, the reverse of
            // the colour-only overload. Every per-vertex argument is permuted in the same order as
            // the positions.
            if (!isFlipped)
            {
                AddTriangle(mesh, v1, v2, v3, n1, n2, n3, t1, t2, t3, ts1, ts2, ts3, oc1, oc2, oc3, scale, projectionOffset1, projectionOffset2, projectionOffset3, uvOffset1, uvOffset2, uvOffset3);
                AddTriangle(mesh, v1, v3, v4, n1, n3, n4, t1, t3, t4, ts1, ts3, ts4, oc1, oc3, oc4, scale, projectionOffset1, projectionOffset3, projectionOffset4, uvOffset1, uvOffset3, uvOffset4);
            }
            else
            {
                AddTriangle(mesh, v1, v2, v4, n1, n2, n4, t1, t2, t4, ts1, ts2, ts4, oc1, oc2, oc4, scale, projectionOffset1, projectionOffset2, projectionOffset4, uvOffset1, uvOffset2, uvOffset4);
                AddTriangle(mesh, v4, v2, v3, n4, n2, n3, t4, t2, t3, ts4, ts2, ts3, oc4, oc2, oc3, scale, projectionOffset4, projectionOffset2, projectionOffset3, uvOffset4, uvOffset2, uvOffset3);
            }
        } 
        
        /// <summary>
        /// Four vertices shared by two triangles, split along the v1-v3 diagonal.
        /// </summary>
        public static void AddSimpleQuad(this NativeMesh mesh, float3 v1, float3 v2, float3 v3, float3 v4, Color color)
        {
            // The four vertices are shared by both triangles. It appends four vertices, six
            // indices and four colours, but no UVs or normals. With vertexCount 8 the indices are
            // 8, 9, 10 and 8, 10, 11.
            var start = mesh.vertexCount;
            mesh.Vertices.Add(ref v1);
            mesh.Vertices.Add(ref v2);
            mesh.Vertices.Add(ref v3);
            mesh.Vertices.Add(ref v4);
            
            mesh.Triangles.Add(ref start);
            mesh.Triangles.Add(start + 1);
            mesh.Triangles.Add(start + 2);
            
            mesh.Triangles.Add(ref start);
            mesh.Triangles.Add(start + 2);
            mesh.Triangles.Add(start + 3);
            
            mesh.Colors.Add(ref color);
            mesh.Colors.Add(ref color);
            mesh.Colors.Add(ref color);
            mesh.Colors.Add(ref color);
        }

        /// <summary>
        /// Returns the unnormalised cross of (v3 - v1) and (v2 - v1), whose length is twice the
        /// triangle's area. For example, v1 at the origin, v2 (1,0,0) and v3 (0,0,1) give (0,1,0).
        /// </summary>
        public static float3 CalculateNormal(float3 v1, float3 v2, float3 v3)
        {
            float3 v4 = v3 - v1;
            float3 v5 = v2 - v1;
            
            return math.cross(v4, v5);
        }

        
        #endregion
    }
}
