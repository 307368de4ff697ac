using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Common
{
    public static class NormalSolver
    {
        /// <summary>
        /// One normal per vertex of the mesh. A vertex takes the normals of all faces touching its
        /// position whose normal lies within angle degrees of a face that uses the vertex, so soft
        /// edges are averaged and sharper edges stay hard. Front faces are clockwise: triangle
        /// (a, b, c) faces along cross(b - a, c - a).
        /// </summary>
        public static float3[] RecalculateNormals(Mesh mesh, float angle)
        {
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            float cosAngle = (float)Math.Cos(angle * Math.PI / 180) - 1e-5f;
            int faceCount = triangles.Length / 3;

            var faceNormals = new float3[faceCount];
            var facesAtPosition = new Dictionary<(long, long, long), List<int>>();
            var facesOfVertex = new List<int>[vertices.Length];
            for (int f = 0; f < faceCount; f++)
            {
                float3 a = ToFloat3(vertices[triangles[f * 3]]);
                float3 n = math.cross(ToFloat3(vertices[triangles[f * 3 + 1]]) - a, ToFloat3(vertices[triangles[f * 3 + 2]]) - a);
                float length = math.length(n);
                // A degenerate face has no direction and joins no group.
                faceNormals[f] = length > 1e-12f ? n / length : float3.zero;
                for (int corner = 0; corner < 3; corner++)
                {
                    int v = triangles[f * 3 + corner];
                    (facesOfVertex[v] ??= new List<int>()).Add(f);
                    var key = Key(vertices[v]);
                    if (!facesAtPosition.TryGetValue(key, out List<int> faces))
                        facesAtPosition[key] = faces = new List<int>();
                    if (!faces.Contains(f))
                        faces.Add(f);
                }
            }

            var normals = new float3[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                float3 sum = float3.zero;
                if (facesOfVertex[v] != null)
                {
                    foreach (int other in facesAtPosition[Key(vertices[v])])
                    {
                        foreach (int own in facesOfVertex[v])
                        {
                            if (math.dot(faceNormals[own], faceNormals[other]) >= cosAngle)
                            {
                                sum += faceNormals[other];
                                break;
                            }
                        }
                    }
                }

                float length = math.length(sum);
                normals[v] = length > 1e-12f ? sum / length : new float3(0, 1, 0);
            }

            return normals;
        }

        private static float3 ToFloat3(Vector3 v)
        {
            return new float3(v.x, v.y, v.z);
        }

        /// <summary>
        /// Positions are matched on a 1e-4 grid, so points computed in different ways still meet.
        /// </summary>
        private static (long, long, long) Key(Vector3 v)
        {
            return ((long)Math.Round(v.x * 1e4), (long)Math.Round(v.y * 1e4), (long)Math.Round(v.z * 1e4));
        }
    }
}
