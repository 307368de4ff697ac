/*
 * Builds, adjusts and interpolates SplatVertice values and writes them to a NativeMesh.
 * TextureBlend bundles four texture indices with their weights. Each written vertex becomes a
 * position, a colour holding its four channel blends, and one Uv1 to Uv4 entry per channel that
 * packs the uv, texture index and extras. The setters return the modified vertice so they can be
 * chained, and ProjectNormals fills channel uvs through NativeMeshExtensions.GetUvProjection.
 * Blerp interpolates four corner vertices across a cell, with easing groups reshaping time
 * separately for position, height, blend weights and extras.
 */
using Unity.Mathematics;
using UnityEngine;
using Easing = Fennelia.Cartography.Internal.Generators.Shared.EasingGroup;

namespace Fennelia.Cartography.Common
{
    /// <summary>
    /// Holds four texture slots, their weights and a cliff flag. SetTexturesAndBlend copies slots
    /// and weights onto channels 1 to 4 in order but does not read the flag.
    /// </summary>
    public struct TextureBlend
    {
        public int texture0, texture1, texture2, texture3;
        public float blend0, blend1, blend2, blend3;
        public bool isCliff;
        
        public TextureBlend(int t0, int t1, int t2, int t3, float b0, float b1, float b2, float b3, bool c)
        {
            texture0 = t0;
            texture1 = t1;
            texture2 = t2;
            texture3 = t3;
            blend0 = b0;
            blend1 = b1;
            blend2 = b2;
            blend3 = b3;
            isCliff = c;
        }

        /// <summary>
        /// Weights interpolate linearly, while the discrete fields switch all at once. Up to time
        /// 0.5 the textures and cliff flag come from this blend, and above it from other, so at 0.5
        /// the weights are midpoints but the textures are still this one's.
        /// </summary>
        TextureBlend Lerp(TextureBlend other, float time)
        {
            return new TextureBlend(
                time <= 0.5f ? texture0 : other.texture0,
                time <= 0.5f ? texture1 : other.texture1,
                time <= 0.5f ? texture2 : other.texture2,
                time <= 0.5f ? texture3 : other.texture3,
                math.lerp(blend0, other.blend0, time),
                math.lerp(blend1, other.blend1, time),
                math.lerp(blend2, other.blend2, time),
                math.lerp(blend3, other.blend3, time),
                time <= 0.5f ? isCliff : other.isCliff
            );
        }
    }
    public static class SplatVerticeExtensions
    {
        /// <summary>
        /// Writes three unshared vertices. Colour r, g, b, a carry the blends of channels 1 to 4,
        /// and AddUv appends one Uv1 to Uv4 entry per vertex in the same corner order. No normals
        /// are written; AddQuadNormals supplies them.
        /// </summary>
        public static void AddTriangle(this NativeMesh mesh, SplatVertice v1, SplatVertice v2, SplatVertice v3)
        {
            // Add triangle to mesh
            NativeMeshExtensions.AddTriangle(mesh, v1.position, v2.position, v3.position);
            
            // Add blends to colors
            NativeMeshExtensions.AddTriangleColor(mesh, 
                new Color(v1.channel1.blend, v1.channel2.blend, v1.channel3.blend, v1.channel4.blend),
                new Color(v2.channel1.blend, v2.channel2.blend, v2.channel3.blend, v2.channel4.blend),
                new Color(v3.channel1.blend, v3.channel2.blend, v3.channel3.blend, v3.channel4.blend)
                );
            
            // Add uvs
            AddUv(mesh, v1);
            AddUv(mesh, v2);
            AddUv(mesh, v3);
        }

        /// <summary>
        /// Unflipped splits along v1-v3 into (v1, v2, v3) and (v1, v3, v4); flipped splits along
        /// v2-v4. Either way six vertices are appended.
        /// </summary>
        public static void AddQuad(this NativeMesh mesh, SplatVertice v1, SplatVertice v2, SplatVertice v3, SplatVertice v4, bool flipped=false)
        {
            if (!flipped)
            {
                AddTriangle(mesh, v1, v2, v3);
                AddTriangle(mesh, v1, v3, v4);
            }
            else
            {
                AddTriangle(mesh, v1, v2, v4);
                AddTriangle(mesh, v4, v2, v3);
            }
        }

