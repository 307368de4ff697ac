/*
 * Exposes a camera with its layer mask, layer, render target texture and a four-component data
 * vector.
 */
using UnityEngine;

namespace Fennelia.Cartography.Effects
{
    public interface IEffectCamera
    {
        Camera Camera { get; }
        int LayerMask { get; }
        int Layer { get; }
        RenderTexture Texture { get; }
        Vector4 Data { get; }
    }
}
