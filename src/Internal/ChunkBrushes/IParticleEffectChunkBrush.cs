/*
 * Draws a chunk into a game object, given a tile predicate, the renderer, the converter and a
 * simple mesh generator.
 */
using Fennelia.Cartography.Internal.Generators;
using Fennelia.Cartography.Rendering;
using System;
using UnityEngine;

namespace Fennelia.Cartography.Internal.ChunkBrushes
{
    public interface IParticleEffectChunkBrush
    {
        GameObject Draw(TileChunk chunk, Func<Tile, bool> method, CartographyRenderer map, ICartographyConverter converter, ISimpleMeshGenerator meshGenerator);
    }
}
