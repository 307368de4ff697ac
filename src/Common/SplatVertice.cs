/*
 * Describes a vertex that carries a position, a normal, a lean modifier and four texture channels,
 * each with its own blend weight, projection normal and offset, UV and UV offset, texture index
 * and an extras value. A separate serializable struct groups four easing settings.
 */
using Unity.Mathematics;
using UnityEngine;
using Fennelia.Cartography.Internal.Generators.Shared;

namespace Fennelia.Cartography.Common
{
    public struct SplatVertice
    {
        public float3 position;
        public float3 normal;
        public float leanModifier;
        public Channel channel1;
        public Channel channel2;
        public Channel channel3;
        public Channel channel4;

        /// <summary>
        /// Per-channel data; the vertex holds four of these as fixed fields, not as an array.
        /// </summary>
        public struct Channel
        {
            public float blend;
            public float3 projectionNormal;
            public float3 projectionOffset;
            public float2 uv;
            public float2 uvOffset;
            public int texture;
            public float extras;
        }
    }

    [System.Serializable]
    public struct SplatVerticeEasing
    {
        public EasingGroup Position;
        public EasingGroup Height;
        public EasingGroup Blend;
        public EasingGroup Occlusion;
    }
}