        /// <summary>
        /// Uses exactly the corner orders AddQuad uses. When called with the same flipped value,
        /// the six normals line up with that quad's six vertices.
        /// </summary>
        public static void AddQuadNormals(this NativeMesh mesh, float3 n1, float3 n2, float3 n3, float3 n4, bool flipped = false)
        {
            if (!flipped)
            {
                NativeMeshExtensions.AddTriangleNormal(mesh, n1, n2, n3);
                NativeMeshExtensions.AddTriangleNormal(mesh, n1, n3, n4);
            }
            else
            {
                NativeMeshExtensions.AddTriangleNormal(mesh, n1, n2, n4);
                NativeMeshExtensions.AddTriangleNormal(mesh, n4, n2, n3);
            }
        }

        /// <summary>
        /// Packs each channel as (u, v, texture index, extras), storing the int texture as a float
        /// component.
        /// </summary>
        static void AddUv(NativeMesh mesh, SplatVertice vertice)
        {
            mesh.Uv1.Add(new float4(vertice.channel1.uv.x, vertice.channel1.uv.y, vertice.channel1.texture, vertice.channel1.extras));
            mesh.Uv2.Add(new float4(vertice.channel2.uv.x, vertice.channel2.uv.y, vertice.channel2.texture, vertice.channel2.extras));
            mesh.Uv3.Add(new float4(vertice.channel3.uv.x, vertice.channel3.uv.y, vertice.channel3.texture, vertice.channel3.extras));
            mesh.Uv4.Add(new float4(vertice.channel4.uv.x, vertice.channel4.uv.y, vertice.channel4.texture, vertice.channel4.extras));
        }
        
        /// <summary>
        /// These setters assign one field on all four channels, x or r to channel1 through w or a
        /// to channel4, and return the vertice for chaining.
        /// </summary>
        public static SplatVertice SetBlends(this SplatVertice vertice, float4 blends)
        {
            return vertice.SetBlends(blends.x, blends.y, blends.z, blends.w);
        }
        
        public static SplatVertice SetBlends(this SplatVertice vertice, float r, float g, float b, float a)
        {
            vertice.channel1.blend = r;
            vertice.channel2.blend = g;
            vertice.channel3.blend = b;
            vertice.channel4.blend = a;

            return vertice;
        }

        public static SplatVertice SetExtras(this SplatVertice vertice, float4 extras)
        {
            return vertice.SetExtras(extras.x, extras.y, extras.z, extras.w);
        }
        public static SplatVertice SetExtras(this SplatVertice vertice, float r, float g, float b, float a)
        {
            vertice.channel1.extras = r;
            vertice.channel2.extras = g;
            vertice.channel3.extras = b;
            vertice.channel4.extras = a;
            return vertice;
        }

        public static SplatVertice SetTexturesAndBlend(this SplatVertice vertice, TextureBlend tBlend)
        {
            vertice = vertice.SetTextures(tBlend.texture0, tBlend.texture1, tBlend.texture2, tBlend.texture3);
            vertice = vertice.SetBlends(tBlend.blend0, tBlend.blend1, tBlend.blend2, tBlend.blend3);
            return vertice;
        }
        public static SplatVertice SetTextures(this SplatVertice vertice, int4 textures)
        {
            return vertice.SetTextures(textures.x, textures.y, textures.z, textures.w);
        }
        public static SplatVertice SetTextures(this SplatVertice vertice, int t1, int t2, int t3, int t4)
        {
            vertice.channel1.texture = t1;
            vertice.channel2.texture = t2;
            vertice.channel3.texture = t3;
            vertice.channel4.texture = t4;
            
            return vertice;
        }

        /// <summary>
        /// Gives every channel the same uv. ProjectNormals overwrites channel uvs, so calling it
        /// after this discards these values.
        /// </summary>
        public static SplatVertice SetUv(this SplatVertice vertice, float2 uv)
        {
            vertice.channel1.uv = uv;
            vertice.channel2.uv = uv;
            vertice.channel3.uv = uv;
            vertice.channel4.uv = uv;
            return vertice;
        }
        
