/*
 * Reports the frame rate the app aims for: Application.targetFrameRate when positive, otherwise
 * the display refresh rate truncated to an int. targetFrametime turns it into milliseconds, e.g.
 * 60 gives about 16.67.
 */
using UnityEngine;

namespace Packages.Cartography.Runtime.Common.Internal
{
    public static class FramerateTools
    {
        public static int targetFramerate
        {
            get
            {
                if (Application.targetFrameRate > 0)
                {
                    return Application.targetFrameRate;
                }
                else
                {
                    return (int)Screen.currentResolution.refreshRateRatio.value;
                }
            }
        }
        
        public static float targetFrametime => 1f / targetFramerate * 1000f;
    }
}
