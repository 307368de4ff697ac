/*
 * Disposable generator that turns one tile chunk into a mesh.
 */
using System;
using UnityEngine;

namespace Fennelia.Cartography.Internal.Generators
{
    public interface IChunkMeshGenerator : IDisposable
    {
        Mesh Generate(TileChunk chunk);
    }
}
