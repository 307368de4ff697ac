// Stands in for Unity's assembly Unity.Mathematics, because Unity can't be had here.
// Only the members that the package, the example and the tests call. A working replacement: the same contracts
// (ranges, continuity, determinism), not the same values.
using System;
using UnityEngine;

#pragma warning disable CS8981 // lower-case type names, as in the real assembly
#pragma warning disable CS0660 // int2 has == and != but no Equals(object), which nothing calls

namespace Unity.Mathematics
{
    public struct bool2
    {
        public bool x, y;
        public bool2(bool x, bool y) { this.x = x; this.y = y; }
    }

    public struct float2
    {
        public float x, y;
        public static readonly float2 zero;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = y = v; }
        public float3 xyy => new float3(x, y, y);
        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
    }

    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public static readonly float3 zero;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public float4 xyzz => new float4(x, y, z, z);
        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        /// <summary>
        /// Compares with float.Equals, so NaN components count as equal here, while Unity compares
        /// with ==, where NaN never equals itself.
        /// </summary>
        public bool Equals(float3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override int GetHashCode() => unchecked(x.GetHashCode() * 73856093 ^ y.GetHashCode() * 19349663 ^ z.GetHashCode() * 83492791);
    }

    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float v) { x = y = z = w = v; }
        public static implicit operator float4(float v) => new float4(v);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public bool Equals(float4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
    }

    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public static readonly int2 zero;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public int2(int v) { x = y = v; }
        public static implicit operator int2(int v) => new int2(v);
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);
        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);
        public static bool2 operator ==(int2 a, int2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator !=(int2 a, int2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator <=(int2 a, int2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator >=(int2 a, int2 b) => new bool2(a.x >= b.x, a.y >= b.y);
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
        public override string ToString() => $"int2({x}, {y})";
    }

    public struct int4
    {
        public int x, y, z, w;
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public static class math
    {
        public const float PI = 3.14159265358979323846f;
        public static bool all(bool2 v) => v.x && v.y;
        public static bool any(bool2 v) => v.x || v.y;
        public static float abs(float x) => Math.Abs(x);
        public static int abs(int x) => Math.Abs(x);
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static int min(int x, int y) => x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float lerp(float a, float b, float t) => a + t * (b - a);
        public static float2 lerp(float2 a, float2 b, float t) => a + t * (b - a);
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);
        public static float floor(float x) => MathF.Floor(x);
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float round(float x) => MathF.Round(x);
        public static float sign(float x) => x > 0 ? 1f : x < 0 ? -1f : 0f;
        public static float3 sign(float3 v) => new float3(sign(v.x), sign(v.y), sign(v.z));
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float sin(float x) => MathF.Sin(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float length(float2 v) => sqrt(dot(v, v));
        public static float length(float3 v) => sqrt(dot(v, v));
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);
        public static float3 normalize(float3 v) => v * (1f / sqrt(dot(v, v)));
        public static float4 normalize(float4 v) => v * (1f / sqrt(dot(v, v)));
    }

    public static class noise
    {
        // 2D simplex noise (skewed triangular lattice, hashed corner gradients), roughly -1..1.
        public static float snoise(float2 v)
        {
            const float F2 = 0.36602540378f, G2 = 0.2113248654f;
            float s = (v.x + v.y) * F2;
            int i = (int)MathF.Floor(v.x + s), j = (int)MathF.Floor(v.y + s);
            float t = (i + j) * G2;
            float x0 = v.x - (i - t), y0 = v.y - (j - t);
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            return 70f * (Corner(i, j, x0, y0)
                + Corner(i + i1, j + j1, x0 - i1 + G2, y0 - j1 + G2)
                + Corner(i + 1, j + 1, x0 - 1f + 2f * G2, y0 - 1f + 2f * G2));
        }

        private static float Corner(int i, int j, float x, float y)
        {
            float t = 0.5f - x * x - y * y;
            if (t <= 0f) return 0f;
            uint h = Hash(i, j) % 12u;
            float gx = h < 4 ? ((h & 1) == 0 ? 1f : -1f) : h < 8 ? ((h & 1) == 0 ? 1f : -1f) : 0f;
            float gy = h < 4 ? ((h & 2) == 0 ? 1f : -1f) : h < 8 ? 0f : ((h & 1) == 0 ? 1f : -1f);
            t *= t;
            return t * t * (gx * x + gy * y);
        }

        internal static uint Hash(int i, int j)
        {
            unchecked
            {
                uint h = (uint)i * 374761393u + (uint)j * 668265263u;
                h = (h ^ (h >> 13)) * 1274126177u;
                return h ^ (h >> 16);
            }
        }
    }

    /// <summary>Xorshift32 generator; a pure value, so copies advance independently.</summary>
    public struct Random
    {
        public uint state;
        // A zero seed would stick xorshift at zero; it is mapped to a fixed non-zero state.
        public Random(uint seed) { state = seed == 0 ? 0x6E624EB7u : seed; NextState(); }
        /// <summary>
        /// Nothing checks the state: a zero state stays zero and every draw returns 0 or min, while
        /// Unity throws on a zero state when collection checks are enabled.
        /// </summary>
        private uint NextState()
        {
            uint t = state;
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return t;
        }
        /// <summary>
        /// A max not above min returns min; Unity throws when min is greater than max and checks
        /// are enabled, and returns min when they are equal.
        /// </summary>
        public int NextInt(int min, int max) => max > min ? min + (int)(((ulong)(uint)(max - min) * NextState()) >> 32) : min;
        public float NextFloat() => (NextState() >> 8) * (1f / 16777216f);
        public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;
    }
}
