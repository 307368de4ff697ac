/*
 * Collects mesh data in native lists (positions, triangle indices, normals, four float4 UV
 * channels and colours) and turns it into a Unity Mesh. Callers fill the lists; ToMesh then copies
 * each optional channel only when it has one entry per vertex, and computes normals when none
 * match. Clear empties the lists for reuse and is allowed only for persistent allocations. Dispose
 * frees every list.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Common
{
    public struct NativeMesh : IDisposable
    {
        public NativeList<float3> Vertices;
        public NativeList<int> Triangles;
        public NativeList<float3> Normals;

        public NativeList<float4> Uv1;
        public NativeList<float4> Uv2;
        public NativeList<float4> Uv3;
        public NativeList<float4> Uv4;

        public NativeList<Color> Colors;

        /// <summary>
        /// Kept so Clear can refuse non-persistent allocations.
        /// </summary>
        private readonly Allocator _allocator;

        /// <summary>
        /// vertexCount only sets the starting capacity and the lists start empty; Triangles gets a
        /// third of it, e.g. 300 gives 100.
        /// </summary>
        public NativeMesh(int vertexCount, Allocator allocator)
        {
            _allocator = allocator;

            Vertices = new NativeList<float3>(vertexCount, allocator);
            Triangles = new NativeList<int>(vertexCount / 3, allocator);

            Normals = new NativeList<float3>(vertexCount, allocator);

            Uv1 = new NativeList<float4>(vertexCount, allocator);
            Uv2 = new NativeList<float4>(vertexCount, allocator);
            Uv3 = new NativeList<float4>(vertexCount, allocator);
            Uv4 = new NativeList<float4>(vertexCount, allocator);

            Colors = new NativeList<Color>(vertexCount, allocator);
        }

        public int vertexCount => Vertices.Length;
        public int triangleCount => Triangles.Length;

        public void Clear()
        {
            if (_allocator != Allocator.Persistent)
                throw new InvalidOperationException("You should not clear a mesh with non persistent allocator!");

            Vertices.Clear();
            Triangles.Clear();
            Normals.Clear();
            Uv1.Clear();
            Uv2.Clear();
            Uv3.Clear();
            Uv4.Clear();
            Colors.Clear();
        }

        /// <summary>
        /// When wantedVertexCount or wantedTriangleCount is above zero, only that many leading
        /// vertices or indices are used; zero uses the full lists.
        /// </summary>
        public Mesh ToMesh(float smoothnessAngle = 30f, int wantedVertexCount = 0, int wantedTriangleCount = 0)
        {
            Mesh m = new Mesh();

            if (wantedVertexCount > 0)
            {
                if(wantedVertexCount > Vertices.Length)
                    throw new IndexOutOfRangeException($"wantedVertexCount ({wantedVertexCount}) is larger than vertex count ({Vertices.Length})");

                m.SetVertices(Vertices.AsArray(), 0, wantedVertexCount);

                if (Uv1.Length == Vertices.Length) m.SetUVs(0, Uv1.AsArray(), 0, wantedVertexCount);
                if (Uv2.Length == Vertices.Length) m.SetUVs(1, Uv2.AsArray(), 0, wantedVertexCount);
                if (Uv3.Length == Vertices.Length) m.SetUVs(2, Uv3.AsArray(), 0, wantedVertexCount);
                if (Uv4.Length == Vertices.Length) m.SetUVs(3, Uv4.AsArray(), 0, wantedVertexCount);

                if (Colors.Length == Vertices.Length) m.SetColors(Colors.AsArray(), 0, wantedVertexCount);

                if (Normals.Length == Vertices.Length) m.SetNormals(Normals.AsArray(), 0, wantedVertexCount);
            }
            else
            {
                m.SetVertices(Vertices.AsArray());
                
                if (Uv1.Length == Vertices.Length) m.SetUVs(0, Uv1.AsArray());
                if (Uv2.Length == Vertices.Length) m.SetUVs(1, Uv2.AsArray());
                if (Uv3.Length == Vertices.Length) m.SetUVs(2, Uv3.AsArray());
                if (Uv4.Length == Vertices.Length) m.SetUVs(3, Uv4.AsArray());

                if (Colors.Length == Vertices.Length) m.SetColors(Colors.AsArray());

                if (Normals.Length == Vertices.Length) m.SetNormals(Normals.AsArray());
            }

            // Bounds are not computed here because RecalculateBounds runs once at the end, after
            // all data is set.
            if (wantedTriangleCount > 0)
                m.SetIndices(Triangles.AsArray(), 0, wantedTriangleCount, MeshTopology.Triangles, 0, false);
            else
                m.SetIndices(Triangles.AsArray(), MeshTopology.Triangles, 0, false);

            // Normals are computed only when the caller supplied no per-vertex normals. The result
            // is written back into Normals, so this call also changes the struct's own data.
            if (Normals.Length != Vertices.Length)
            {
                float3[] newNormals = NormalSolver.RecalculateNormals(m, smoothnessAngle);

                Normals.Clear();

                for (int i = 0; i < newNormals.Length; i++)
                {
                    Normals.Add(in newNormals[i]);
                }

                m.SetNormals(Normals.AsArray());
            }

            m.RecalculateBounds();

            return m;
        }

        public void Dispose()
        {
            Vertices.Dispose();
            Triangles.Dispose();
            Normals.Dispose();
            Uv1.Dispose();
            Uv2.Dispose();
            Uv3.Dispose();
            Uv4.Dispose();
            Colors.Dispose();
        }
    }
}
