/*
 * Add queues a mesh with its transform, colour and position, and Combine merges the queue with
 * Mesh.CombineMeshes. Combine then stamps each entry's RGB onto its vertices and writes each
 * vertex's offset from its entry position into UV channel 1. This relies on the combined vertices
 * appearing in the same order and counts as the entries. Both queues are cleared by Combine.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Utilities
{
    /// <summary>
    /// Combines individual meshes from individual colors keeping them separated by vertex color for separate materials.
    /// </summary>

    public class MeshCombiner {

        /// <summary>
        /// Kept parallel to entries: the i-th combine instance and the i-th entry describe the same
        /// added mesh.
        /// </summary>
        readonly List<CombineInstance> combines = new List<CombineInstance>(1024);
        readonly List<MeshEntry> entries = new List<MeshEntry>(1024);

        /// <summary>
        /// Cached lists to avoid allocations during Combine()
        /// </summary>
        readonly List<Color> colors = new List<Color>(2048);
        readonly List<Vector3> vertices = new List<Vector3>(2048);
        readonly List<Vector3> uvs = new List<Vector3>(2048);

        /// <summary>
        /// Multiplies every added mesh's scale.
        /// </summary>
        float scale;

        public MeshCombiner(float scale = 1f)
        {
            this.scale = scale;
        }

        public void Add(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale, Color color, int subMeshIndex = 0) {
            entries.Add(new MeshEntry {
                vertexCount = mesh.vertexCount,
                color = color,
                position = position
            });
            combines.Add(new CombineInstance {
                mesh = mesh,
                transform = Matrix4x4.TRS(position, rotation, scale * this.scale),
                subMeshIndex = subMeshIndex
            });
        }

        public void Add(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale, int subMeshIndex = 0) {
            Add(mesh, position, rotation, scale, Color.white, subMeshIndex);
        }

        public Mesh Combine() {
            Mesh mesh = new Mesh();

            // With default arguments, CombineMeshes applies each transform and merges everything
            // into one submesh.
            mesh.CombineMeshes(combines.ToArray());
            combines.Clear();

            FixEntries(mesh);
            entries.Clear();

            return mesh;
        }

        void FixEntries(Mesh mesh) {
            mesh.GetVertices(vertices);
            mesh.GetColors(colors);

            // Colours are rewritten only when the combined mesh has one colour per vertex; meshes
            // without vertex colours keep none.
            bool processColor = vertices.Count == colors.Count;
            uvs.Clear();
            int processed = 0;
            for (int i = 0; i < entries.Count; i++) {
                MeshEntry entry = entries[i];

                for (int j = 0; j < entry.vertexCount; j++) {
                    Vector3 vertex = vertices[processed];
                    // Example: an entry at (10,0,0) with a combined vertex at (10.5,1,0) stores
                    // (0.5,1,0).
                    uvs.Add(vertex - entry.position);

                    if (processColor) {
                        Color color = colors[processed];
                        // Only RGB is replaced; each vertex's original alpha is kept.
                        color.r = entry.color.r;
                        color.g = entry.color.g;
                        color.b = entry.color.b;
                        colors[processed] = color;
                    }

                    processed++;
                }
            }

            // Channel 1 is the second UV set, and it holds Vector3 offsets.
            mesh.SetUVs(1, uvs);
            if (processColor) {
                mesh.SetColors(colors);
            }
        }

        struct MeshEntry {
            public int vertexCount;
            public Color color;
            public Vector3 position;
        }
    }
}