        public static SplatVertice ProjectNormals(this SplatVertice vertice, float3 n, float uvScale)
        {
            return vertice.ProjectNormals(n, n, n, n, uvScale);
        }
        /// <summary>
        /// Sets each channel's projection normal and resets every projection offset to zero before
        /// projecting. Offsets set earlier are lost, but each channel's uvOffset still applies.
        /// </summary>
        public static SplatVertice ProjectNormals(this SplatVertice vertice, float3 n1, float3 n2, float3 n3, float3 n4, float uvScale)
        {
            vertice = vertice.SetProjection(n1, n2, n3, n4, float3.zero, float3.zero, float3.zero, float3.zero);
            vertice = vertice.ProjectNormals(uvScale);
            return vertice;
        }
        
        public static SplatVertice SetProjection(this SplatVertice vertice, float3 n1, float3 n2, float3 n3, float3 n4, float3 o1, float3 o2, float3 o3, float3 o4)
        {
            vertice.channel1.projectionNormal = n1;
            vertice.channel1.projectionOffset = o1;
            vertice.channel2.projectionNormal = n2;
            vertice.channel2.projectionOffset = o2;
            vertice.channel3.projectionNormal = n3;
            vertice.channel3.projectionOffset = o3;
            vertice.channel4.projectionNormal = n4;
            vertice.channel4.projectionOffset = o4;
            return vertice;
        }

        /// <summary>
        /// Each channel's uv comes from the vertex position, that channel's projection normal and
        /// offset, plus its uvOffset. The float uvScale widens to a float2, so u and v scale
        /// equally.
        /// </summary>
        public static SplatVertice ProjectNormals(this SplatVertice vertice, float uvScale)
        {
            vertice.channel1.uv = NativeMeshExtensions.GetUvProjection(vertice.position, uvScale, vertice.channel1.projectionNormal, vertice.channel1.projectionOffset) + vertice.channel1.uvOffset;
            vertice.channel2.uv = NativeMeshExtensions.GetUvProjection(vertice.position, uvScale, vertice.channel2.projectionNormal, vertice.channel2.projectionOffset) + vertice.channel2.uvOffset;
            vertice.channel3.uv = NativeMeshExtensions.GetUvProjection(vertice.position, uvScale, vertice.channel3.projectionNormal, vertice.channel3.projectionOffset) + vertice.channel3.uvOffset;
            vertice.channel4.uv = NativeMeshExtensions.GetUvProjection(vertice.position, uvScale, vertice.channel4.projectionNormal, vertice.channel4.projectionOffset) + vertice.channel4.uvOffset;
            return vertice;
        }
        
        /// <summary>
        /// Only the four channel blends are interpolated, and everything else is kept from a. For
        /// example, blends 0.2 and 0.6 at 0.5 give 0.4.
        /// </summary>
        public static SplatVertice Lerp(this SplatVertice a, SplatVertice b, float blend)
        {
            a.channel1 = a.channel1.Lerp(b.channel1, blend);
            a.channel2 = a.channel2.Lerp(b.channel2, blend);
            a.channel3 = a.channel3.Lerp(b.channel3, blend);
            a.channel4 = a.channel4.Lerp(b.channel4, blend);
            
            return a;
        }

        static SplatVertice.Channel Lerp(this SplatVertice.Channel a, SplatVertice.Channel b, float blend)
        {
            a.blend = math.lerp(a.blend, b.blend, blend);

            return a;
        }
        
        /// <summary>
        /// Corners are a bottom-left, b top-left, c top-right and d bottom-right, and time is
        /// (across, up). Position uses the position and height easings, while normal and
        /// leanModifier use raw time.
        /// </summary>
        public static SplatVertice Blerp(this SplatVertice a, SplatVertice b, SplatVertice c, SplatVertice d, float2 time, SplatVerticeEasing easing, float easingStrength)
        {
            return new SplatVertice
            {
                position = BlerpPos(a.position, b.position, c.position, d.position, time, easing, easingStrength),
                normal = Blerp(a.normal, b.normal, c.normal, d.normal, time),
                leanModifier = Blerp(a.leanModifier, b.leanModifier, c.leanModifier, d.leanModifier, time),
                
                channel1 = Blerp(a.channel1, b.channel1, c.channel1, d.channel1, time, easing),
                channel2 = Blerp(a.channel2, b.channel2, c.channel2, d.channel2, time, easing),
                channel3 = Blerp(a.channel3, b.channel3, c.channel3, d.channel3, time, easing),
                channel4 = Blerp(a.channel4, b.channel4, c.channel4, d.channel4, time, easing)
            };
        }

