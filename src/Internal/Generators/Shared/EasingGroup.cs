using System;
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Shared
{
    public enum EasingsType
    {
        Linear = 0,
        InQuad,
        OutQuad,
        InOutQuad,
        InCubic,
        OutCubic,
        InOutCubic
    }

    /// <summary>
    /// Two easings: a shapes the start of the curve and b its end, blended along t. Lerp(0) is 0
    /// and Lerp(1) is 1 for any pair; two Linear easings give t unchanged.
    /// </summary>
    [Serializable]
    public struct EasingGroup
    {
        public EasingsType a;
        public EasingsType b;

        public float Lerp(float t)
        {
            return math.lerp(Ease(a, t), Ease(b, t), t);
        }

        public static float Ease(EasingsType type, float t)
        {
            float r = 1 - t;
            switch (type)
            {
                case EasingsType.InQuad: return t * t;
                case EasingsType.OutQuad: return 1 - r * r;
                case EasingsType.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - 2 * r * r;
                case EasingsType.InCubic: return t * t * t;
                case EasingsType.OutCubic: return 1 - r * r * r;
                case EasingsType.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - 4 * r * r * r;
                default: return t;
            }
        }
    }
}
