/*
 * Builds the mesh for a background particle effect from the tiles in a horizontal band just above
 * the playable area. Draw scans the chunk, keeps the tiles in that band that pass the caller's
 * filter, and feeds their points into the shared mesh generator. When at least one tile was kept,
 * it passes the mesh and the tile count to ParticleEffectChunkBrush.TryGenerateGameObject.
 */
using System;
using UnityEngine;
using Unity.Mathematics;
using Fennelia.Cartography.Rendering;
using Fennelia.Cartography.Internal.Generators;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    [CreateAssetMenu(menuName = "Fennelia/Cartography/Brushes/Chunk/Background ParticleEffect")]
    public class BackgroundParticleEffectChunkBrush : ChunkBrush, IParticleEffectChunkBrush
    {
        [SerializeField, Space(16)]
        private ParticleSystem Prefab;

        [SerializeField]
        private int DistanceFromPlayableArea = 0;

        [SerializeField]
        private int Thickness = 1;

        [SerializeField]
        private Vector3 Offset = Vector3.zero;

        public GameObject Draw(TileChunk chunk, Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator)
        {
            int size = 0;
            // The band covers rows minimumY to maximumY inclusive, so it is Thickness + 1 rows
            // tall: WorldSize.y 20, DistanceFromPlayableArea 0 and Thickness 1 give rows 20 and
            // 21.
            int minimumY = converter.WorldSize.y + DistanceFromPlayableArea;
            int maximumY = minimumY + Thickness;

            // The generator is passed in and keeps points between calls, so it is cleared first to
            // stop points from an earlier chunk leaking into this mesh.
            meshGenerator.Clear();
            for (int x = 0; x < chunk.Size.x; x++)
            {
                for (int y = 0; y < chunk.Size.y; y++)
                {
                    int2 point = chunk.Point + new int2(x, y);
                    if (point.y >= minimumY && point.y <= maximumY)
                    {
                        Tile tile = map.GetTile(point);
                        if (method.Invoke(tile))
                        {
                            meshGenerator.Add(point);
                            size++;
                        }
                    }
                }
            }

            // An empty band returns null, and no particle object is created.
            if (size > 0)
            {
                // The unchecked cast keeps the bit pattern, so a negative seed becomes a large
                // uint rather than throwing.
                return ParticleEffectChunkBrush.TryGenerateGameObject(Prefab, size, Offset, meshGenerator.Generate(), unchecked((uint)chunk.RandomSeed));
            }

            return null;
        }
    }
}