        /// <summary>
        /// Blends ease with the Blend group and extras with the Occlusion group, while projection
        /// settings and uvs use raw time. The texture index is not interpolated and comes from a.
        /// </summary>
        static SplatVertice.Channel Blerp(this SplatVertice.Channel a, SplatVertice.Channel b, SplatVertice.Channel c, SplatVertice.Channel d, float2 time, SplatVerticeEasing easing)
        {
            float2 blendTime = GetEasing(easing.Blend, time);
            float2 occlusionTime = GetEasing(easing.Occlusion, time);
            
            return new SplatVertice.Channel
            {
                blend = Blerp(a.blend, b.blend, c.blend, d.blend, blendTime),
                projectionNormal = Blerp(a.projectionNormal, b.projectionNormal, c.projectionNormal, d.projectionNormal, time),
                projectionOffset = Blerp(a.projectionOffset, b.projectionOffset, c.projectionOffset, d.projectionOffset, time),
                uv = Blerp(a.uv, b.uv, c.uv, d.uv, time),
                uvOffset = Blerp(a.uvOffset, b.uvOffset, c.uvOffset, d.uvOffset, time),
                texture = a.texture,
                extras = Blerp(a.extras, b.extras, c.extras, d.extras, occlusionTime)
            };
        }

        /// <summary>
        /// Interpolates along x on the bottom edge and on the top edge, then along y between the
        /// two results. For corners 0, 1, 2, 3 in parameter order at time (0.25, 1), bottom is
        /// 0.75, top is 1.25 and the result is 1.25.
        /// </summary>
        public static float Blerp(float bottomLeft, float topLeft, 
            float topRight, float bottomRight, 
            float2 time)
        {
            float b =math.lerp(bottomLeft, bottomRight, time.x);
            float t = math.lerp(topLeft, topRight, time.x);
            return math.lerp(b, t, time.y);
        }
        
        /// <summary>
        /// The float2 and float3 versions repeat this interpolation per component.
        /// </summary>
        static float2 Blerp(float2 bottomLeft, float2 topLeft, 
            float2 topRight, float2 bottomRight, 
            float2 time)
        {
            float2 b =math.lerp(bottomLeft, bottomRight, time.x);
            float2 t = math.lerp(topLeft, topRight, time.x);
            return math.lerp(b, t, time.y);
        }
        
        static float3 Blerp(float3 bottomLeft, float3 topLeft, 
            float3 topRight, float3 bottomRight, 
            float2 time)
        {
            float3 b =math.lerp(bottomLeft, bottomRight, time.x);
            float3 t = math.lerp(topLeft, topRight, time.x);
            return math.lerp(b, t, time.y);
        }

        /// <summary>
        /// x and z come from the Position easing. y is blended by easingStrength between the
        /// Position-eased y and a Height-eased y, so eased heights 2 and 4 at strength 0.25 give
        /// 2.5.
        /// </summary>
        static float3 BlerpPos(float3 bottomLeft, float3 topLeft, float3 topRight, float3 bottomRight, float2 time, SplatVerticeEasing easing, float easingStrength)
        {
            // XZ Position
            float2 posTime = GetEasing(easing.Position, time);
            float3 pos = Blerp(bottomLeft, topLeft, topRight, bottomRight, posTime);
            // y Position
            float2 heightTime = GetEasing(easing.Height, time);
            float3 heightBottomLerp = math.lerp(bottomLeft, bottomRight, heightTime.x);
            float3 heightTopLerp = math.lerp(topLeft, topRight, heightTime.x);
            // The Height pass interpolates all three components, but only y is kept.
            float heightY = math.lerp(heightBottomLerp, heightTopLerp, heightTime.y).y;
            pos.y = math.lerp(pos.y, heightY, easingStrength);
            return pos;
        }

        /// <summary>
        /// Each axis of time goes through the group's Lerp separately, so x and y are eased
        /// independently.
        /// </summary>
        static float2 GetEasing(Easing group, float2 time)
        {
            return new float2(group.Lerp(time.x), group.Lerp(time.y));
        }
    }
}
