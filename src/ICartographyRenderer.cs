/*
 * Declares a disposable map renderer. It updates the whole map, one point or a set of points, and
 * its forced updates report completion through a callback. It also generates a minimap, exposes
 * chunk statistics, reloads textures, brushes and generators, and can switch rendering off and on.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public interface ICartographyRenderer : IDisposable
    {
        public void Update();
        public void Update(int2 point);
        public void Update(int2[] points);
        public void Render();
        public void ForceUpdate(Action completeCallback);
        public void ForceUpdate(int2 point, int radius, Action completeCallback);
        public void ForceUpdateBetween(int2 start, int2 end, int radius, Action completeCallback);
        public Texture2D GenerateMinimap();

        public ChunkStatistics Statistics { get; }

        public void ReloadTextureArrays();
        public void ReinitializeBrushes();
        public void ReloadGenerators();
        public void DisableRendering();
        public void EnableRendering();
    }
}
