/*
 * Keeps the settings of a curved-world effect and mirrors them into global shader state: a keyword
 * switches it on or off, and one global vector holds start, stop and curve. Update pushes new
 * values and raises OnUpdated only when they change. Translate applies the same bend on the CPU so
 * objects can be placed to match.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Fennelia.Cartography
{
    public static class CurvedWorld
    {
        [System.Serializable]
        public struct Settings
        {
            public bool enable;

            public float start;
            public float stop;
            public float curve;
        }

        public static System.Action OnUpdated;

        private static string SHADER_KEYWORD = "_CURVEDWORLD";
        
        private static readonly int GlobalCurvedWorld = Shader.PropertyToID("_GlobalCurvedWorld");
        private static float _start;
        /// <summary>
        /// Starts at 1 so that stop minus start is non-zero before the first Update.
        /// </summary>
        private static float _stop = 1;
        private static float _curve;

        /// <summary>
        /// Reads and writes the global shader keyword directly, so it also reflects any other code
        /// that toggles that keyword.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                return Shader.IsKeywordEnabled(SHADER_KEYWORD);
            }
            set
            {
                if (value)
                {
                    Shader.EnableKeyword(SHADER_KEYWORD);
                }
                else
                {
                    Shader.DisableKeyword(SHADER_KEYWORD);
                }
            }
        }
        
        public static void Update(Settings settings)
        {
            // The keyword is applied even when the numbers are unchanged and the method returns
            // early.
            Enabled = settings.enable;
            
            // Values within 1e-7 of the stored ones count as unchanged, which skips both the
            // shader upload and the OnUpdated event.
            if (System.Math.Abs(_start - settings.start) < 1e-07f && System.Math.Abs(_stop - settings.stop) < 1e-07f && System.Math.Abs(_curve - settings.curve) < 1e-07f)
            {
                return;
            }

            _start = settings.start;
            _stop = settings.stop;
            _curve = settings.curve;
            
            Shader.SetGlobalVector(GlobalCurvedWorld, new Vector4(_start, _stop, _curve, 0));
            OnUpdated?.Invoke();
        }

        public static Vector3 Translate(Vector3 worldPosition)
        {
            if (!Enabled)
            {
                return worldPosition;
            }
            
            // Distance past start as a fraction of the start-to-stop span; positions before start
            // give 0. Below 0.5 the drop is progress² × curve, and from 0.5 up it is (progress −
            // 0.25) × curve. Both give 0.25 × curve at 0.5, so the bend has no step. With start 0,
            // stop 100 and curve 10, z = 25 drops 0.625 and z = 100 drops 7.5.
            var progress = Mathf.Max(0, worldPosition.z - _start) / (_stop - _start);

            if (progress < 0.5)
            {
                worldPosition.y -= progress * progress * _curve;
            }
            else
            {
                worldPosition.y -= (progress - 0.25f) * _curve;
            }

            return worldPosition;
        }
    }
}
