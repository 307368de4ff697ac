/*
 * Accumulates triangles into parallel per-vertex lists and turns them into a Unity Mesh. Each
 * public AddTriangle call displaces its three corners with noise. It then appends three unshared
 * vertices with their indices, colors, three planar UV projections (one per corner's normal) and
 * texture ids. Generate packs each texture id into the z of its UV channel and builds the mesh. It
 * takes normals from NormalSolver, optionally truncates the lists to requested counts, writes
 * every attribute and then calls Clear, so one instance can build mesh after mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Utilities;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators
{
    public class MeshGenerator
    {
        public struct Vertice
        {
            public Color color;
            public Vector3 normal;
            public Vector3 position;
            public int texture;

            public Vertice(Vector3 position, Color color, float occlusion, Vector3 normal, int texture)
            {
                this.position = position;
                // The alpha channel carries occlusion in place of the color's own alpha, which is
                // discarded.
                this.color = new Color(color.r, color.g, color.b, occlusion);
                this.normal = normal;
                this.texture = texture;
            }
        }

        private List<Color> _colors = new List<Color>();

        private List<Vector3> _normals = new List<Vector3>();

        private INoiseGenerator _noise;
        /// <summary>
        /// Added to positions only after noise is sampled, so it shifts the mesh without changing
        /// the noise pattern or the UVs.
        /// </summary>
        private Vector3 _offset;

        private float _smoothnessAngle;
        private List<int> _texture1 = new List<int>();
        private List<int> _texture2 = new List<int>();
        private List<int> _texture3 = new List<int>();
        private float _uvScale;

        /// <summary>
        /// Each uv list gets one entry per vertex: the whole triangle projected along the normal of
        /// its first, second and third corner respectively, later mesh UV channels 0, 1 and 2.
        /// </summary>
        private List<Vector3> _uv1 = new List<Vector3>();
        private List<Vector3> _uv2 = new List<Vector3>();
        private List<Vector3> _uv3 = new List<Vector3>();

        private List<Vector3> _vertices = new List<Vector3>();
        private List<int> _triangles = new List<int>();

        public int VertexCount => _vertices.Count;
        /// <summary>
        /// Counts indices, not triangles: each triangle adds three, so 10 triangles give 30 here
        /// and 30 vertices.
        /// </summary>
        public int TriangleCount => _triangles.Count;

        public MeshGenerator(INoiseGenerator noise, float smoothnessAngle = 0, float uvScale = 0.25f, Vector3 offset = new Vector3())
        {
            _noise = noise;
            _smoothnessAngle = smoothnessAngle;
            _uvScale = uvScale;
            _offset = offset;
        }

        public void AddTriangle(Vertice a, Vertice b, Vertice c)
        {
            // Displacing first means the stored vertices and the UV projections both use the moved
            // positions.
            a.position = Perturb(a.position);
            b.position = Perturb(b.position);
            c.position = Perturb(c.position);
            
            AddTriangle(a.position, b.position, c.position);
            AddTriangleColor(a.color, b.color, c.color);
            AddTriangleUvProjection(a.position, b.position, c.position, a.normal, _uv1);
            AddTriangleUvProjection(a.position, b.position, c.position, b.normal, _uv2);
            AddTriangleUvProjection(a.position, b.position, c.position, c.normal, _uv3);
            AddTriangleTexture(a.texture, _texture1);
            AddTriangleTexture(b.texture, _texture2);
            AddTriangleTexture(c.texture, _texture3);
        }

        public void AddQuad(Vertice a, Vertice b, Vertice c, Vertice d, bool isFlipped = false)
        {
            // Flipped splits along the a–c diagonal and the default along b–d; either way six
            // unshared vertices are added.
            if (isFlipped)
            {
                AddTriangle(a, b, c);
                AddTriangle(a, c, d);
            }
            else
            {
                AddTriangle(a, b, d);
                AddTriangle(d, b, c);
            }
        }

        public Mesh Generate(int wantedVertexCount = 0, int wantedTriangleCount = 0)
        {
            var mesh = new Mesh();
            // Vertices and triangles go in first because NormalSolver reads them from the mesh.
            mesh.SetVertices(_vertices);
            mesh.SetTriangles(_triangles, 0);
            // When uv and texture counts match, the texture id becomes uv.z; otherwise z stays 0
            // from the Vector2 cast.
            MergeUvAndTextures(_uv1, _texture1);
            MergeUvAndTextures(_uv2, _texture2);
            MergeUvAndTextures(_uv3, _texture3);
            
            _normals = NormalSolver.RecalculateNormals(mesh, _smoothnessAngle)
                .Select(f3 => new Vector3(f3.x, f3.y, f3.z))
                .ToList();
            
            // Indices are trimmed and reassigned before the vertex list shrinks, so the mesh holds
            // no index past its vertices when the wanted counts agree.
            if (wantedTriangleCount > 0 && wantedTriangleCount != TriangleCount)
            {
                RemoveOverflow(_triangles, wantedTriangleCount);
                mesh.SetTriangles(_triangles, 0);
            }

            if (wantedVertexCount > 0 && wantedVertexCount != VertexCount)
            {
                RemoveOverflow(_vertices, wantedVertexCount);
                RemoveOverflow(_uv1, wantedVertexCount);
                RemoveOverflow(_uv2, wantedVertexCount);
                RemoveOverflow(_uv3, wantedVertexCount);
                RemoveOverflow(_colors, wantedVertexCount);
                RemoveOverflow(_normals, wantedVertexCount);
                
                mesh.SetVertices(_vertices);
            }

            // Attributes are set after trimming so their lengths match the vertex count the mesh
            // now holds.
            mesh.SetColors(_colors);
            mesh.SetUVs(0, _uv1);
            mesh.SetUVs(1, _uv2);
            mesh.SetUVs(2, _uv3);
            mesh.SetNormals(_normals);
            mesh.RecalculateBounds();
            
            // The mesh keeps its own copy of the data, so clearing the lists leaves it intact.
            Clear();
            
            return mesh;
        }

        public void Clear()
        {
            _vertices.Clear();
            _triangles.Clear();
            _colors.Clear();
            _uv1.Clear();
            _uv2.Clear();
            _uv3.Clear();
            _texture1.Clear();
            _texture2.Clear();
            _texture3.Clear();
        }

        /// <summary>
        /// The new triangle uses the next three indices, e.g. with 6 vertices stored it is 6, 7, 8.
        /// </summary>
        private void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            var index = _vertices.Count;

            _vertices.Add(a + _offset);
            _vertices.Add(b + _offset);
            _vertices.Add(c + _offset);

            _triangles.Add(index);
            _triangles.Add(index + 1);
            _triangles.Add(index + 2);
        }

        private void AddTriangleColor(Color a, Color b, Color c)
        {
            _colors.Add(a);
            _colors.Add(b);
            _colors.Add(c);
        }

        private void AddTriangleUvProjection(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, List<Vector3> uv)
        {
            // A near-zero normal, such as a default Vector3, falls back to the face normal,
            // because LookRotation needs a direction.
            if (Math.Abs(normal.magnitude) < 0.01f)
            {
                normal = CalculateNormal(a, b, c);
            }
            
            // The inverse rotation maps the normal onto -z, so the rotated point's x and y are its
            // coordinates in the plane across the normal; the Vector2 cast drops the depth.
            var rotation = Quaternion.LookRotation(-normal);
            var inverse = Quaternion.Inverse(rotation);
            uv.Add((Vector2) (inverse * a) * _uvScale);
            uv.Add((Vector2) (inverse * b) * _uvScale);
            uv.Add((Vector2) (inverse * c) * _uvScale);
        }
        
        private static void AddTriangleTexture(int texture, ICollection<int> list)
        {
            list.Add(texture);
            list.Add(texture);
            list.Add(texture);
        }

        private Vector3 Perturb(Vector3 position)
        {
            // Samples at the undisplaced x and z, then moves all three axes by the result.
            var distortion = _noise.Sample(position.x, position.z);
            position.x += distortion.x;
            position.y += distortion.y;
            position.z += distortion.z;

            return position;
        }

        /// <summary>
        /// Keeps the first wantedCount items; wantedCount must lie between 0 and Count or
        /// RemoveRange throws.
        /// </summary>
        private static void RemoveOverflow<T>(List<T> list, int wantedCount)
        {
            var diff = list.Count - wantedCount;
            list.RemoveRange(wantedCount, diff);
        }

        private static void MergeUvAndTextures(List<Vector3> uvs, List<int> textures)
        {
            if (textures.Count == uvs.Count)
            {
                for (var i = 0; i < uvs.Count; i++)
                {
                    uvs[i] = new Vector3(uvs[i].x, uvs[i].y, textures[i]);
                }
            }
        }

        public static Vector3 CalculateNormal(Vertice a, Vertice b, Vertice c)
        {
            return CalculateNormal(a.position, b.position, c.position);
        }

        /// <summary>
        /// Unnormalized, with length twice the triangle area: a=(0,0,0), b=(0,0,1), c=(1,0,0) gives
        /// (0,-1,0).
        /// </summary>
        public static Vector3 CalculateNormal(Vector3 a, Vector3 b, Vector3 c)
        {
            return Vector3.Cross(c - a, b - a);
        }
    }
}
