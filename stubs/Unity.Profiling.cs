// Stands in for Unity's profiling API (Unity.Profiling, part of UnityEngine.CoreModule), because Unity can't
// be had here. There is no profiler to report to, so a marker holds nothing.
namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }
}
