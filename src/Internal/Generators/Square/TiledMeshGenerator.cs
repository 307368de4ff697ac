/*
 * Builds a Unity mesh by accumulating triangles into parallel per-vertex lists, then turning them
 * into a Mesh in one Generate call. Each triangle adds three vertices of its own with no shared
 * indices. Each position is displaced by a noise sample and then shifted by a fixed offset. Each
 * vertex carries three UV projections, one per corner normal, with the three corners' texture
 * indices folded into the UVs' z component. Each vertex also gets a pure red, green or blue colour
 * marking which corner it is. Generate can cut the lists down to requested sizes, then clears the
 * accumulated state for the next batch.
 */
using Fennelia.Cartography.Common;
using Fennelia.Cartography.Internal.Generators.Shared;
using Fennelia.Cartography.Internal.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators.Square
{
    public class TiledMeshGenerator
    {
        INoiseGenerator _noise;
        float _smoothnessAngle;
        float _uvScale;
        Vector3 _offset;

        /// <summary>
        /// These lists grow three entries per triangle and must stay index-aligned, because
        /// Generate passes them together as one mesh's vertex streams.
        /// </summary>
        List<Vector3> _vertices = new List<Vector3>();
        List<int> _triangles = new List<int>();
        List<Color> _colors = new List<Color>();
        List<Vector3> _uv1 = new List<Vector3>();
        List<Vector3> _uv2 = new List<Vector3>();
        List<Vector3> _uv3 = new List<Vector3>();
        List<Vector3> _normals = new List<Vector3>();

        /// <summary>
        /// All three vertices of a triangle get the same values here: list 1 holds corner a's
        /// texture, list 2 corner b's, and list 3 corner c's.
        /// </summary>
        List<int> _texture1 = new List<int>();
        List<int> _texture2 = new List<int>();
        List<int> _texture3 = new List<int>();

        public TiledMeshGenerator(INoiseGenerator noise, float smoothnessAngle = 0, float uvScale = 0.25f, Vector3 offset = new())
        {
            _noise = noise;
            _smoothnessAngle = smoothnessAngle;
            _uvScale = uvScale;
            _offset = offset;
        }

        Vector3 Perturb(Vector3 position)
        {
            // Noise is sampled in the horizontal plane only; the w component is ignored.
            Vector4 p = _noise.Sample(position.x, position.z);
            position.x += p.x;
            position.y += p.y;
            position.z += p.z;
            return position;
        }

        /// <summary>
        /// Each corner normal drives its own UV channel (aN into UV1, and so on), so every vertex
        /// holds the triangle projected three ways. A near-zero normal falls back to the face
        /// normal.
        /// </summary>
        public void AddTriangle(Vertice a, Vertice b, Vertice c, Vector3 aN, Vector3 bN, Vector3 cN)
        {
            Vector3 pa = Perturb(a.Position);
            Vector3 pb = Perturb(b.Position);
            Vector3 pc = Perturb(c.Position);

            AddTriangle(pa, pb, pc);
            AddTriangleUvProjection(pa, pb, pc, aN, _uvScale, new[] { 1 }); 
            AddTriangleUvProjection(pa, pb, pc, bN, _uvScale, new[] { 2 });
            AddTriangleUvProjection(pa, pb, pc, cN, _uvScale, new[] { 3 });
            AddTriangleTexture(a.Texture, b.Texture, c.Texture);
            AddTriangleColor(new Color(1,0,0,a.Alpha), new Color(0, 1, 0, b.Alpha), new Color(0, 0, 1, c.Alpha));
        }

        /// <summary>
        /// Unflipped quads split along the b–d diagonal and flipped quads along a–c; both keep the
        /// a→b→c→d corner order.
        /// </summary>
        public void AddQuad(Vertice a, Vertice b, Vertice c, Vertice d, bool isFlipped, Vector3 aN, Vector3 bN, Vector3 cN, Vector3 dN)
        {
            if (!isFlipped)
            {
                AddTriangle(a, b, d, aN, bN, dN);
                AddTriangle(d, b, c, dN, bN, cN);
            }
            else
            {
                AddTriangle(a, b, c, aN, bN, cN);
                AddTriangle(a, c, d, aN, cN, dN);
            }
        }

        public void AddSimpleQuad()
        {
        }

        private void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            var vertexIndex = _vertices.Count;
            _vertices.Add(a + _offset);
            _vertices.Add(b + _offset);
            _vertices.Add(c + _offset);
            _triangles.Add(vertexIndex);
            _triangles.Add(vertexIndex + 1);
            _triangles.Add(vertexIndex + 2);
        }

        private void AddTriangleColor(Color a, Color b, Color c)
        {
            _colors.Add(a);
            _colors.Add(b);
            _colors.Add(c);
        }

        /// <summary>
        /// Writes the same three coordinates into each listed channel.
        /// </summary>
        private void AddTriangleUv(Vector2 a, Vector2 b, Vector2 c, params int[] uv)
        {
            for (int i = 0; i < uv.Length; i++)
            {
                AddTriangleUv(a, b, c, uv[i]);
            }
        }

        private void AddTriangleUv(Vector2 a, Vector2 b, Vector2 c, int uv = -1)
        {
            // A uv of -1 writes all three channels; any value other than -1, 1, 2 or 3 writes
            // nothing, which would leave the UV lists shorter than the vertex list.
            if (uv == -1 || uv == 1)
            {
                _uv1.Add(a);
                _uv1.Add(b);
                _uv1.Add(c);
            }

            if (uv == -1 || uv == 2)
            {
                _uv2.Add(a);
                _uv2.Add(b);
                _uv2.Add(c);
            }

            if (uv == -1 || uv == 3)
            {
                _uv3.Add(a);
                _uv3.Add(b);
                _uv3.Add(c);
            }
        }

        public Vector3 CalculateNormal(Vertice a, Vertice b, Vertice c)
        {
            return CalculateNormal(a.Position, b.Position, c.Position);
        }

        private Vector3 CalculateNormal(Vector3 a, Vector3 b, Vector3 c)
        {
            // The result is not normalized; its length is twice the triangle's area, and its sign
            // follows the a→b→c winding.
            return Vector3.Cross(c - a, b - a);
        }

        private void AddTriangleUvProjection(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, float scaleFactor = 0.25f, params int[] uv)
        {
            if (Mathf.Abs(normal.magnitude) < 0.01f) { normal = CalculateNormal(a, b, c); }
            
            // The inverse rotation maps the normal onto -z, so the x and y of each rotated point
            // give planar coordinates across the surface.
            Quaternion rotation = Quaternion.Inverse(Quaternion.LookRotation(-normal));
            AddTriangleUv(
                ((Vector2)(rotation * a)) * scaleFactor, 
                ((Vector2)(rotation * b)) * scaleFactor, 
                ((Vector2)(rotation * c)) * scaleFactor, 
                uv
            );
        }

        private void AddTriangleTexture(int a, int b, int c)
        {
            _texture1.Add(a);
            _texture1.Add(a);
            _texture1.Add(a);

            _texture2.Add(b);
            _texture2.Add(b);
            _texture2.Add(b);

            _texture3.Add(c);
            _texture3.Add(c);
            _texture3.Add(c);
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

        public int VertexCount => _vertices.Count;
        public int TriangleCount => _triangles.Count;

        public Mesh Generate(int wantedVertexCount = 0, int wantedTriangleCount = 0)
        {
            Mesh m = new Mesh();
            // Vertices must be set before triangles, because Unity checks triangle indices against
            // the current vertex count.
            m.SetVertices(_vertices);
            
            m.SetTriangles(_triangles, 0);

            // Texture indices go into the z of each UV only when the counts match; otherwise that
            // channel keeps its z of 0.
            MergeUvAndTextures(_uv1, _texture1);
            MergeUvAndTextures(_uv2, _texture2);
            MergeUvAndTextures(_uv3, _texture3);

            // Normals come from NormalSolver using the smoothing angle and are converted to
            // Vector3, so this list is rebuilt on every Generate call.
            _normals = NormalSolver.RecalculateNormals(m, _smoothnessAngle).Select(f3 => { return new Vector3(f3.x, f3.y, f3.z); }).ToList();

            // TriangleCount counts indices, three per triangle, and RemoveOverflow throws if a
            // wanted count exceeds the current count.
            if (wantedTriangleCount > 0 && wantedTriangleCount != this.TriangleCount)
            {
                RemoveOverflow(_triangles, wantedTriangleCount);
                m.SetTriangles(_triangles, 0);
            }

            if (wantedVertexCount > 0 && wantedVertexCount != this.VertexCount)
            {
                RemoveOverflow(_vertices, wantedVertexCount);
                RemoveOverflow(_uv1, wantedVertexCount);
                RemoveOverflow(_uv2, wantedVertexCount);
                RemoveOverflow(_uv3, wantedVertexCount);
                RemoveOverflow(_colors, wantedVertexCount);
                RemoveOverflow(_normals, wantedVertexCount);
                m.SetVertices(_vertices);

            }

            m.SetColors(_colors);
            m.SetUVs(0, _uv1);
            m.SetUVs(1, _uv2);
            m.SetUVs(2, _uv3);
            m.SetNormals(_normals);
            m.RecalculateBounds();
            
            // Generate resets the accumulated lists, so the generator is ready for the next mesh
            // and each mesh holds only the triangles added since the last call.
            this.Clear();
            return m;
        }

        private void RemoveOverflow<T>(List<T> list, int wantedCount)
        {
            int numOverflow = list.Count - wantedCount;
            // Keeps the first wantedCount items. A wantedCount larger than the list makes the
            // count negative, and RemoveRange then throws ArgumentOutOfRangeException.
            list.RemoveRange(wantedCount, numOverflow);
        }

        static void MergeUvAndTextures(List<Vector3> uvs, List<int> textures)
        {
            if (textures.Count == uvs.Count)
            {
                for (int i = 0; i < uvs.Count; i++)
                {
                    uvs[i] = new Vector3(uvs[i].x, uvs[i].y, textures[i]);
                }
            }
        }

        /// <summary>
        /// Averages each channel, including alpha. With no arguments it divides zero by zero, which
        /// gives NaN in every channel.
        /// </summary>
        public static Color GetAverageColor(params Color[] list)
        {
            Vector4 output = Vector4.zero;
            for (int i = 0; i < list.Length; i++)
            {
                output += list[i];
            }
            return output / list.Length;
        }
    }
}
