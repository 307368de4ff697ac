using System;
using Unity.Mathematics;

namespace Fennelia.Cartography.Internal.Generators.Shared {
    public enum EasingsType {
        Linear = 0
    }

    /// <summary>
    /// Two easings: a shapes the start of the curve and b its end, blended along t. Lerp(0) is 0
    /// and Lerp(1) is 1; two Linear easings give t unchanged.
    /// </summary>
    [Serializable]
    public struct EasingGroup {
        public EasingsType a;
        public EasingsType b;

        public float Lerp(float t) {
            return math.lerp(Ease(a, t), Ease(b, t), t);
        }

        // Linear, the only kind, leaves t as it is.
        static float Ease(EasingsType type, float t) {
            return t;
        }
    }
}
